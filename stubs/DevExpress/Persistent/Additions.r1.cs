// Stand-in for DevExpress XAF security module additions (DevExpress.ExpressApp.Security): only the members Elledex calls.
namespace DevExpress.ExpressApp.Security
{
    /// <summary>The logon window controller that holds the extra sign-in actions (Windows, Entra ID...).</summary>
    public partial class AdditionalLogonActionsController : WindowController
    {
    }
}
