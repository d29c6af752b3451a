/*
 * Saves a task as soon as a contact is added to or removed from its Contacts list, committing the
 * object space with a conflict check. The list is subscribed on each current-object change and
 * unsubscribed on deactivation.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using System.ComponentModel;

namespace Elledex.Module.Win.Controllers
{
    public class TaskContactsAutoCommitController : BusinessObjectDetailViewController<Task>
    {
        public TaskContactsAutoCommitController()
        {
        }
        /// <summary>
        /// Unsubscribes from the list of the object current at deactivation.
        /// </summary>
        protected override void OnDeactivated()
        {
            if (CurrentObject.IsNotNull())
            {
                CurrentObject.Contacts.ListChanged -= Contacts_ListChanged;
            }
            base.OnDeactivated();
        }

        protected override void OnCurrentObjectChanged(DevExpress.ExpressApp.DetailView view, CurrentObjectChangedEventArgs<Task> args)
        {
            base.OnCurrentObjectChanged(view, args);
            if (CurrentObject.IsNotNull())
            {
                CurrentObject.Contacts.ListChanged += Contacts_ListChanged;
            }
        }
     
        private void Contacts_ListChanged(object sender, ListChangedEventArgs e)
        {
            // Only additions and removals commit; item edits, moves and resets do not.
            if (e.ListChangedType == ListChangedType.ItemAdded || e.ListChangedType == ListChangedType.ItemDeleted)
            {
                ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, Frame);
            }
        }
    }
}
