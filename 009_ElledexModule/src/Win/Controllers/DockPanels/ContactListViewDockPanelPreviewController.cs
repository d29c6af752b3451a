/*
 * Binds the dock-panel preview base to Contact list views, limited to root views by
 * TargetViewNesting, and supplies a fixed GUID string as the panel's ID.
 */
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public class ContactListViewDockPanelPreviewController : DockPanelPreviewControllerBase<DevExpress.ExpressApp.ListView, Contact>
    {
        public ContactListViewDockPanelPreviewController()
        {
            TargetViewNesting = DevExpress.ExpressApp.Nesting.Root;
        }
        protected override string DockPanelID => "{37871B2D-189B-4956-A87C-180141C94691}";
    }
}
