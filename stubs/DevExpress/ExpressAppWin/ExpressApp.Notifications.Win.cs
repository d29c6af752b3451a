// Stand-in for the DevExpress XAF Notifications module for WinForms (DevExpress.ExpressApp.Notifications.Win): only the members Elledex calls.
using System;
using System.ComponentModel;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.Notifications;
using DevExpress.Persistent.Base.General;
using DevExpress.ExpressApp.Win.ApplicationBuilder;
using DevExpress.ExpressApp.Win.SystemModule;
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.ExpressApp.Notifications.Win
{
    [ToolboxItemFilter("Xaf.Platform.Win")]
    public sealed partial class NotificationsWindowsFormsModule : ModuleBase
    {
        public NotificationsWindowsFormsModule()
        {
            RequiredModuleTypes.Add(typeof(NotificationsModule));
            RequiredModuleTypes.Add(typeof(SystemWindowsFormsModule));
        }
    }

    /// <summary>Options of <see cref="NotificationsApplicationBuilderExtensions.AddNotifications"/>.</summary>
    public partial class NotificationsOptions
    {
        /// <summary>How often the notifications are refreshed.</summary>
        public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromMinutes(5);

        public bool ShowNotificationsWindow { get; set; } = true;
    }

    public static partial class NotificationsApplicationBuilderExtensions
    {
        /// <summary>Adds the Notifications module; the options are registered as a service.</summary>
        public static IModuleBuilder<IWinApplicationBuilder> AddNotifications(this IModuleBuilder<IWinApplicationBuilder> builder, Action<NotificationsOptions> configureOptions = null)
        {
            var options = new NotificationsOptions();
            configureOptions?.Invoke(options);
            builder.Context.Services.AddSingleton(options);
            return builder.Add<NotificationsWindowsFormsModule>();
        }
    }

    /// <summary>Shows the window with the due notifications.</summary>
    public partial class WinNotificationsController : WindowController
    {
        /// <summary>Shows the notifications view described by <paramref name="showViewParameters"/>.</summary>
        protected virtual void ShowNotificationViewCore(ShowViewParameters showViewParameters)
        {
            Application.ShowViewStrategy.ShowView(showViewParameters, new ShowViewSource(Window, null));
        }
    }

    /// <summary>Opens the source object of a notification from the notifications list.</summary>
    public partial class WinNotificationsMessageListViewController : ObjectViewController<ListView, INotificationItem>
    {
        /// <summary>Creates the detail view that shows the current notification's source.</summary>
        protected virtual View CreateDetailView()
        {
            object source = ViewCurrentObject?.NotificationSource;
            if (source == null)
            {
                return null;
            }
            IObjectSpace objectSpace = Application.CreateObjectSpace(source.GetType());
            DetailView detailView = Application.CreateDetailView(objectSpace, objectSpace.GetObject(source));
            ProcessDetailView(detailView);
            return detailView;
        }

        /// <summary>Prepares a detail view created by <see cref="CreateDetailView"/>.</summary>
        protected virtual void ProcessDetailView(DetailView detailView)
        {
        }

        protected virtual void PrepareShowViewParameters(ShowViewParameters showViewParameters, View view)
        {
            showViewParameters.CreatedView = view;
        }
    }
}
