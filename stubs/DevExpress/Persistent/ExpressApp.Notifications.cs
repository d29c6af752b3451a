// Stand-in for the XAF notifications module (DevExpress.ExpressApp.Notifications): only the members Elledex uses.
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.Persistent.Base.General;

namespace DevExpress.ExpressApp.Notifications
{
    /// <summary>One due reminder shown to the user.</summary>
    public partial interface INotificationItem
    {
        ISupportNotifications NotificationSource { get; }
    }

    public partial class NotificationItem : INotificationItem
    {
        public NotificationItem(ISupportNotifications notificationSource) { NotificationSource = notificationSource; }
        public ISupportNotifications NotificationSource { get; }
        public override string ToString() => NotificationSource?.NotificationMessage ?? string.Empty;
    }

    /// <summary>Lets handlers narrow the objects of one type that are checked for notifications.</summary>
    public partial class CustomizeCollectionCriteriaEventArgs : EventArgs
    {
        public CustomizeCollectionCriteriaEventArgs(Type type) { Type = type; }
        public Type Type { get; }
        public CriteriaOperator Criteria { get; set; }
    }

    public partial interface INotificationsProvider
    {
        IList<INotificationItem> GetNotificationItems();
        int GetActiveNotificationsCount();
        void Dismiss(IEnumerable<INotificationItem> items);
        void Postpone(IEnumerable<INotificationItem> items, TimeSpan postponeTime);
    }

    /// <summary>Finds due ISupportNotifications objects and dismisses or postpones them.</summary>
    public partial class DefaultNotificationsProvider : INotificationsProvider
    {
        /// <summary>One object space per notification type, created on first use.</summary>
        protected Dictionary<Type, IObjectSpace> notificationObjectSpaces = new Dictionary<Type, IObjectSpace>();

        public DefaultNotificationsProvider(XafApplication application)
        {
            Application = application;
        }

        protected XafApplication Application { get; }

        /// <summary>The classes implementing ISupportNotifications whose objects are checked.</summary>
        public List<Type> NotificationTypes { get; } = new List<Type>();

        public event EventHandler<CustomizeCollectionCriteriaEventArgs> CustomizeNotificationCollectionCriteria;

        protected virtual DateTime GetCurrentTime() => DateTime.Now;

        protected IObjectSpace GetObjectSpace(Type type)
        {
            if (!notificationObjectSpaces.TryGetValue(type, out var os) || os == null)
            {
                os = Application?.CreateObjectSpace(type);
                notificationObjectSpaces[type] = os;
            }
            return os;
        }

        public virtual IList<INotificationItem> GetNotificationItems()
        {
            var now = GetCurrentTime();
            var result = new List<INotificationItem>();
            // Without listed types, every persistent class that implements ISupportNotifications is checked.
            var types = NotificationTypes.Count > 0 ? NotificationTypes : DevExpress.ExpressApp.XafTypesInfo.Instance.PersistentTypes
                .Where(t => t.Type != null && !t.Type.IsAbstract && typeof(ISupportNotifications).IsAssignableFrom(t.Type)).Select(t => t.Type).ToList();
            foreach (var type in types)
            {
                var args = new CustomizeCollectionCriteriaEventArgs(type);
                CustomizeNotificationCollectionCriteria?.Invoke(this, args);
                var os = GetObjectSpace(type);
                if (os == null) continue;
                foreach (var o in args.Criteria is null ? os.GetObjects(type) : os.GetObjects(type, args.Criteria))
                {
                    if (o is ISupportNotifications n && n.AlarmTime.HasValue && n.AlarmTime.Value <= now)
                        result.Add(new NotificationItem(n));
                }
            }
            return result;
        }

        public virtual int GetActiveNotificationsCount() => GetNotificationItems().Count;

        public void Dismiss(IEnumerable<INotificationItem> items)
        {
            foreach (var item in items?.ToList() ?? new List<INotificationItem>()) Dismiss(item);
            CommitChanges();
        }

        public void Postpone(IEnumerable<INotificationItem> items, TimeSpan postponeTime)
        {
            foreach (var item in items?.ToList() ?? new List<INotificationItem>()) Postpone(item, postponeTime);
            CommitChanges();
        }

        protected virtual void Dismiss(INotificationItem item)
        {
            if (item?.NotificationSource == null) return;
            item.NotificationSource.AlarmTime = null;
            item.NotificationSource.IsPostponed = false;
        }

        protected virtual void Postpone(INotificationItem itemToPostpone, TimeSpan postponeTime)
        {
            if (itemToPostpone?.NotificationSource == null) return;
            itemToPostpone.NotificationSource.AlarmTime = GetCurrentTime() + postponeTime;
            itemToPostpone.NotificationSource.IsPostponed = true;
        }

        protected virtual void CommitChanges()
        {
            foreach (var os in notificationObjectSpaces.Values)
                os?.CommitChanges();
        }
    }

    /// <summary>Polls the providers and raises ItemsProcessed with the due items.</summary>
    public partial class NotificationsService
    {
        readonly List<INotificationsProvider> providers = new List<INotificationsProvider>();

        public IList<INotificationsProvider> Providers => providers;

        public IList<INotificationItem> Items { get; private set; } = new List<INotificationItem>();

        public event EventHandler ItemsProcessed;

        /// <summary>Collects the current notifications from all providers now.</summary>
        public void Refresh()
        {
            // In this stub the items change only when Refresh is called: nothing polls the
            // providers. In XAF, the notifications service refreshes on a timer.
            Items = providers.SelectMany(p => p.GetNotificationItems()).ToList();
            ItemsProcessed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The object shown in the notifications window.</summary>
    public partial class NotificationsObject
    {
        public NotificationsObject() { }
        public NotificationsObject(IEnumerable<INotificationItem> items) { Notifications.AddRange(items ?? Enumerable.Empty<INotificationItem>()); }
        public List<INotificationItem> Notifications { get; } = new List<INotificationItem>();
        public TimeSpan PostponeTime { get; set; } = TimeSpan.FromMinutes(5);
    }

    /// <summary>The notifications module: owns the default provider and the service.</summary>
    public sealed partial class NotificationsModule : ModuleBase
    {
        DefaultNotificationsProvider defaultNotificationsProvider;
        NotificationsService notificationsService;

        public NotificationsModule() { }

        /// <summary>
        /// In this stub these five settings are only stored and nothing reads them, so the refresh
        /// interval, start delay, Dismiss All action, notifications window and access to postponed
        /// items have no effect. In XAF, they control how often notifications are checked, when
        /// checking starts and what the notifications window offers.
        /// </summary>
        public TimeSpan NotificationsRefreshInterval { get; set; } = TimeSpan.FromMinutes(5);
        public TimeSpan NotificationsStartDelay { get; set; } = TimeSpan.FromSeconds(5);
        public bool ShowDismissAllAction { get; set; }
        public bool ShowNotificationsWindow { get; set; } = true;
        public bool CanAccessPostponedItems { get; set; }

        public DefaultNotificationsProvider DefaultNotificationsProvider
        {
            get
            {
                if (defaultNotificationsProvider == null && Application != null)
                    DefaultNotificationsProvider = new DefaultNotificationsProvider(Application);
                return defaultNotificationsProvider;
            }
            set
            {
                if (defaultNotificationsProvider != null) NotificationsService.Providers.Remove(defaultNotificationsProvider);
                defaultNotificationsProvider = value;
                if (value != null) NotificationsService.Providers.Add(value);
            }
        }

        public NotificationsService NotificationsService => notificationsService ??= new NotificationsService();
    }
}

namespace DevExpress.Persistent.Base.Notifications
{
    /// <summary>
    /// The product imports this namespace (WinNotificationsControllerEx) but uses no type from it;
    /// this holder only makes the namespace exist in the stand-in assembly.
    /// </summary>
    public static partial class NotificationDefaults
    {
        /// <summary>Default postpone time offered in the notifications window.</summary>
        public static readonly TimeSpan DefaultPostponeTime = TimeSpan.FromMinutes(5);
    }
}
