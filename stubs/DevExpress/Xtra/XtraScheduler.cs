// Stand-in for the DevExpress scheduler (DevExpress.XtraScheduler, .Drawing, .UI, .Microsoft365Calendar): only the members
// Elledex calls. Appointments and resources live in in-memory storages; the control draws nothing itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Utils.Menu;
using DevExpress.XtraScheduler.Drawing;

namespace DevExpress.XtraScheduler
{
    public enum AppointmentType { Normal, Pattern, Occurrence, ChangedOccurrence, DeletedOccurrence }

    public enum SchedulerViewType { Day, Week, Month, WorkWeek, Timeline, FullWeek, Gantt, Agenda, Year }

    public enum SchedulerMenuItemId
    {
        Custom, DefaultMenu, AppointmentMenu, NewAppointment, NewAllDayEvent, NewRecurringAppointment, OpenAppointment, DeleteAppointment,
        GotoToday, GotoDate, SwitchViewMenu, SwitchToDayView, SwitchToWorkWeekView, SwitchToWeekView, SwitchToFullWeekView, SwitchToMonthView,
        SwitchToTimelineView, SwitchToGanttView, SwitchToAgendaView, SwitchToYearView, LabelSubMenu, StatusSubMenu,
    }

    /// <summary>Maps a custom field of appointments to a member of the bound objects.</summary>
    public partial class AppointmentCustomFieldMapping
    {
        public AppointmentCustomFieldMapping() { }
        public AppointmentCustomFieldMapping(string name, string member)
        {
            Name = name;
            Member = member;
        }

        public string Name { get; set; }
        public string Member { get; set; }
    }

    public partial class AppointmentCustomFieldMappingCollection : Collection<AppointmentCustomFieldMapping> { }

    /// <summary>Values of custom fields by name.</summary>
    public partial class CustomFieldCollection
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string name]
        {
            get => values.TryGetValue(name, out var v) ? v : null;
            set => values[name] = value;
        }

        public int Count => values.Count;
    }

    /// <summary>An appointment of a scheduler storage.</summary>
    public partial class Appointment
    {
        private static int nextId;

        public Appointment() : this(AppointmentType.Normal) { }

        public Appointment(AppointmentType type)
        {
            Type = type;
            Id = System.Threading.Interlocked.Increment(ref nextId);
        }

        public object Id { get; set; }
        public AppointmentType Type { get; }
        public string Subject { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public TimeSpan Duration { get => End - Start; set => End = Start + value; }
        public bool AllDay { get; set; }
        public object StatusKey { get; set; }
        public object ResourceId { get; set; }
        public string TimeZoneId { get; set; }
        public CustomFieldCollection CustomFields { get; } = new CustomFieldCollection();

        /// <summary>The bound object this appointment was created from (null for appointments added in code).</summary>
        public object SourceObject { get; set; }

        /// <summary>
        /// The storage argument is ignored in this stub, which returns whatever SourceObject was
        /// set to, unlike DevExpress, which looks up the bound row through the given storage.
        /// </summary>
        public object GetSourceObject(ISchedulerStorage storage) => SourceObject;

        public object GetSourceObject(SchedulerStorage storage) => SourceObject;
    }

    public partial class AppointmentCollection : Collection<Appointment> { }

    /// <summary>A resource (e.g. a user) that appointments are assigned to.</summary>
    public partial class Resource
    {
        public Resource() { }
        public Resource(object id, string caption)
        {
            Id = id;
            Caption = caption;
        }

        public object Id { get; set; }
        public string Caption { get; set; }
        public bool Visible { get; set; } = true;
        public System.Drawing.Color Color { get; set; }
        public CustomFieldCollection CustomFields { get; } = new CustomFieldCollection();
        public object SourceObject { get; set; }

        public object GetSourceObject(ISchedulerStorage storage) => SourceObject;
    }

    public partial class ResourceCollection : Collection<Resource> { }

    public partial class ResourceMappingInfo
    {
        public string Id { get; set; }
        public string Caption { get; set; }
        public string Color { get; set; }
        public string Image { get; set; }
    }

    public partial class AppointmentMappingInfo
    {
        public string Subject { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public string Start { get; set; }
        public string End { get; set; }
        public string AllDay { get; set; }
        public string Status { get; set; }
        public string Label { get; set; }
        public string ResourceId { get; set; }
        public string AppointmentId { get; set; }
    }

    /// <summary>A storage of persistent objects (appointments or resources), optionally bound to a data source.</summary>
    public abstract partial class PersistentObjectStorage<T> where T : class
    {
        /// <summary>
        /// Setting DataSource or DataMember binds nothing in this stub: Items is filled only by Add
        /// and AddRange, unlike DevExpress, where the storage loads appointments or resources from
        /// the bound source through its mappings.
        /// </summary>
        public object DataSource { get; set; }
        public string DataMember { get; set; }

        public abstract int Count { get; }
    }

    public partial class AppointmentStorage : PersistentObjectStorage<Appointment>
    {
        public AppointmentCollection Items { get; } = new AppointmentCollection();
        public AppointmentCustomFieldMappingCollection CustomFieldMappings { get; } = new AppointmentCustomFieldMappingCollection();
        public AppointmentMappingInfo Mappings { get; } = new AppointmentMappingInfo();
        public override int Count => Items.Count;
        public Appointment this[int index] => Items[index];

        /// <summary>
        /// Adding or removing items does not redraw the control in this stub; the list changes only
        /// on RefreshData, EndUpdate or setting Storage, unlike DevExpress, where storage changes
        /// update the scheduler.
        /// </summary>
        public int Add(Appointment appointment)
        {
            Items.Add(appointment);
            return Items.Count - 1;
        }

        public void AddRange(IEnumerable<Appointment> appointments)
        {
            foreach (var a in appointments) Items.Add(a);
        }

        public void Remove(Appointment appointment) => Items.Remove(appointment);

        public void Clear() => Items.Clear();
    }

    public partial class ResourceStorage : PersistentObjectStorage<Resource>
    {
        public ResourceCollection Items { get; } = new ResourceCollection();
        public ResourceMappingInfo Mappings { get; } = new ResourceMappingInfo();
        public override int Count => Items.Count;
        public Resource this[int index] => Items[index];

        public int Add(Resource resource)
        {
            Items.Add(resource);
            return Items.Count - 1;
        }

        public void Remove(Resource resource) => Items.Remove(resource);

    }

    /// <summary>Storage of appointments and resources.</summary>
    public partial interface ISchedulerStorage
    {
        AppointmentStorage Appointments { get; }
        ResourceStorage Resources { get; }
        void RefreshData();
    }

    public partial class SchedulerStorage : Component, ISchedulerStorage
    {
        private int updateCount;

        public SchedulerStorage() { }
        public SchedulerStorage(IContainer container) : this() { container?.Add(this); }

        public AppointmentStorage Appointments { get; } = new AppointmentStorage();
        public ResourceStorage Resources { get; } = new ResourceStorage();

        public event EventHandler DataRefreshed;

        public Appointment CreateAppointment(AppointmentType type) => new Appointment(type);

        public Appointment CreateAppointment(AppointmentType type, DateTime start, DateTime end, string subject = null) =>
            new Appointment(type) { Start = start, End = end, Subject = subject };

        public Resource CreateResource(object id) => new Resource { Id = id };

        public Resource CreateResource(object id, string caption) => new Resource(id, caption);

        public void RefreshData() => DataRefreshed?.Invoke(this, EventArgs.Empty);

        public void BeginUpdate() => updateCount++;

        public void EndUpdate()
        {
            if (updateCount > 0) updateCount--;
            if (updateCount == 0) RefreshData();
        }
    }

    public delegate void AppointmentDisplayTextEventHandler(object sender, AppointmentDisplayTextEventArgs e);

    public partial class AppointmentDisplayTextEventArgs : EventArgs
    {
        public AppointmentDisplayTextEventArgs(Appointment appointment, string text, string description)
        {
            Appointment = appointment;
            Text = text;
            Description = description;
        }

        public Appointment Appointment { get; }
        public string Text { get; set; }
        public string Description { get; set; }
    }

    public delegate void AppointmentViewInfoCustomizingEventHandler(object sender, AppointmentViewInfoCustomizingEventArgs e);

    public partial class AppointmentViewInfoCustomizingEventArgs : EventArgs
    {
        public AppointmentViewInfoCustomizingEventArgs(AppointmentViewInfo viewInfo) { ViewInfo = viewInfo; }

        public AppointmentViewInfo ViewInfo { get; }
    }

    public partial class SchedulerMenuItem : DXMenuItem
    {
        public SchedulerMenuItem() { }
        public SchedulerMenuItem(string caption, SchedulerMenuItemId id) : base(caption) { Id = id; }

        public SchedulerMenuItemId Id { get; set; }
    }

    public partial class SchedulerPopupMenu : DXPopupMenu
    {
        public SchedulerPopupMenu() { }
        public SchedulerPopupMenu(SchedulerMenuItemId id) { Id = id; }

        public SchedulerMenuItemId Id { get; set; }
    }

    public partial class PopupMenuShowingEventArgs : EventArgs
    {
        public PopupMenuShowingEventArgs(SchedulerPopupMenu menu) { Menu = menu; }

        public SchedulerPopupMenu Menu { get; set; }
    }

    public delegate void PopupMenuShowingEventHandler(object sender, PopupMenuShowingEventArgs e);

    /// <summary>The scheduler control: shows the appointments of its storage (as a plain list in the stand-in).</summary>
    public partial class SchedulerControl : Control
    {
        private readonly ListBox list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private SchedulerStorage storage;
        private int updateCount;

        public SchedulerControl()
        {
            Controls.Add(list);
            Storage = new SchedulerStorage();
            list.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Right) ShowPopupMenu();
            };
        }

        public SchedulerStorage Storage
        {
            get => storage;
            set
            {
                if (storage != null) storage.DataRefreshed -= Storage_DataRefreshed;
                storage = value;
                if (storage != null) storage.DataRefreshed += Storage_DataRefreshed;
                RefreshView();
            }
        }

        public ISchedulerStorage DataStorage
        {
            get => storage;
            set => Storage = value as SchedulerStorage;
        }

        /// <summary>
        /// Changing ActiveViewType or Start has no visible effect in this stub, because the control
        /// always shows one flat list sorted by Start, unlike DevExpress, which switches the view
        /// or scrolls to the date.
        /// </summary>
        public SchedulerViewType ActiveViewType { get; set; }
        public DateTime Start { get; set; } = DateTime.Today;
        public ToolTipController ToolTipController { get; set; }

        public event AppointmentDisplayTextEventHandler InitAppointmentDisplayText;
        public event AppointmentViewInfoCustomizingEventHandler AppointmentViewInfoCustomizing;
        public event PopupMenuShowingEventHandler PopupMenuShowing;

        private void Storage_DataRefreshed(object sender, EventArgs e) => RefreshView();

        public void BeginUpdate() => updateCount++;

        public void EndUpdate()
        {
            if (updateCount > 0) updateCount--;
            if (updateCount == 0) RefreshView();
        }

        /// <summary>Lists the appointments, with their texts from InitAppointmentDisplayText.</summary>
        public void RefreshView()
        {
            if (updateCount > 0 || storage == null) return;
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                foreach (var appointment in storage.Appointments.Items.OrderBy(a => a.Start))
                {
                    var viewInfo = new AppointmentViewInfo(appointment);
                    // Handlers may edit the view info, but this stub never reads its Appearance or
                    // DisplayText, so customizing does not change how the entry looks, unlike
                    // DevExpress, which applies the appearance when drawing.
                    AppointmentViewInfoCustomizing?.Invoke(this, new AppointmentViewInfoCustomizingEventArgs(viewInfo));
                    var text = new AppointmentDisplayTextEventArgs(appointment, appointment.Subject, appointment.Description);
                    InitAppointmentDisplayText?.Invoke(this, text);
                    list.Items.Add($"{appointment.Start:g} - {appointment.End:t}  {text.Text}");
                }
            }
            finally { list.EndUpdate(); }
        }

        private void ShowPopupMenu()
        {
            var menu = new SchedulerPopupMenu(SchedulerMenuItemId.DefaultMenu);
            var switchMenu = new SchedulerPopupMenu(SchedulerMenuItemId.SwitchViewMenu) { Caption = "Ansicht" };
            foreach (var (caption, id, view) in new[]
            {
                ("Tag", SchedulerMenuItemId.SwitchToDayView, SchedulerViewType.Day),
                ("Arbeitswoche", SchedulerMenuItemId.SwitchToWorkWeekView, SchedulerViewType.WorkWeek),
                ("Woche", SchedulerMenuItemId.SwitchToWeekView, SchedulerViewType.Week),
                ("Monat", SchedulerMenuItemId.SwitchToMonthView, SchedulerViewType.Month),
                ("Zeitachse", SchedulerMenuItemId.SwitchToTimelineView, SchedulerViewType.Timeline),
            })
            {
                switchMenu.Items.Add(new SchedulerMenuItem(caption, id));
                switchMenu.Items[switchMenu.Items.Count - 1].Click += (s, e) => ActiveViewType = view;
            }
            // The "Heute" item gets no click handler here, so choosing it does nothing in this
            // stub, unlike DevExpress, where GotoToday moves the view to the current date.
            menu.Items.Add(new SchedulerMenuItem("Heute", SchedulerMenuItemId.GotoToday));
            menu.Items.Add(switchMenu);
            var args = new PopupMenuShowingEventArgs(menu);
            PopupMenuShowing?.Invoke(this, args);
            if (args.Menu == null) return;
            var strip = new ContextMenuStrip();
            foreach (var item in args.Menu.Items)
            {
                var menuItem = new ToolStripMenuItem(item.Caption) { Enabled = item.Enabled };
                if (item is DXSubMenuItem sub)
                {
                    foreach (var child in sub.Items)
                    {
                        var childItem = new ToolStripMenuItem(child.Caption);
                        childItem.Click += (s, e) => child.GenerateClickEvent();
                        menuItem.DropDownItems.Add(childItem);
                    }
                }
                else menuItem.Click += (s, e) => item.GenerateClickEvent();
                strip.Items.Add(menuItem);
            }
            strip.Show(list, list.PointToClient(Control.MousePosition));
        }
    }
}

namespace DevExpress.XtraScheduler.Drawing
{
    /// <summary>How one appointment is shown.</summary>
    public partial class AppointmentViewInfo
    {
        public AppointmentViewInfo(Appointment appointment) { Appointment = appointment; }

        public Appointment Appointment { get; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public string DisplayText { get; set; }
    }
}

namespace DevExpress.XtraScheduler.UI
{
    using DevExpress.XtraEditors;
    using DevExpress.XtraEditors.Controls;

    /// <summary>The value of an entry of the resources list.</summary>
    public partial class ResourceCheckedListBoxItem
    {
        public ResourceCheckedListBoxItem(Resource resource) { Resource = resource; }

        public Resource Resource { get; }

        public override string ToString() => Resource?.Caption ?? string.Empty;
    }

    /// <summary>A checked list of the scheduler's resources; checking an entry makes the resource visible.</summary>
    public partial class ResourcesCheckedListBoxControl : CheckedListBoxControl
    {
        private SchedulerControl schedulerControl;

        public ResourcesCheckedListBoxControl()
        {
            ItemCheck += (s, e) =>
            {
                // Checking an entry only sets Resource.Visible in this stub; the scheduler list is
                // not refreshed or filtered by resource, unlike DevExpress, which shows or hides
                // that resource's appointments.
                if (e.Index >= 0 && e.Index < Items.Count && Items[e.Index].Value is ResourceCheckedListBoxItem r && r.Resource != null)
                    r.Resource.Visible = e.State == System.Windows.Forms.CheckState.Checked;
            };
        }

        public SchedulerControl SchedulerControl
        {
            get => schedulerControl;
            set
            {
                schedulerControl = value;
                FillItems();
            }
        }

        /// <summary>Rebuilds the entries from the resources of the scheduler's storage.</summary>
        public void FillItems()
        {
            Items.Clear();
            var resources = schedulerControl?.Storage?.Resources.Items;
            if (resources != null)
            {
                foreach (var resource in resources)
                    Items.Add(new CheckedListBoxItem(new ResourceCheckedListBoxItem(resource), resource.Caption, resource.Visible ? System.Windows.Forms.CheckState.Checked : System.Windows.Forms.CheckState.Unchecked));
            }
            SyncItems();
        }
    }
}

namespace DevExpress.XtraScheduler.Microsoft365Calendar
{
    using Microsoft.Graph.Models;

    public enum MergeActionType { None, Add, Update, Delete }

    /// <summary>Access to the Microsoft 365 calendar that the sync component uses (implemented by the application).</summary>
    public partial interface IOutlookEngine
    {
        Task<List<Calendar>> GetCalendarsAsync(int pageLength);
        Task<List<Event>> GetAllEventsFromCalendarAsync(string calendarId, int pageLength);
        Task<List<Event>> GetOccurrencesFromTemplateAsync(string eventId, DateTime startTime, DateTime endTime, int pageLength);
        Task<List<Event>> GetCalendarViewAsync(string calendarId, DateTime startTime, DateTime endTime, int pageLength);
        bool TryUpdateEvent(ref Event @event, string calendarId);
        void InsertEvent(ref Event @event, string calendarId);
    }

    public partial class Outlook365CalendarMergeEventArgs : EventArgs
    {
        public Outlook365CalendarMergeEventArgs(Event outlookEvent, Appointment schedulerAppointment)
        {
            OutlookEvent = outlookEvent;
            SchedulerAppointment = schedulerAppointment;
        }

        public Event OutlookEvent { get; }
        public Appointment SchedulerAppointment { get; }
        public Appointment TargetSchedulerAppointment { get; set; }
        public MergeActionType ActionType { get; set; } = MergeActionType.Add;
    }

    /// <summary>Imports the events of enabled Microsoft 365 calendars into a scheduler storage.</summary>
    public partial class DXOutlook365Sync
    {
        private readonly SchedulerStorage storage;
        private readonly List<string> calendarIds = new List<string>();
        private IOutlookEngine engine;

        public DXOutlook365Sync(SchedulerStorage storage) { this.storage = storage; }

        public int SyncRangeDaysBefore { get; set; } = 30;
        public int SyncRangeDaysAfter { get; set; } = 365;

        public event EventHandler<Outlook365CalendarMergeEventArgs> MergeSingleItem;

        public Task InitAsync(IOutlookEngine outlookEngine)
        {
            // In this stub InitAsync only stores the engine and finishes at once; it makes no
            // calls to the calendar service.
            engine = outlookEngine;
            return Task.CompletedTask;
        }

        public void EnableCalendar(string calendarId)
        {
            if (!calendarIds.Contains(calendarId)) calendarIds.Add(calendarId);
        }


        /// <summary>
        /// Reads the calendar view of each enabled calendar and lets MergeSingleItem decide per event; events the handlers
        /// leave on Add without a target become new appointments.
        /// </summary>
        public async Task ImportOutlookToSchedulerAsync(bool clearStorage)
        {
            if (engine == null) return;
            if (clearStorage) storage.Appointments.Clear();
            DateTime from = DateTime.Today.AddDays(-SyncRangeDaysBefore);
            DateTime to = DateTime.Today.AddDays(SyncRangeDaysAfter);
            foreach (var calendarId in calendarIds.ToList())
            {
                var events = await engine.GetCalendarViewAsync(calendarId, from, to, 100).ConfigureAwait(false) ?? new List<Event>();
                foreach (var ev in events)
                {
                    var args = new Outlook365CalendarMergeEventArgs(ev, null);
                    MergeSingleItem?.Invoke(this, args);
                    // Only events left on Add with no target create appointments here; Update,
                    // Delete and any TargetSchedulerAppointment set by a handler are ignored by
                    // this stub, unlike DevExpress, which applies those merge actions to the
                    // storage.
                    if (args.ActionType == MergeActionType.Add && args.TargetSchedulerAppointment == null)
                    {
                        var appointment = storage.CreateAppointment(AppointmentType.Normal);
                        appointment.Subject = ev.Subject;
                        if (DateTime.TryParse(ev.Start?.DateTime, out var start)) appointment.Start = start;
                        if (DateTime.TryParse(ev.End?.DateTime, out var end)) appointment.End = end;
                        appointment.AllDay = ev.IsAllDay == true;
                        appointment.CustomFields["outlook365_event_id"] = ev.Id;
                        appointment.CustomFields["outlook365_calendar_id"] = calendarId;
                        storage.Appointments.Add(appointment);
                    }
                }
            }
        }
    }
}
