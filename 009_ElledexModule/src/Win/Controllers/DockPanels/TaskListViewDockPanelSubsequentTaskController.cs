/*
 * Applies TaskDockPanelSubsequentTaskControllerBase to task list views and supplies the ID of its
 * dock panel.
 */
using DevExpress.ExpressApp;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public class TaskListViewDockPanelSubsequentTaskController : TaskDockPanelSubsequentTaskControllerBase<ListView>
    {
        public TaskListViewDockPanelSubsequentTaskController() { }

        protected override string DockPanelID => $"{{A95ED7EF-F954-4924-A67C-EEA19F370B28}}";
    }
}
