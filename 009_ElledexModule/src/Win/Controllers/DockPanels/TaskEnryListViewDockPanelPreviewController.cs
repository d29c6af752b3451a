/*
 * Previews the current TaskEntry of a top-level TaskEntry list view in its dock panel. Each time
 * the current object changes, the base handling runs first and then the new object is shown. A
 * null current object is passed to SetPreview as is.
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
    public class TaskEnryListViewDockPanelPreviewController : DockPanelPreviewControllerBase<ListView, TaskEntry>
    {
        public TaskEnryListViewDockPanelPreviewController()
        {
            // Limits the controller to root list views, so nested task entry lists are not
            // previewed here.
            TargetViewNesting = Nesting.Root;
        }

        protected override string DockPanelID => $"{{2B49CC50-A3CF-4E3C-9069-E9CBFDF8DE66}}";

        protected override void OnCurrentObjectChanged(ListView view, CurrentObjectChangedEventArgs<TaskEntry> args)
        {
            base.OnCurrentObjectChanged(view, args);

            // Runs after the base handler, so the new entry is shown last.
            SetPreview(args.CurrentObject);
        }
    }
}
