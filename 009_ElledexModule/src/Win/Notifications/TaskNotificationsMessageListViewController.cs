/*
 * Opens the task behind a task notification in its own object space and window, instead of the
 * notification's default detail view.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Notifications.Win;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Notifications {
    public class TaskNotificationsMessageListViewController : WinNotificationsMessageListViewController {
        protected override DevExpress.ExpressApp.View CreateDetailView() {
            // Other notification sources, and a task notification whose task fails the IsNotNull
            // check, fall back to the base view.
            if(ViewCurrentObject.NotificationSource is TaskNotification) {
                Elledex.Module.BusinessObjects.Task task = ((TaskNotification)ViewCurrentObject.NotificationSource)?.Task;
                if(task.IsNotNull()) {
                    // The task is edited apart from the notification list's objects: GetObject
                    // loads it into this new object space.
                    IObjectSpace objectSpace = Application.CreateObjectSpace<Elledex.Module.BusinessObjects.Task>();
                    task = objectSpace.GetObject<Elledex.Module.BusinessObjects.Task>(task);
                    DetailView detailView = Application.CreateDetailViewWithAsyncObjectLoad(objectSpace, task, task.Oid);
                    ProcessDetailView(detailView);
                    return detailView;
                }
            }
            return base.CreateDetailView();
        }
        protected override void PrepareShowViewParameters(ShowViewParameters showViewParameters, DevExpress.ExpressApp.View view) {
            base.PrepareShowViewParameters(showViewParameters, view);
            // Every view this controller shows opens in a new window with the View template
            // context.
            showViewParameters.TargetWindow = TargetWindow.NewWindow;
            showViewParameters.Context = TemplateContext.View;
        }
    }
}
