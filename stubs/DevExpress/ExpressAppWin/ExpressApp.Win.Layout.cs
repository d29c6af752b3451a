// Stand-in for the DevExpress XAF WinForms layout (DevExpress.ExpressApp.Win.Layout): only the members Elledex calls.
namespace DevExpress.ExpressApp.Win.Layout
{
    /// <summary>The layout control of detail views.</summary>
    public partial class XafLayoutControl : System.Windows.Forms.UserControl
    {
    }
}
