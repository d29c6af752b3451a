/*
 * Turns TaskNotification list views into an inline editor for one task's notifications. The
 * standard New action is hidden and replaced by its own "Neu" action. Navigation, record
 * navigation, open-object and filter controllers are switched off under the key
 * "TaskNotification". The "Neu" action depends on View.Tag holding the Task, which
 * TaskNotificationController sets when it opens the list. Without a Task in Tag the action does
 * nothing.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.ExpressApp.DC;
using Elledex.Module.BusinessObjects;
using Elledex.Extensions;
using Elledex.Module.Controllers.BaseControllers;
using DevExpress.ExpressApp.Win.Templates;
using DevExpress.XtraBars;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.Win.Notifications
{
    public class TaskNotificationListViewController : BusinessObjectListViewController<TaskNotification>
    {
        SimpleAction NewTaskNotification;
        public TaskNotificationListViewController()
        {
            NewTaskNotification = new SimpleAction(this, this.GetActionID(nameof(NewTaskNotification)), PredefinedCategory.ObjectsCreation) { ImageName="BO_Notifications" , Caption = "Neu", SelectionDependencyType = SelectionDependencyType.Independent};

            NewTaskNotification.Execute += NewTaskNotification_Execute;
        }

        protected override void OnActivated()
        {
            base.OnActivated();

            // Hides the standard new-object actions so that "Neu" is the only way to add a row,
            // which keeps every new row linked to the tagged task.
            Frame.GetController<WinNewObjectViewController>().Actions.SetActiveForKey(false, "TaskNotification");

            // Every controller is deactivated under the same key "TaskNotification", so another
            // key elsewhere could turn it back on without undoing these settings.
            Frame.GetController<WinViewNavigationController>().Active.SetItemValue("TaskNotification", false);
            Frame.GetController<RecordsNavigationController>().Active.SetItemValue("TaskNotification", false);
            Frame.GetController<DevExpress.ExpressApp.Win.SystemModule.OpenObjectController>().Active.SetItemValue("TaskNotification", false);
            Frame.GetController<FilterController>().Active.SetItemValue("TaskNotification", false);
        }

        private void DeleteTaskNotification_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
        }

        private void NewTaskNotification_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            // The pattern also narrows the Tag to a Task, so a list opened without a task in its
            // Tag creates nothing.
            if (View.Tag is not Task t)
                return;

            // The tagged task comes from the opening view's object space, and re-fetching it here
            // puts the reference assigned to x.Task in the same object space as the new
            // notification.
            t = ObjectSpace.GetObject<Task>(t);

            var x = ObjectSpace.CreateObject<TaskNotification>();
            x.Task = t;
            // Adds the new object to the shown collection so that the row appears in the list
            // straight away.
            View.CollectionSource.Add(x);
        }
    }
}
