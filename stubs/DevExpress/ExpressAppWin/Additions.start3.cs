// Stand-in for the XAF WinForms window templates (DevExpress.ExpressApp.Win.Templates): the form of a window holds the
// dock manager its views' controllers add their dock panels to.
using DevExpress.ExpressApp.Win.Templates;
using DevExpress.XtraBars.Docking;

namespace DevExpress.ExpressApp.Win
{
    public partial class XafWindowForm : IDockManagerHolder
    {
        private DockManager dockManager;

        public DockManager DockManager => dockManager ??= new DockManager { Form = this };
    }
}
