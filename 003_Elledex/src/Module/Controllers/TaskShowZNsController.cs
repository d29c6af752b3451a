/*
 * Gives the Task detail view a drop-down action that opens, in a new window, an Appointment list
 * filtered either to the current task or to the company of the task's contact. The list is built
 * from the shared Appointment list view model, so the execute handler stores that model's Filter
 * and Criteria in fields and blanks them. The ModelSaving handler of the opened view then writes
 * them back and cancels the save. The two handlers run as a pair, execute first, for each opened
 * list.
 */
using System;
using System.ComponentModel;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Time.Module;

namespace Elledex.Module.Controllers {
    public class TaskShowZNsController : BusinessObjectDetailViewController<BusinessObjects.Task> {
        public TaskShowZNsController() {
            ShowZNs = new SingleChoiceAction(this, this.GetActionID(nameof(ShowZNs)), PredefinedCategory.View) {
                // Items act as commands: picking one runs Execute with that item instead of
                // keeping a selected state.
                ItemType = SingleChoiceActionItemType.ItemIsOperation,
                Caption = "Zeitnachweise anzeigen",
                ImageName = "ListViewAppointment",
            };
            ShowZNs.Execute += ShowZNs_Execute;
            // Items are compared by reference in ShowZNs_Execute, and any item other than
            // ShowZNSCompany filters by task.
            ShowZNSTask = new ChoiceActionItem("Alle zum Vorgang", null) {
                ImageName = ShowZNs.ImageName,
            };
            ShowZNs.Items.Add(this.ShowZNSTask);
            ShowZNSCompany = new ChoiceActionItem("Alle zum Kontakt", null) {
                ImageName = ShowZNs.ImageName,
            };
            ShowZNs.Items.Add(this.ShowZNSCompany);
        }

        public SingleChoiceAction ShowZNs;
        public ChoiceActionItem ShowZNSTask;
        public ChoiceActionItem ShowZNSCompany;

        protected override void OnActivated() {
            base.OnActivated();
            this.SetActive<TimeModule>();
        }

        protected override void OnViewControlsCreated() {
            base.OnViewControlsCreated();
        }

        protected override void OnDeactivated() {
            base.OnDeactivated();
        }

        private string oldFilter;
        private string oldCriteria;

        private void ShowZNs_Execute(object sender, SingleChoiceActionExecuteEventArgs e) {
            // This runs before the contact check, so it happens even when the company choice is
            // turned away.
            this.ObjectSpace.CommitChangesWithConflictCheck(this.CurrentObject, base.Frame);
            if (e.SelectedChoiceActionItem == ShowZNSCompany && this.CurrentObject.Contact == null) {
                return;
            }
            // The opened list gets its own object space instead of sharing the one used by the
            // detail view.
            var objectSpace = Application.CreateObjectSpace(typeof(Elledex.Module.BusinessObjects.Task));
            var lvid = Application.GetListViewId(typeof(Appointment));
            var detailLvModel = Application.FindModelView(lvid) as DevExpress.ExpressApp.Model.IModelListView;
            if (detailLvModel.IsNull()) {
                return;
            }
            // collect the old filters
            if (detailLvModel.Filter != null || detailLvModel.Criteria != null) {
                oldFilter = detailLvModel.Filter;
                oldCriteria = detailLvModel.Criteria;
            }
            // reset the filters
            detailLvModel.Criteria = null;
            detailLvModel.Filter = null;
            var collectionSo = Application.CreateCollectionSource(objectSpace, typeof(Appointment), detailLvModel.Id);

            // The company choice matches every appointment whose contact has the same company
            // name; with a blank company name it falls back to this contact only. A task without a
            // contact is turned away before the model is touched.
            if (e.SelectedChoiceActionItem == ShowZNSCompany) {
                DevExpress.Data.Filtering.CriteriaOperator filterExpr = null;
                if(this.CurrentObject.Contact.CompanyName.IsNotEmptyOrWhiteSpace()) {
                    filterExpr = DevExpress.Data.Filtering.CriteriaOperator.FromLambda<Appointment>(x => x.Contact.CompanyName == this.CurrentObject.Contact.CompanyName);
                    collectionSo.Criteria.Add("Contact.CompanyName", filterExpr);
                } else {
                    filterExpr = DevExpress.Data.Filtering.CriteriaOperator.FromLambda<Appointment>(x => x.Contact.Oid == this.CurrentObject.Contact.Oid);
                    collectionSo.Criteria.Add("Contact.Oid", filterExpr);
                }
            } else {
                var filterExpr = DevExpress.Data.Filtering.CriteriaOperator.FromLambda<Appointment>(x => x.Task.Oid == this.CurrentObject.Oid);
                // The key name only identifies the entry in Criteria; the condition itself
                // compares the appointment's task with the current task's Oid.
                collectionSo.Criteria.Add("Oid", filterExpr);
            }
            e.ShowViewParameters.CreatedView = Application.CreateListView(detailLvModel, collectionSo, true);
            e.ShowViewParameters.CreateAllControllers = true;
            e.ShowViewParameters.TargetWindow = TargetWindow.NewWindow;
            e.ShowViewParameters.Context = TemplateContext.View;
            e.ShowViewParameters.CreatedView.Caption = "Alle Termine";
            // This is subscribed on each opened view, and the handler restores the model once that
            // view saves its model.
            e.ShowViewParameters.CreatedView.ModelSaving += CreatedView_ModelSaving;
        }

        private void CreatedView_ModelSaving(object sender, CancelEventArgs e) {
            try {
                if (sender is DevExpress.ExpressApp.View view) {
                    // Unsubscribing first makes the restore run once per view, even if ModelSaving
                    // is raised again.
                    view.ModelSaving -= CreatedView_ModelSaving;
                }
            }
            catch {
                // ignore any error
            }
            try {
                var lvid = Application.GetListViewId(typeof(Appointment));
                var detailLvModel = Application.FindModelView(lvid) as DevExpress.ExpressApp.Model.IModelListView;
                if (detailLvModel.IsNull()) {
                    return;
                }
                // restore filters to original
                detailLvModel.Criteria = oldCriteria;
                detailLvModel.Filter = oldFilter;
            }
            catch {
                // ignore any error (to prevent the apparent error)
            }
            // Cancelling stops the opened view from writing its own state into the shared list
            // view model.
            e.Cancel = true;
        }
    }
}
