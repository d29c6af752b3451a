// Stand-in for the DevExpress XAF WinForms detail view layout (DevExpress.ExpressApp.Win.Layout): the view's control holds the property editors' controls;
// the default string and enum editors (DevExpress.ExpressApp.Win.Editors), the notifications window (DevExpress.ExpressApp.Notifications.Win) and
// the scheduler list editor's resources and appointments (DevExpress.ExpressApp.Scheduler.Win).
using System.Linq;
using System.Windows.Forms;
using DevExpress.ExpressApp.Win.Editors;

namespace DevExpress.ExpressApp.Win.Layout
{
    public partial class XafLayoutControl
    {
        /// <summary>The detail view's layout: the host's control (if any) filling it and each property editor's control,
        /// bound to its member of the view's current object.</summary>
        public static XafLayoutControl Create(DetailView view, object hostControl)
        {
            var layout = new XafLayoutControl();
            if (hostControl is Control host)
            {
                host.Dock = DockStyle.Fill;
                layout.Controls.Add(host);
            }
            var source = new BindingSource { DataSource = (object)view.CurrentObject ?? view.ObjectTypeInfo?.Type };
            view.CurrentObjectChanged += (s, e) => { if (view.CurrentObject != null) source.DataSource = view.CurrentObject; };
            foreach (var editor in view.GetItems<WinPropertyEditor>().Where(e => e.Control != null && e.Control.Parent == null))
            {
                editor.Control.Dock = DockStyle.Top;
                editor.Control.DataBindings.Add(new Binding(editor.ControlBindingProperty, source, editor.PropertyName, true, DataSourceUpdateMode.Never));
                layout.Controls.Add(editor.Control);
            }
            return layout;
        }
    }
}

namespace DevExpress.ExpressApp.Win.Editors
{
    using DevExpress.ExpressApp.Editors;

    /// <summary>The default editors of strings and enumerations.</summary>
    [PropertyEditor(typeof(string), true)]
    public partial class StringPropertyEditor { }
    [PropertyEditor(typeof(System.Enum), true)]
    public partial class EnumPropertyEditor { }
}

namespace DevExpress.ExpressApp.Notifications.Win
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using DevExpress.ExpressApp.Notifications;
    using DevExpress.ExpressApp.Win.Layout;
    using DevExpress.ExpressApp.Win.Templates.ActionContainers;
    using DevExpress.XtraEditors;

    /// <summary>In the main window: the service is refreshed by a timer; when it has due items, the notifications window
    /// opens (a detail view of a NotificationsObject with "Verwerfen" and "Zurückstellen" buttons) unless it is open.</summary>
    public partial class WinNotificationsController
    {
        NotificationsModule module;
        Timer timer;
        DevExpress.ExpressApp.View shownView;

        public WinNotificationsController()
        {
            TargetWindowType = WindowType.Main;
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            module = Application?.Modules.FindModule<NotificationsModule>();
            if (module == null) return;
            module.NotificationsService.ItemsProcessed += Service_ItemsProcessed;
            timer = new Timer { Interval = (int)Math.Max(1, module.NotificationsStartDelay.TotalMilliseconds) };
            timer.Tick += (s, e) =>
            {
                timer.Interval = (int)Math.Max(1, module.NotificationsRefreshInterval.TotalMilliseconds);
                module.NotificationsService.Refresh();
            };
            timer.Start();
        }

        protected override void OnDeactivated()
        {
            if (module != null) module.NotificationsService.ItemsProcessed -= Service_ItemsProcessed;
            timer?.Dispose();
            timer = null;
            base.OnDeactivated();
        }

        private void Service_ItemsProcessed(object sender, EventArgs e)
        {
            var items = module.NotificationsService.Items;
            if (!module.ShowNotificationsWindow || items.Count == 0 || shownView != null) return;
            var notifications = new NotificationsObject(items);
            var view = new DetailView(null, Application.CreateObjectSpace(typeof(NotificationsObject)), notifications, Application, true) { Id = "NotificationsObject_DetailView", Caption = "Erinnerungen" };
            view.CreateControls();
            var buttons = new ButtonsContainer { Dock = DockStyle.Bottom };
            void Add(string caption, Action<INotificationsProvider, IList<INotificationItem>> run)
            {
                var button = new SimpleButton { Text = caption, Dock = DockStyle.Right };
                button.Click += (s, a) =>
                {
                    foreach (var provider in module.NotificationsService.Providers) run(provider, notifications.Notifications);
                    module.NotificationsService.Refresh();
                };
                buttons.Controls.Add(button);
            }
            Add("Verwerfen", (p, list) => p.Dismiss(list));
            Add("Zurückstellen", (p, list) => p.Postpone(list, notifications.PostponeTime));
            ((Control)view.Control).Controls.Add(buttons);
            shownView = view;
            view.Closed += (s, a) => shownView = null;
            ((Control)view.Control).Disposed += (s, a) => shownView = null;
            ShowNotificationViewCore(new ShowViewParameters(view));
        }
    }
}

namespace DevExpress.ExpressApp.Scheduler.Win
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Linq;
    using System.Text.RegularExpressions;
    using DevExpress.Persistent.Base.General;
    using DevExpress.XtraScheduler;

    public partial class SchedulerListEditor
    {
        /// <summary>The resources are the objects of the application's resource class (a product class before the
        /// stand-in's own); handlers of ResourceDataSourceCreated may filter or replace the collection.</summary>
        private void CreateResources()
        {
            var types = XafTypesInfo.Instance.PersistentTypes.Where(t => !t.IsAbstract && t.Type != null && typeof(IResource).IsAssignableFrom(t.Type)).Select(t => t.Type).ToList();
            var resourceType = types.FirstOrDefault(t => !t.Namespace.StartsWith("DevExpress", StringComparison.Ordinal)) ?? types.FirstOrDefault();
            if (resourceType == null || !(ObjectSpace is DevExpress.ExpressApp.Xpo.XPObjectSpace objectSpace)) return;
            var e = new ResourceDataSourceCreatedEventArgs(new DevExpress.Xpo.XPCollection(objectSpace.Session, resourceType));
            OnResourceDataSourceCreated(e);
            foreach (var resource in ((e.DataSource as IEnumerable) ?? new object[0]).OfType<IResource>())
                SchedulerControl.Storage.Resources.Add(new Resource(resource.Id, resource.Caption) { SourceObject = resource });
        }

        /// <summary>One appointment per event of the list, in the list's order, on the first resource of its ResourceId
        /// ("&lt;ResourceIds&gt;&lt;ResourceId Type=.. Value=.. /&gt;..").</summary>
        protected override void AssignDataSourceToControl(object dataSource)
        {
            if (SchedulerControl == null) return;
            var list = dataSource as IList ?? (dataSource as IListSource)?.GetList();
            var storage = SchedulerControl.Storage;
            SchedulerControl.BeginUpdate();
            try
            {
                storage.Appointments.DataSource = list;
                storage.Appointments.Clear();
                foreach (var ev in (list ?? new object[0]).OfType<IEvent>())
                {
                    var resource = Regex.Match(ev.ResourceId ?? "", "<ResourceId Type=\"(?<type>[^\"]+)\" Value=\"(?<value>[^\"]+)\"");
                    storage.Appointments.Add(new Appointment
                    {
                        Id = ev.AppointmentId, Subject = ev.Subject, Description = ev.Description, Location = ev.Location,
                        Start = ev.StartOn, End = ev.EndOn, AllDay = ev.AllDay, SourceObject = ev,
                        ResourceId = !resource.Success ? null : resource.Groups["type"].Value == typeof(Guid).FullName
                            ? (object)Guid.Parse(resource.Groups["value"].Value) : resource.Groups["value"].Value,
                    });
                }
            }
            finally { SchedulerControl.EndUpdate(); }
        }
    }
}
