/*
 * Applies TaskDockPanelSubsequentTaskControllerBase to task detail views and supplies the ID of
 * its dock panel.
 */
using DevExpress.ExpressApp;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public class TaskDetailViewDockPanelSubsequentTaskController : TaskDockPanelSubsequentTaskControllerBase<DetailView>
    {
        public TaskDetailViewDockPanelSubsequentTaskController() { }

        protected override string DockPanelID => $"{{31408E7B-237E-4E0F-96C0-EF42C6AF0698}}";
    }
}
