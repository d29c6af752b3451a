// Stand-in for the DevExpress XAF WinForms controls (DevExpress.ExpressApp.Win.Controls): only the members Elledex calls.
namespace DevExpress.ExpressApp.Win.Controls
{
    /// <summary>A template that owns a bar manager.</summary>
    public partial interface IBarManagerHolder
    {
        DevExpress.XtraBars.BarManager BarManager { get; }
    }
}
