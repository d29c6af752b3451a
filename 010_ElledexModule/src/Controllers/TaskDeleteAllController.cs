/*
 * When a task shown in a detail view is deleted with the standard delete action, a popup offers to
 * delete all of its entries too. The handler is attached to the DeleteObjectsViewController's
 * Executing event once all view controllers are active, and it is removed on deactivation. The
 * popup is a read-only list view built from a clone of the default TaskEntry list view model. Its
 * accept button passes the task's entries to the TaskEntryDeleteController that belongs to the
 * entries list editor inside the current detail view.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Model.Core;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using System;
using System.Linq;

namespace Elledex.Module.Controllers;

public class TaskDeleteAllController : BusinessObjectDetailViewController<Task>
{
    public TaskDeleteAllController()
    {
    }
    protected override void OnViewControllersActivated()
    {
        base.OnViewControllersActivated();
        try
        {
            var deleteControlller = Frame.GetController<DeleteObjectsViewController>();
            // The handler is attached only while the delete action is active; detaching below
            // does not depend on these conditions.
            if (deleteControlller != null && deleteControlller.Active && deleteControlller.DeleteAction.Active)
            {
                deleteControlller.DeleteAction.Executing += DeleteAction_Executing;
            }
        }
        catch (Exception ex)
        {
            ex.Save();
        }
    }
    protected override void OnDeactivated()
    {
        try
        {
            // Detaching a handler that was never attached has no effect, so this runs
            // unconditionally; any error is ignored so that base deactivation always happens.
            var deleteControlller = Frame.GetController<DeleteObjectsViewController>();
            if (deleteControlller != null)
            {
                deleteControlller.DeleteAction.Executing -= DeleteAction_Executing;
            }
        }
        catch
        {
        }
        base.OnDeactivated();
    }
    private void DeleteAction_Executing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        try
        {
            // Tasks without entries skip the popup entirely. This handler never sets e.Cancel, so
            // the task deletion itself goes ahead either way.
            if (CurrentObject == null || CurrentObject.Entries == null || !CurrentObject.Entries.Any(x => true))
            {
                return;
            }
            var taskEntriesObjectSpace = Application.CreateObjectSpace(typeof(TaskEntry));
            string defaultListViewId = Application.FindListViewId(typeof(TaskEntry));
            string listViewId = $"{defaultListViewId}_TaskDeleteAllController";
            // The model view id gets a controller-specific suffix, e.g. a default id
            // TaskEntry_ListView becomes TaskEntry_ListView_TaskDeleteAllController. The clone is
            // configured only when no view with that id exists yet.
            ModelNode? nestedListViewId = Application.Model.Views.FirstOrDefault(x => x.Id == listViewId) as ModelNode;
            if (nestedListViewId == null)
            {
                nestedListViewId = (Application.Model.Views.FirstOrDefault(x => x.Id == defaultListViewId) as ModelNode)?.Clone(listViewId);
                if (nestedListViewId is IModelListView lv)
                {
                    lv.DataAccessMode = CollectionSourceDataAccessMode.InstantFeedback;
                    lv.FilterEnabled = true;
                    var modelColumns = nestedListViewId as IModelListViewFilter;
                    // Every predefined filter of the cloned view is removed, so the popup lists
                    // all matching entries without a preset filter.
                    foreach (var item in modelColumns!.Filters.ToArray())
                    {
                        ((ModelNode)item).Remove();
                    }
                    lv.IsFooterVisible = false;
                    lv.IsGroupPanelVisible = false;
                    (nestedListViewId as IModelListViewShowFindPanel)!.ShowFindPanel = false;
                }
            }

            var detailView = (IModelListView?)Application.FindModelView(listViewId);
            if (detailView.IsNull())
            {
                return;
            }
            CollectionSourceBase collectionSource = Application.CreateCollectionSource(taskEntriesObjectSpace, typeof(TaskEntry), listViewId);
            // Text entries are left out of the popup list, but the accept callback passes the
            // task's complete Entries collection, including them.
            collectionSource.Criteria.Add("Task", DevExpress.Data.Filtering.CriteriaOperator.FromLambda<TaskEntry>(x => x.Task == CurrentObject && x.Type != EntryType.Text));
            detailView.AllowEdit = false;
            var nestedView = Application.CreateListView(detailView, collectionSource, true);
            nestedView.Caption = "Sollen ALLE Dateien, Termine, Entwürfe usw. des Vorgangs ebenfalls gelöscht werden?";
            var currentDetailView = View;
            // The delete controller is taken from the nested entries list of the current detail
            // view; if it is missing or its action is inactive, accepting the popup deletes
            // nothing.
            var listPropertyEditor = currentDetailView.GetTaskEntriesListPropertyEditorFromDetailView();
            var deleteController = listPropertyEditor?.Frame.GetController<TaskEntryDeleteController>();

            Application.ShowViewStrategy.ShowViewInPopupWindow(nestedView, () =>
            {
                if (deleteController != null && deleteController.DeleteAction.Active)
                {
                    deleteController.DeleteTaskEntries(CurrentObject.Entries.Cast<TaskEntry>().ToList());
                }
            }, null, "!!! Alle Dateien löschen !!!", "Dateien nicht löschen", this.Frame);	
        }
        catch (Exception ex)
        {
            ex.ShowAndThrowUserFriendlyException("Die Dateien konnten u.U. nicht gelöscht werden. Bitte löschen Sie die enthaltenen Dateien manuell.", false);
        }
    }
}
