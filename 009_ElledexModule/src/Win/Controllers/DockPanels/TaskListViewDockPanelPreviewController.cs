/*
 * Binds DockPanelPreviewControllerBase to top-level Task list views. All preview behaviour comes
 * from the base class.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public class TaskListViewDockPanelPreviewController : DockPanelPreviewControllerBase<ListView, Task>
    {
        public TaskListViewDockPanelPreviewController()
        {
            TargetViewNesting = Nesting.Root;
        }

        /// <summary>
        /// Must equal TaskListViewDockPanelTaskEntryController.PreviewDockPanelID.
        /// </summary>
        protected override string DockPanelID => $"{{16219CDC-6275-4612-8B90-6E7051143DF1}}";
    }
}
