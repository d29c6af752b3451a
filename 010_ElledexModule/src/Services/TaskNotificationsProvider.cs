/*
 * Replaces XAF's default notifications provider so that dismissing and postponing a
 * TaskNotification go through the notification's own Dismiss and Postpone methods, using Now as
 * the time. Any other notification source falls back to the base behaviour. Register installs the
 * provider on the NotificationsModule.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Notifications;
using DevExpress.Persistent.Base.General;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Services
{
    public class TaskNotificationsProvider : DefaultNotificationsProvider
    {
        public TaskNotificationsProvider(XafApplication application)
            : base(application)
        {
        }

        /// <summary>
        /// Virtual, so a subclass can supply a fixed clock.
        /// </summary>
        protected virtual DateTime Now => DateTime.Now;

        protected override void Dismiss(INotificationItem item)
        {
            if (item.NotificationSource is not TaskNotification notification)
            {
                base.Dismiss(item);
                return;
            }

            // When the notification's Dismiss returns false, the notification is deleted instead.
            if (!notification.Dismiss(Now))
            {
                Delete(notification);
            }
        }

        protected override void Postpone(INotificationItem itemToPostpone, TimeSpan postponeTime)
        {
            if (itemToPostpone.NotificationSource is TaskNotification notification)
            {
                // Passes an absolute time, computed as Now plus the chosen delay.
                notification.Postpone(Now + postponeTime);
                return;
            }

            base.Postpone(itemToPostpone, postponeTime);
        }

        void Delete(TaskNotification notification)
        {
            // Prefers the object space the base provider keeps for this notification type; without
            // one, the object deletes itself.
            if (notificationObjectSpaces != null &&
                notificationObjectSpaces.TryGetValue(notification.GetType(), out var objectSpace))
            {
                objectSpace.Delete(notification);
            }
            else
            {
                notification.Delete();
            }
        }

        public static void Register(XafApplication application)
        {
            var module = application.Modules.FindModule<NotificationsModule>();
            // Does nothing when the module is absent, and a second call keeps the provider already
            // installed.
            if (module != null && module.DefaultNotificationsProvider is not TaskNotificationsProvider)
            {
                module.DefaultNotificationsProvider = new TaskNotificationsProvider(application);
            }
        }
    }
}
