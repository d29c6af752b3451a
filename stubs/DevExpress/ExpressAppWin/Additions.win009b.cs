// Stand-in for the DevExpress XAF WinForms detail view layout (DevExpress.ExpressApp.Win.Layout): the view's control holds the property editors' controls beside their captions in one scrolling column;
// the default string and enum editors (DevExpress.ExpressApp.Win.Editors), the notifications window (DevExpress.ExpressApp.Notifications.Win) and
// the scheduler list editor's resources and appointments (DevExpress.ExpressApp.Scheduler.Win).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.ExpressApp.Win.Editors;

namespace DevExpress.ExpressApp.Win.Layout
{
    public partial class XafLayoutControl
    {
        private readonly List<(Label Caption, Control Editor)> rows = new List<(Label, Control)>();
        private Control host;

        /// <summary>The detail view's layout, one column that scrolls: each property editor's control beside its caption
        /// (the model's), bound to its member of the view's current object, then the host's control (if any) for the
        /// other members. The controls are the layout's own children.</summary>
        public static XafLayoutControl Create(DetailView view, object hostControl)
        {
            var layout = new XafLayoutControl { AutoScroll = true };
            var source = new BindingSource { DataSource = (object)view.CurrentObject ?? view.ObjectTypeInfo?.Type };
            view.CurrentObjectChanged += (s, e) => { if (view.CurrentObject != null) source.DataSource = view.CurrentObject; layout.PerformLayout(); };
            foreach (var editor in view.GetItems<WinPropertyEditor>().Where(e => e.Control != null && e.Control.Parent == null))
            {
                editor.Control.Dock = DockStyle.None;
                editor.Control.DataBindings.Add(new Binding(editor.ControlBindingProperty, source, editor.PropertyName, true, DataSourceUpdateMode.Never));
                var caption = new Label { Text = editor.Caption ?? editor.PropertyName, AutoSize = true, AutoEllipsis = true };
                layout.rows.Add((caption, editor.Control));
                layout.Controls.Add(caption);
                layout.Controls.Add(editor.Control);
            }
            if (hostControl is Control control)
            {
                control.Dock = DockStyle.None;
                layout.host = control;
                layout.Controls.Add(control);
            }
            return layout;
        }

        /// <summary>Places the rows (captions in a column as wide as the widest, at most a third of the width) and below
        /// them the host's control at the height its items need (a property grid: one line per listed property).</summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            const int pad = 4;
            // The width always leaves room for the vertical scroll bar, so no horizontal one is needed.
            int width = ClientSize.Width - 2 * pad - SystemInformation.VerticalScrollBarWidth;
            int captionWidth = rows.Count == 0 ? 0 : Math.Min(width / 3, rows.Max(r => r.Caption.PreferredWidth));
            int y = AutoScrollPosition.Y + pad;
            foreach (var (caption, editor) in rows)
            {
                int height = Math.Max(editor.Height, caption.PreferredHeight);
                caption.AutoSize = false;
                caption.SetBounds(pad, y + (height - caption.PreferredHeight) / 2, captionWidth, caption.PreferredHeight);
                editor.SetBounds(2 * pad + captionWidth, y, width - captionWidth - pad, editor.Height);
                y += height + pad;
            }
            if (host == null) return;
            int count = host is XafDetailPropertyGrid grid ? grid.ShownPropertyCount : -1;
            host.Visible = count != 0;
            host.SetBounds(pad, y, width, count < 0 ? Math.Max(ClientSize.Height - y - pad, 120) : (count + 1) * (Font.Height + 3) + 4);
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
