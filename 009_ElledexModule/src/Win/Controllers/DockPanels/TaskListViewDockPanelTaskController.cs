/*
 * Applies TaskDockPanelTaskControllerBase to task list views and supplies the ID of its dock
 * panel.
 */
using DevExpress.ExpressApp;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public class TaskListViewDockPanelTaskController : TaskDockPanelTaskControllerBase<ListView>
    {
        public TaskListViewDockPanelTaskController() { }

        /// <summary>
        /// Must equal TaskListViewDockPanelTaskEntryController.TasksDockPanelID.
        /// </summary>
        protected override string DockPanelID => $"{{55A27CB1-6145-4A79-87A8-3B9F77FC8E77}}";
    }
}
