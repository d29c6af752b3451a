/*
 * Configures the list-view task entry dock panel base for Task objects, pairing it with
 * TaskListViewDockPanelPreviewController. It is limited to root views.
 */
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public class TaskListViewDockPanelTaskEntryController : DockPanelListViewTaskEntryControllerBase<Task, TaskListViewDockPanelPreviewController>
    {
        public TaskListViewDockPanelTaskEntryController()
        {
            TargetViewNesting = Nesting.Root;
        }

        protected override string DockPanelID => $"{{75FD7074-4F90-475F-ACEE-A8AE8C5AA024}}";

        /// <summary>
        /// Must equal TaskListViewDockPanelTaskController.DockPanelID.
        /// </summary>
        protected override string TasksDockPanelID => $"{{55A27CB1-6145-4A79-87A8-3B9F77FC8E77}}";

        /// <summary>
        /// Must equal TaskListViewDockPanelPreviewController.DockPanelID.
        /// </summary>
        protected override string PreviewDockPanelID => $"{{16219CDC-6275-4612-8B90-6E7051143DF1}}";
    }
}
