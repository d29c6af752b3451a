/*
 * Carries the tree-list filter of a FileSelection list view over between openings by storing it in
 * the view's model. When the editor's controls are created, the stored string becomes the active
 * filter. On deactivation, the current ActiveFilterString is written back. Nothing is stored
 * unless the model implements IModelListViewFileSelectionFilter. Errors are saved, not shown.
 */
using System;
using DevExpress.ExpressApp.TreeListEditors.Win;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers
{
    public class TreeListSaveSelectionController : BusinessObjectListViewController<FileSelection>
    {
        /// <summary>
        /// Null when the view's model lacks the file-selection filter extension, which turns both
        /// reading and saving into no-ops.
        /// </summary>
        private IModelListViewFileSelectionFilter ModelView => View?.Model as IModelListViewFileSelectionFilter;

        private TreeListEditor GetEditor()
        {
            return View?.Editor as TreeListEditor;
        }

        public TreeListSaveSelectionController()
        {
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            try
            {
                var editor = GetEditor();
                // Subscribes here because the tree list control does not exist yet when the
                // controller activates.
                if (editor != null)
                    editor.ControlsCreated += Editor_ControlsCreated;
            }
            catch (Exception ex)
            {
                MessageAndExceptionsExtensions.Save(ex, "", false, false);
            }
        }

        protected override void OnDeactivated()
        {
            try
            {
                var editor = GetEditor();
                if (editor != null)
                {
                    editor.ControlsCreated -= Editor_ControlsCreated;
                    // With no tree list or no active filter the model receives an empty string,
                    // which clears the filter on the next opening.
                    if (ModelView != null)
                        ModelView.FileSelectionFilter = editor.TreeList?.ActiveFilterString ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                MessageAndExceptionsExtensions.Save(ex, "", false, false);
            }
            base.OnDeactivated();
        }

        private void Editor_ControlsCreated(object sender, EventArgs e)
        {
            try
            {
                var treeList = GetEditor()?.TreeList;
                if (treeList == null)
                    return;

                string filter = ModelView?.FileSelectionFilter;
                // An empty or whitespace-only stored value sets the filter to null, so the list
                // opens unfiltered.
                treeList.ActiveFilterString = StringExtensions.IsNotEmptyOrWhiteSpace(filter) ? filter : null;
            }
            catch (Exception ex)
            {
                MessageAndExceptionsExtensions.Save(ex, "", false, false);
            }
        }
    }
}
