/*
 * Adds two popup actions to the root Task list view: one edits several fields on all selected
 * tasks at once, and one adds a category to them. Each popup shows a non-persistent parameter
 * object. That object lives in a NonPersistentObjectSpace linked to a separate persistent object
 * space, so its lookup fields can hold stored objects; the persistent space is disposed with the
 * popup view. On Execute, each chosen value is brought into the list view's object space with
 * GetObject and then assigned to every selected task. Changes are committed only when the list
 * view does not allow editing.
 */
using System;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Extensions;

namespace Elledex.Module.Controllers {
    public class BatchEditTaskInPopupListViewController : BusinessObjectListViewController<Task> {
        public PopupWindowShowAction BatchEditInPopup { get; private set; }
        public PopupWindowShowAction AddCategoryAction { get; private set; }
        public BatchEditTaskInPopupListViewController() {
            // Root only, so nested Task lists inside other detail views do not get these actions.
            TargetViewNesting = Nesting.Root;
            BatchEditInPopup = new PopupWindowShowAction(this, this.GetActionID("BatchEditInPopup"), PredefinedCategory.Edit) {
                Caption = "Vorgänge bearbeiten",
                ImageName = "EditNames"
            };
            BatchEditInPopup.CustomizePopupWindowParams += BatchEditInPopup_CustomizePopupWindowParams;
            BatchEditInPopup.Execute += BatchEditInPopup_Execute;


            // RequireMultipleObjects keeps this action disabled until more than one task is
            // selected.
            AddCategoryAction = new PopupWindowShowAction(this, this.GetActionID("AddCategoryAction"), PredefinedCategory.Edit) {
                Caption = "Kategorie ergänzen",
                ImageName = "Categorize",
                SelectionDependencyType = SelectionDependencyType.RequireMultipleObjects
            };
            AddCategoryAction.CustomizePopupWindowParams += AddCategory_CustomizePopupWindowParams;
            AddCategoryAction.Execute += AddCategory_Execute;

        }
        protected override void OnActivated() {
            base.OnActivated();
        }
        protected override void OnViewControlsCreated() {
            base.OnViewControlsCreated();
        }
        protected override void OnDeactivated() {
            base.OnDeactivated();
        }
        private void BatchEditInPopup_CustomizePopupWindowParams(object sender, CustomizePopupWindowParamsEventArgs e) {
            // This persistent space loads the Index, Contact and User objects the popup's lookups
            // offer; it is not the list view's space.
            IObjectSpace persistentObjectSpace = Application.CreateObjectSpace(typeof(Task));
            NonPersistentObjectSpace nonPersistentObjectSpace = (NonPersistentObjectSpace)e.Application.CreateObjectSpace(typeof(TaskBatchEditParameter));
            // AdditionalObjectSpaces lets the non-persistent parameter object refer to objects
            // from the persistent space.
            nonPersistentObjectSpace.AdditionalObjectSpaces.Add(persistentObjectSpace);

            TaskBatchEditParameter detailViewObject = nonPersistentObjectSpace.CreateObject<TaskBatchEditParameter>();

            // false creates the popup as a non-root view that works in the non-persistent space
            // made above.
            var detailView = Application.CreateDetailView(nonPersistentObjectSpace, detailViewObject, false);
            detailView.ViewEditMode = ViewEditMode.Edit;
            e.View = detailView;
            // The persistent space is owned by this popup, so it is disposed with the view;
            // setting it to null prevents a second Dispose if Disposing fires again.
            e.View.Disposing += (s, args) => {
                if (persistentObjectSpace != null) {
                    persistentObjectSpace.Dispose();
                    persistentObjectSpace = null;
                }
            };
        }
        private void BatchEditInPopup_Execute(object sender, PopupWindowShowActionExecuteEventArgs e) {
            TaskBatchEditParameter popupWindowView = (TaskBatchEditParameter)e.PopupWindowViewCurrentObject;
            foreach (object item in e.SelectedObjects) {
                // GetObject brings each selected task into the list view's own object space, where
                // the changes are tracked.
                Task task = (Task)View.ObjectSpace.GetObject(item);
                // A null lookup means "leave unchanged"; GetObject moves the chosen object from
                // the popup's space into the view's space before it is assigned.
                if (popupWindowView.Index1 != null) {
                    task.Index1 = View.ObjectSpace.GetObject(popupWindowView.Index1);
                }
                if (popupWindowView.Index2 != null) {
                    task.Index2 = View.ObjectSpace.GetObject(popupWindowView.Index2);
                }
                if (popupWindowView.Index3 != null) {
                    task.Index3 = View.ObjectSpace.GetObject(popupWindowView.Index3);
                }
                if (popupWindowView.Index4 != null) {
                    task.Index4 = View.ObjectSpace.GetObject(popupWindowView.Index4);
                }
                if (popupWindowView.Index5 != null) {
                    task.Index5 = View.ObjectSpace.GetObject(popupWindowView.Index5);
                }
                if (popupWindowView.Index6 != null) {
                    task.Index6 = View.ObjectSpace.GetObject(popupWindowView.Index6);
                }
                // DateTime.MinValue marks an empty date field, so this dialog can set dates but
                // never clear them.
                if (popupWindowView.StartDate != DateTime.MinValue) {
                    task.StartDate = popupWindowView.StartDate;
                }
                if (popupWindowView.DueDate != DateTime.MinValue) {
                    task.DueDate = popupWindowView.DueDate;
                }
                // A target of zero or negative minutes is treated as not entered.
                if (popupWindowView.TotalWorkTarget.TotalMinutes > 0) {
                    task.TotalWorkTarget = popupWindowView.TotalWorkTarget;
                }
                if (popupWindowView.Deadline != DateTime.MinValue) {
                    task.Deadline = popupWindowView.Deadline;
                }
                // NotStarted and Importance.Low serve as the "unchanged" markers, so batch edit
                // cannot set a task back to NotStarted or Low.
                if (popupWindowView.Status != TaskStatus.NotStarted) {
                    task.Status = popupWindowView.Status;
                }
                if (popupWindowView.Importance != Importance.Low) {
                    task.Importance = popupWindowView.Importance;
                }
                if (popupWindowView.Contact != null) {
                    task.Contact = View.ObjectSpace.GetObject(popupWindowView.Contact);
                }
                if (popupWindowView.User != null) {
                    task.User = View.ObjectSpace.GetObject(popupWindowView.User);
                }
            }
            // Commits and refreshes only when the view is read-only; in an editable view the
            // changes stay pending until the user saves them.
            if (!View.AllowEdit.ResultValue) {
                View.ObjectSpace.CommitChanges();
                View.Refresh();
            }
        }

        /// <summary>
        /// Same popup setup as BatchEditInPopup, but for a CategoryInputObject and a persistent
        /// space for Category.
        /// </summary>
        private void AddCategory_CustomizePopupWindowParams(object sender, CustomizePopupWindowParamsEventArgs e) {
            IObjectSpace persistentObjectSpace = Application.CreateObjectSpace(typeof(Category));
            NonPersistentObjectSpace nonPersistentObjectSpace = (NonPersistentObjectSpace)e.Application.CreateObjectSpace(typeof(CategoryInputObject));
            nonPersistentObjectSpace.AdditionalObjectSpaces.Add(persistentObjectSpace);

            CategoryInputObject detailViewObject = nonPersistentObjectSpace.CreateObject<CategoryInputObject>();

            var detailView = Application.CreateDetailView(nonPersistentObjectSpace, detailViewObject, false);
            detailView.ViewEditMode = ViewEditMode.Edit;
            e.View = detailView;
            e.View.Disposing += (s, args) => {
                if (persistentObjectSpace != null) {
                    persistentObjectSpace.Dispose();
                    persistentObjectSpace = null;
                }
            };
        }
        private void AddCategory_Execute(object sender, PopupWindowShowActionExecuteEventArgs e) {
            CategoryInputObject popupWindowView = (CategoryInputObject)e.PopupWindowViewCurrentObject;
            // Closing the popup without choosing a category changes nothing.
            if (popupWindowView.Category == null) {
                return;
            }
            foreach (object item in e.SelectedObjects) {
                Task task = (Task)View.ObjectSpace.GetObject(item);
                var category = View.ObjectSpace.GetObject(popupWindowView.Category);
                // The Contains check stops a category from being added twice to a task that
                // already has it.
                if (!task.Categories.Contains(category)) {
                    task.Categories.Add(category);
                }
            }
            if (!View.AllowEdit.ResultValue) {
                View.ObjectSpace.CommitChanges();
                View.Refresh();
            }
        }
    }
}
