/*
 * Configures the list-view task entry dock panel base for Contact objects, pairing it with
 * ContactListViewDockPanelPreviewController. It supplies three panel IDs: its own, the tasks panel
 * and the preview panel. It is active only on root views.
 */
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public class ContactListViewDockPanelTaskEntryController : DockPanelListViewTaskEntryControllerBase<Contact, ContactListViewDockPanelPreviewController>
    {
        public ContactListViewDockPanelTaskEntryController()
        {
            // Restricts the controller to top-level list views, not nested ones.
            TargetViewNesting = Nesting.Root;
        }

        protected override string DockPanelID => $"{{DE9A1BEC-862D-4A30-A8D5-0DA8ED21F6D4}}";

        /// <summary>
        /// Must equal ContactListViewDockPanelTaskController.DockPanelID.
        /// </summary>
        protected override string TasksDockPanelID => $"{{4E599783-C759-4E76-AADB-74F6C2305994}}";

        protected override string PreviewDockPanelID => $"{{37871B2D-189B-4956-A87C-180141C94691}}";
    }
}
