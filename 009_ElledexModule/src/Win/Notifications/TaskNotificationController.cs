/*
 * Adds a single-selection "Erinnerungen" action to Task views that opens the task's notifications
 * in a modal list view. On execute, an unsaved task is committed first, and if that commit throws,
 * nothing is opened. The notifications are loaded in their own object space through a collection
 * source filtered to the task's Oid. The task travels to the list view on its Tag, where
 * TaskNotificationListViewController reads it to link new notifications.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.Win.Notifications
{
    public class TaskNotificationController : BusinessObjectViewController<Task>
    {
        SimpleAction TaskShowNotifications;
        public TaskNotificationController()
        {
            TaskShowNotifications = new SimpleAction(this, "TaskShowNotifications", PredefinedCategory.View) { ImageName="BO_Notifications", Caption= "Erinnerungen", SelectionDependencyType = SelectionDependencyType.RequireSingleObject };
            TaskShowNotifications.Execute += TaskShowNotifications_Execute;
        }

        private void TaskShowNotifications_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            if (CurrentObject is null)
                return;

            try
            {
                // A new task is saved first so that the Oid used in the filter below belongs to a
                // stored record.
                if (CurrentObject.IsNewObject)
                    ObjectSpace.CommitChanges();
            }
            catch
            {
                return;
            }

            // Resolves the current object in this controller's object space, so the task used
            // below comes from that space.
            var task = ObjectSpace.GetObject<Task>(CurrentObject!);

            if (task is null)
                return;

            // A separate object space keeps edits made in the modal list apart from the task
            // view's own object space.
            var os = Application.CreateObjectSpace(typeof(TaskNotification));
            var listViewID = Application.GetListViewId(typeof(TaskNotification));

            var cs = Application.CreateCollectionSource(os, typeof(TaskNotification), listViewID);

            // The criteria are registered under the task's Oid string as their key and match
            // notifications whose Task has that Oid.
            cs.SetCriteria(task.Oid.ToString(), DevExpress.Data.Filtering.CriteriaOperator.FromLambda<TaskNotification>(x => x.Task.Oid == task.Oid).ToString());

            var lv = Application.CreateListView(listViewID, cs, true);

            // The list view's controller reads this Tag to know which task a new notification
            // belongs to.
            lv.Tag = task;

            e.ShowViewParameters.CreatedView = lv;

            e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;

            e.ShowViewParameters.Context = TemplateContext.View;
        }
    }
}
