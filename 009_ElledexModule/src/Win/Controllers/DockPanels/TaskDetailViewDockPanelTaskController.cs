/*
 * Applies TaskDockPanelTaskControllerBase to task detail views and supplies the ID of its dock
 * panel.
 */
using DevExpress.ExpressApp;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public class TaskDetailViewDockPanelTaskController : TaskDockPanelTaskControllerBase<DetailView>
    {
        public TaskDetailViewDockPanelTaskController() { }

        protected override string DockPanelID => $"{{A3BDB1A6-EA08-4E4F-B602-E442C7CC402E}}";
    }
}
