/*
 * Shows a preview of the task entry selected in a Task detail view's nested task entry grid. Once
 * the view's controls exist, and again whenever the current Task changes, InitGridViewEvents finds
 * the grid behind the task entries list property editor. It then attaches an RxGridViewHelper
 * focused-row callback and a ShownEditor handler, and both pass the focused TaskEntry to
 * SetPreview. _lastCurrentObject records the Task the hooks were set up for, so repeated calls for
 * the same object do nothing. Deactivation disposes the helper and detaches the editor handler.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public class TaskDetailViewDockPanelPreviewController : DockPanelPreviewControllerBase<DetailView, Task>
    {
        /// <summary>
        /// Delivers focused-row changes of the task entry grid. It is replaced on each successful
        /// initialization and disposed when the Task changes or the controller deactivates.
        /// </summary>
        private RxGridViewHelper? _rxGridViewHelper;

        /// <summary>
        /// Task for which grid hooks were last set up. Null forces the next InitGridViewEvents call
        /// to set them up again.
        /// </summary>
        private Task? _lastCurrentObject;

        protected override string DockPanelID => $"{{E31DD456-C1DB-4630-B34A-36A2BA626F60}}";

        protected override void OnDeactivated()
        {
            _rxGridViewHelper?.Dispose();

            _lastCurrentObject = null;

            // The grid is looked up again rather than stored. If it is gone, the ShownEditor
            // handler is not detached.
            GridView? gridView = FindCurrentGridView();
            if (gridView is not null)
            {
                gridView.ShownEditor -= Gv_ShownEditor;
            }

            base.OnDeactivated();
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
            InitGridViewEvents();
        }

        protected override void OnCurrentObjectChanged(DetailView view, CurrentObjectChangedEventArgs<Task> args)
        {
            // Clears the preview so no entry from the previous Task stays visible.
            SetPreview(null);

            _rxGridViewHelper?.Dispose();

            // Resetting it makes the InitGridViewEvents call below set up hooks for the new Task.
            _lastCurrentObject = null;

            base.OnCurrentObjectChanged(view, args);

            InitGridViewEvents();
        }

        private void InitGridViewEvents()
        {
            try
            {
                // Skips setup already done for this object. When CurrentObject is null it also
                // skips after a reset, so a view without a Task gets no hooks.
                if (_lastCurrentObject == CurrentObject)
                {
                    return;
                }

                // Before the view's control exists, the nested grid cannot be reached.
                // OnViewControlsCreated calls this method again later.
                if (View.Control.IsNull())
                {
                    return;
                }

                GridView gridView = GetCurrentGridView();
                if (gridView.IsNull())
                {
                    return;
                }

                _rxGridViewHelper = new();
                _rxGridViewHelper.RegisterFocusedRowChangedEvent(gridView);
                // Previews the row only while the grid control has focus, so programmatic focus
                // changes with focus elsewhere leave the preview as it is. A focused row that is
                // not a TaskEntry clears the preview.
                _rxGridViewHelper.SetFocusedRowChangedEventAction((x) => {

                    if (x.IsNotNull() && x.GridControl.IsNotNull() && x.GridControl.Focused)
                    {
                        TaskEntry? taskEntry = x.FocusedRowObject as TaskEntry;

                        SetPreview(taskEntry);
                    }
                });

                // Recorded only after the helper is set up, so early returns let a later call try
                // again.
                _lastCurrentObject = CurrentObject;

                // Removing before adding keeps at most one ShownEditor subscription, however often
                // setup runs.
                gridView.ShownEditor -= Gv_ShownEditor;
                gridView.ShownEditor += Gv_ShownEditor;

            }
            catch (Exception ex)
            {
                // Any failure during setup is passed to the Save extension and swallowed, leaving
                // the view without grid hooks.
                ex.Save();
            }
        }

        private GridView? FindCurrentGridView()
        {
            // Returns null unless the task entries property editor has a ListView whose editor is
            // a GridListEditor.
            return View.GetTaskEntriesListPropertyEditorFromDetailView()?.ListView?.Editor is GridListEditor listEditor
                ? listEditor.GridView
                : null;
        }

        private GridView GetCurrentGridView()
        {
            var gridView = FindCurrentGridView();
            if (gridView.IsNotNull())
            {
                return gridView;
            }

            // Fallback: forces control creation of the property editor and its nested ListView so
            // the grid exists before the view is shown.
            DevExpress.ExpressApp.Editors.ListPropertyEditor? listPropertyEditor = View.GetTaskEntriesListPropertyEditorFromDetailView();
            if (listPropertyEditor?.ListView is null)
            {
                (listPropertyEditor as DevExpress.ExpressApp.Editors.ViewItem)?.CreateControl();
            }

            listPropertyEditor?.ListView?.CreateControls();

            // Can still return null despite the non-nullable signature, hence the IsNull check in
            // the caller.
            return FindCurrentGridView();
        }

        private void Gv_ShownEditor(object? sender, EventArgs e)
        {
            GridView? gridView = FindCurrentGridView();

            if (gridView.IsNull())
            {
                return;
            }

            // Opening a cell editor previews the focused row even if no focused-row change was
            // reported first.
            TaskEntry? taskEntry = gridView.FocusedRowObject as TaskEntry;

            SetPreview(taskEntry);
        }
    }
}
