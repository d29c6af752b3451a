// Stand-in for the DevExpress splash screen form (DevExpress.XtraSplashScreen) added by helper r4: only what Elledex uses.
namespace DevExpress.XtraSplashScreen
{
    /// <summary>Base of splash forms: a borderless form the splash screen manager shows while the application loads.</summary>
    public partial class SplashScreen : DevExpress.XtraEditors.XtraForm
    {
        public SplashScreen()
        {
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
        }
    }
}
