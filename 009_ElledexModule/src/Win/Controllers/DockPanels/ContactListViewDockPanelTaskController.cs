/*
 * Applies ContactDockPanelTaskControllerBase to contact list views and supplies the ID of its dock
 * panel.
 */
using DevExpress.ExpressApp;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public class ContactListViewDockPanelTaskController : ContactDockPanelTaskControllerBase<ListView>
    {
        public ContactListViewDockPanelTaskController() { }

        /// <summary>
        /// Same value as ContactListViewDockPanelEntryController's TasksDockPanelID, so the two
        /// must change together.
        /// </summary>
        protected override string DockPanelID => $"{{4E599783-C759-4E76-AADB-74F6C2305994}}";
    }
}
