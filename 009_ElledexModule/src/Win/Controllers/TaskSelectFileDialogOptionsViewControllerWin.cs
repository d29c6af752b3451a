/*
 * Adds a "Neuer Vorgang" action and double-click handling to the detail view of
 * TaskSelectFileDialogOptions. Both routes end in the enclosing dialog's accept action.
 * OnActivated caches the frame's DialogController, and every handler goes through it with null
 * checks, so outside a dialog these handlers do nothing. The new-task route first sets the accept
 * action's Tag to "New", which lets the accept handling tell it apart from picking an existing
 * row.
 */
using System;
using System.Linq;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers
{
    public class TaskSelectFileDialogOptionsViewControllerWin : BusinessObjectDetailViewController<TaskSelectFileDialogOptions>
    {
        public SimpleAction NewTask;
        /// <summary>
        /// Null when the frame carries no DialogController.
        /// </summary>
        private DialogController dc;

        public TaskSelectFileDialogOptionsViewControllerWin()
        {
            NewTask = new SimpleAction(this, MiscellaneousExtensions.GetActionID(this, "NewTask"), PredefinedCategory.Menu)
            {
                Caption = "Neuer Vorgang",
                ImageName = "NewTask",
                SelectionDependencyType = SelectionDependencyType.Independent
            };
            NewTask.Execute += NewTask_Execute;
        }

        protected override void OnViewControlsCreated()
        {
            // Takes the first DashboardViewItem and returns early if its inner view is not a
            // ListView.
            var listView = View.Items.OfType<DashboardViewItem>().FirstOrDefault()?.InnerView as ListView;
            if (listView == null)
                return;

            ViewExtensions.UseRowDoubleClick(listView, () => dc?.AcceptAction.DoExecute());
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            dc = Frame?.GetController<DialogController>();
        }

        protected override void OnCurrentObjectChanged(DetailView view, CurrentObjectChangedEventArgs<TaskSelectFileDialogOptions> args)
        {
            base.OnCurrentObjectChanged(view, args);
            try
            {
                // Finds the item by the id "Tasks" rather than by position, so it can reach a
                // different list than OnViewControlsCreated. Any failure here is swallowed and
                // leaves the grid unchanged.
                var editor = ((View.FindItem("Tasks") as DashboardViewItem)?.InnerView as ListView)?.Editor as GridListEditor;
                if (editor != null)
                {
                    // Makes a double-click act on the selected row instead of opening an in-place
                    // editor.
                    editor.ProcessSelectedItemByDoubleClick = true;
                    editor.GridView.DoubleClick += GridView_DoubleClick;
                    editor.ShowingReadOnlyEditor += ListEditor_ShowingReadOnlyEditor;
                }
            }
            catch
            {
            }
        }

        private void GridView_DoubleClick(object sender, EventArgs e)
        {
            dc?.AcceptAction.DoExecute();
        }

        private void ListEditor_ShowingReadOnlyEditor(object sender, ShowingReadOnlyEditorEventArgs e)
        {
            // Cells never show a read-only in-place editor, so clicks stay with the grid rows.
            e.CanShowReadOnlyEditor = false;
        }

        private void NewTask_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            try
            {
                if (dc != null)
                {
                    // Set before DoExecute so the accept logic sees the marker during the same
                    // call.
                    dc.AcceptAction.Tag = "New";
                    dc.AcceptAction.DoExecute();
                }
            }
            catch (Exception ex)
            {
                // Replaces the raw failure with a German user-facing message.
                MessageAndExceptionsExtensions.ShowAndThrowUserFriendlyException(ex, "Es gab ein Problem bei der Anlage des neuen Vorgangs. Bitte versuchen Sie es erneut.", false);
            }
        }
    }
}
