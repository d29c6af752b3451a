/*
 * Dock panel titled "Vorgänge" for root task views. It lists tasks linked to the current task
 * through its contact. The user setting PreviewShowContactTasks narrows the list to the contact
 * alone. Otherwise the list widens to tasks with the same StapleID and, when the contact has a
 * company name, to tasks of the same company.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;
using Elledex.Module.Model;
using Elledex.Module.Win.Controllers.DockPanels;
using System.Linq;

namespace Elledex.Module.Win.Controllers.BaseControllers {
    public abstract class TaskDockPanelTaskControllerBase<TView> : DockPanelListViewController<TView, Task, Task> where TView : ObjectView {
        #region Constructors
        public TaskDockPanelTaskControllerBase() : base() {
            TargetViewNesting = Nesting.Root;
        }
        #endregion
        #region Properties
        protected override string DockPanelText => "Vorgänge";
        protected override string DockPanelImageUri => "BO_Task";
        #endregion
        #region Methods
        protected override CriteriaOperator GetViewSourceCriteria() {
            if( CurrentObject.IsNull() ) { return null; }
            // Both values are null when the task has no contact.
            var companyName = CurrentObject.Contact?.CompanyName;
            var contactOid = CurrentObject.Contact?.Oid;
            if( CurrentObject.IsNull() ) { return null; }
            // With this setting on, a task matches if its main contact, or any of its Contacts, is
            // the current contact.
            if( Application.GetUserSettings().Task.PreviewShowContactTasks ) {
                return CriteriaOperator.FromLambda<Task>(x => x.Contact.Oid == contactOid || x.Contacts.Any(v => v.Oid == contactOid));
            }
            if( string.IsNullOrEmpty(companyName) ) {
                // With no company name, a task matches by contact (main or in Contacts) or by
                // sharing the current task's StapleID.
                return CriteriaOperator.FromLambda<Task>(x => x.Contact.Oid == contactOid || x.StapleID == CurrentObject.StapleID || x.Contacts.Any(v => v.Oid == contactOid));
            }
            // Adds company matching. For example, with company name "X", any task whose main
            // contact or any listed contact has company name "X" is included, even with a
            // different contact.
            return CriteriaOperator.FromLambda<Task>(x => x.Contact.Oid == contactOid || x.Contact.CompanyName == companyName || x.StapleID == CurrentObject.StapleID || x.Contacts.Any(v => v.Oid == contactOid || v.CompanyName == companyName));
        }
        #endregion
    }
}
