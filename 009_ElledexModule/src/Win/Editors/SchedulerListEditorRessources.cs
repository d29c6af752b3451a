/*
 * Adds a resource checkbox list to the left of the default scheduler list editor for tasks, with a
 * right-click menu for bulk checking, department tooltips and a scheduler context menu reduced to
 * view switching. When the resource data source arrives, its users are filtered by a department
 * named in the view caption or by a role, with broader fallbacks, and a lookup from resource id to
 * user is built. On the next idle the list checks only the current user the first time, and
 * restores the saved selection on later data source creations. Each toggle is saved once the
 * control has applied it. When a derived editor supplies event types, events load through a
 * non-secured object space with unreadable ones wrapped as blocked. Commits are vetted so that
 * only tasks and Outlook appointments are saved, and an Outlook appointment only if its resource
 * is unchanged and its write-back succeeds.
 */
using System.Collections;
using System.ComponentModel;

using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Scheduler;
using DevExpress.ExpressApp.Scheduler.Win;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Win.Controls;
using DevExpress.Persistent.Base.General;
using DevExpress.Utils;
using DevExpress.Utils.Menu;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraScheduler;
using DevExpress.XtraScheduler.UI;
using System.Windows.Forms;

using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Win.Controllers.Sync;

using Microsoft.Extensions.DependencyInjection;

namespace Elledex.Module.Win.Editors;

/// <summary>
/// The second argument registers this editor as the default list editor for the Task type.
/// </summary>
[ListEditor(typeof(Elledex.Module.BusinessObjects.Task), true)]
public class SchedulerListEditorRessources : SchedulerListEditor
{
    /// <summary>
    /// Ids of the checked resources, rebuilt from scratch by SaveResourceSelection and read back by
    /// RestoreResourceSelection.
    /// </summary>
    private readonly HashSet<object> selectedResourceIds = [];
    private SplitterControl splitter;
    private ResourcesCheckedListBoxControl resourcesCheckedListBox;
    private PopupMenu popupMenu;
    private ToolTipController toolTipController;
    private XPCollection ds;
    /// <summary>
    /// Keyed by each user's boxed Oid, which is matched against Resource.Id. It stays null until a
    /// data source arrives, and then tooltips and department menu entries find no user.
    /// </summary>
    private Dictionary<object, ApplicationUser> userByResourceId;
    /// <summary>
    /// Department of the user under the last right-click, or null for empty space. SelectDepartment
    /// reads it later, when a menu item is clicked.
    /// </summary>
    private string lastRightClickedDepartment;
    /// <summary>
    /// The first apply checks only the current user. Every later apply restores the saved set
    /// instead.
    /// </summary>
    private bool initialSelectionApplied;

    /// <summary>
    /// The only entries kept in the scheduler's context menu.
    /// </summary>
    private static readonly SchedulerMenuItemId[] ViewSwitchMenuIds = [SchedulerMenuItemId.SwitchViewMenu, SchedulerMenuItemId.SwitchToDayView, SchedulerMenuItemId.SwitchToWorkWeekView, SchedulerMenuItemId.SwitchToWeekView, SchedulerMenuItemId.SwitchToMonthView, SchedulerMenuItemId.SwitchToTimelineView];

    public SchedulerListEditorRessources(IModelListView? model)
        : base(model)
    {
    }

    /// <summary>
    /// Matches both single items and submenus, so the view-switch submenu survives the filtering
    /// together with its entries.
    /// </summary>
    private static bool IsViewSwitchMenuItem(DXMenuItem item)
    {
        return item is SchedulerMenuItem schedulerItem && ViewSwitchMenuIds.Contains(schedulerItem.Id) ||
               item is SchedulerPopupMenu schedulerSubMenu && ViewSwitchMenuIds.Contains(schedulerSubMenu.Id);
    }

    protected override object CreateControlsCore()
    {
        // If the base editor does not produce a WinForms control, there is nothing to dock the
        // resource list into.
        if (base.CreateControlsCore() is not Control control)
            return null;

        resourcesCheckedListBox = new ResourcesCheckedListBoxControl();
        resourcesCheckedListBox.Dock = DockStyle.Left;
        resourcesCheckedListBox.Width = 150;
        resourcesCheckedListBox.CheckOnClick = true;
        // Binding to the scheduler makes the list show the scheduler's resources, and the check
        // states control which resources the scheduler displays.
        resourcesCheckedListBox.SchedulerControl = SchedulerControl;

        toolTipController = new ToolTipController();
        resourcesCheckedListBox.ToolTipController = toolTipController;
        toolTipController.GetActiveObjectInfo += ToolTipController_GetActiveObjectInfo;

        // Reacts to right-click events on Resources
        resourcesCheckedListBox.MouseDown += ResourcesCheckedListBox_MouseDown;

        // Persist selection whenever the user toggles a checkbox
        resourcesCheckedListBox.ItemCheck += ResourcesCheckedListBox_ItemCheck;

        // Filter out unwanted default menu items
        SchedulerControl.PopupMenuShowing += (_, e) =>
        {
            // Some popup events carry no menu, so there is nothing to filter.
            if (e.Menu is null)
                return;

            // Remove all menu items that are not for view switching ... 
            foreach (var item in e.Menu.Items.Cast<DXMenuItem>().Where(item => !IsViewSwitchMenuItem(item)).ToList())
                e.Menu.Items.Remove(item);
        };

        splitter = new SplitterControl();
        splitter.Dock = DockStyle.Left;

        // WinForms docks the last-added control first. Adding the splitter before the list box
        // therefore puts the list box at the outer left edge, with the splitter between it and the
        // scheduler.
        control.Controls.Add(splitter);
        control.Controls.Add(resourcesCheckedListBox);

        return control;
    }

    /// <summary>
    /// Yields null for a null item or one whose value is not a resource item, and callers skip
    /// those entries.
    /// </summary>
    private static Resource? GetResource(CheckedListBoxItem? item)
    {
        return (item?.Value as ResourceCheckedListBoxItem)?.Resource;
    }

    /// <summary>
    /// Checks the entry whose resource id equals the current user's id and unchecks every other
    /// entry. If no id matches, nothing stays checked.
    /// </summary>
    private void SelectOnlyCurrentUser()
    {
        var currentId = SecuritySystem.CurrentUserId;
        for (int i = 0; i < resourcesCheckedListBox.Items.Count; i++)
        {
            Resource? resource = GetResource(resourcesCheckedListBox.Items[i]);
            if (resource is null)
                continue;

            resourcesCheckedListBox.SetItemChecked(i, object.Equals(resource.Id, currentId));
        }
    }

    protected override void OnResourceDataSourceCreated(ResourceDataSourceCreatedEventArgs e)
    {
        // With a data source of another type, no filter or sort is applied and the user lookup
        // stays null.
        ds = e.DataSource as XPCollection;
        if (ds != null)
        {
            string caption = base.Model.Caption ?? string.Empty;
            // Collects the trimmed, distinct department names of all users, active or not.
            List<string> departments = ds.Session.Query<ApplicationUser>()
                .Where(x => x.Department != null)
                .Select(x => x.Department.Trim())
                .Distinct()
                .ToList();

            // A list view whose caption names a department shows only that department's users
            string matchedDepartment = departments.FirstOrDefault(dep => caption.Contains(dep, StringComparison.InvariantCultureIgnoreCase));
            // Example: a caption of "Sales calendar" contains the department "Sales" and matches
            // it, case-insensitively. If several departments match, the first one the query
            // returns wins.
            if (!string.IsNullOrEmpty(matchedDepartment))
                ds.Criteria = CriteriaOperator.FromLambda<ApplicationUser>(x => x.IsActive && x.Department == matchedDepartment);
            else
                ds.Criteria = CriteriaOperator.FromLambda<ApplicationUser>(x => x.IsActive && x.Roles.Any(r => r.Name == "ModuleResources"));

            // Reading Count loads the collection with the current criteria. Each empty result
            // widens the filter: first to active non-admin users who have a last name, then to all
            // active users.
            if (ds.Count == 0)
                ds.Criteria = CriteriaOperator.FromLambda<ApplicationUser>(x => x.IsActive && !x.UserName.Contains("admin") && !string.IsNullOrEmpty(x.LastName));

            if (ds.Count == 0)
                ds.Criteria = CriteriaOperator.FromLambda<ApplicationUser>(x => x.IsActive);

            // Sorting by department before last name groups each department's users together in
            // the list.
            ds.Sorting.Clear();
            ds.Sorting.Add(new SortProperty("Department", SortingDirection.Ascending));
            ds.Sorting.Add(new SortProperty("LastName", SortingDirection.Ascending));

            // Built only after the criteria are final, so the lookup holds exactly the users the
            // list can show.
            RebuildUserLookup();
        }

        base.OnResourceDataSourceCreated(e);
        // The list is populated only after pending messages are processed, so the selection is
        // applied on the next idle. The handler then unsubscribes itself.
        Application.Idle += OnApplicationIdleApplySelection;
    }

    private void RebuildUserLookup()
    {
        // Oids are unique, so ToDictionary finds no duplicate keys. The key is boxed to match the
        // object-typed Resource.Id.
        userByResourceId = ds?.Cast<ApplicationUser>().ToDictionary(u => (object)u.Oid) ?? new Dictionary<object, ApplicationUser>();
    }

    private void OnApplicationIdleApplySelection(object? sender, EventArgs e)
    {
        Application.Idle -= OnApplicationIdleApplySelection;
        ApplySelection();
    }

    private ApplicationUser? GetUserFromResource(Resource? resource)
    {
        if (resource is null || userByResourceId is null)
            return null;
        return userByResourceId.GetValueOrDefault(resource.Id);
    }

    private void ResourcesCheckedListBox_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right)
            return;

        // Reset on every right-click, so a click outside any entry builds a menu without
        // department entries.
        lastRightClickedDepartment = null;

        int index = resourcesCheckedListBox.IndexFromPoint(e.Location);
        if (index >= 0)
        {
            Resource? resource = GetResource(resourcesCheckedListBox.Items[index]);
            ApplicationUser? user = GetUserFromResource(resource);
            lastRightClickedDepartment = user?.Department;
        }

        InitPopupMenu(lastRightClickedDepartment);

        // The menu is null when the form has no bar manager, and then nothing is shown.
        popupMenu?.ShowPopup(resourcesCheckedListBox.PointToScreen(e.Location));
    }


    private void ResourcesCheckedListBox_ItemCheck(object sender, DevExpress.XtraEditors.Controls.ItemCheckEventArgs e)
    {

        // ItemCheck is raised before the new state is stored, so the save is queued to run after
        // the control has applied it. Without a window handle, BeginInvoke cannot be used and no
        // save is queued.
        if (resourcesCheckedListBox.IsHandleCreated)
        // A correct currentResource can only be determined after the item has actually been checked
        // Therefore we wait until the control has processed the ItemCheck Event and the state is stable.
            resourcesCheckedListBox.BeginInvoke(new Action(SaveResourceSelection));
    }

    /// <summary>
    /// Rebuilt on every right-click and the previous menu is disposed, so the department entries
    /// always match the entry that was clicked.
    /// </summary>
    private void InitPopupMenu(string? department)
    {
        popupMenu?.Dispose();
        popupMenu = null;

        var form = SchedulerControl.FindForm();
        // PopupMenu needs the form's bar manager, so without one no menu is created.
        if (form is not IBarManagerHolder managerHolder)
            return;

        popupMenu = new PopupMenu(managerHolder.BarManager);

        // Select-all and deselect-all entries.
        var selectAll = new BarButtonItem { Caption = "Alle ausw\u00e4hlen" }; // "Alle auswählen"
        var deselectAll = new BarButtonItem { Caption = "Alle abw\u00e4hlen" };  // "Alle abwählen"


        selectAll.ItemClick += (s, e) => resourcesCheckedListBox.CheckAll();
        deselectAll.ItemClick += (s, e) => resourcesCheckedListBox.UnCheckAll();

        popupMenu.AddItem(selectAll);
        popupMenu.AddItem(deselectAll);

        // Department entries are added only when the clicked entry belongs to a known user with a
        // department.
        if (!string.IsNullOrEmpty(department))
        {
            var selectDepartment = new BarButtonItem { Caption = "Alle aus '" + department + "' ausw\u00e4hlen" };
            var deselectDepartment = new BarButtonItem { Caption = "Alle aus '" + department + "' abw\u00e4hlen" };

            selectDepartment.ItemClick += (s, e) => SelectDepartment(true);
            deselectDepartment.ItemClick += (s, e) => SelectDepartment(false);

            popupMenu.AddItem(selectDepartment);
            popupMenu.AddItem(deselectDepartment);
        }

    }

    /// <summary>
    /// Uses the stored department rather than a parameter. The comparison is exact, so users whose
    /// department text differs only in case or spacing are not toggled.
    /// </summary>
    private void SelectDepartment(bool check)
    {
        if (string.IsNullOrEmpty(lastRightClickedDepartment)) return;

        for (int i = 0; i < resourcesCheckedListBox.Items.Count; i++)
        {
            Resource? resource = GetResource(resourcesCheckedListBox.Items[i]);
            ApplicationUser? user = GetUserFromResource(resource);

            if (user?.Department == lastRightClickedDepartment)
            {
                resourcesCheckedListBox.SetItemChecked(i, check);
            }
        }
    }

    private void ToolTipController_GetActiveObjectInfo(object sender, ToolTipControllerGetActiveObjectInfoEventArgs e)
    {
        // Uses the current cursor position, mapped to list coordinates, to find the entry under
        // the mouse.
        var point = resourcesCheckedListBox.PointToClient(System.Windows.Forms.Control.MousePosition);
        var index = resourcesCheckedListBox.IndexFromPoint(point);
        // Empty space or an entry without a known user leaves Info unset, so no tooltip appears.
        if (index < 0)
            return;

        var item = resourcesCheckedListBox.Items[index];
        Resource? resource = GetResource(item);

        ApplicationUser? user = GetUserFromResource(resource);

        if (user is null)
            return;

        e.Info = new ToolTipControlInfo(item, user.Department);
    }

    /// <summary>
    /// Reject reloads the object, resets its scheduler appointment, drops it from the modified list
    /// and then throws. The exception cancels the commit, so the first rejected object stops the
    /// whole save.
    /// </summary>
    private void Base_OnObjectSpaceCommitting(object? sender, CancelEventArgs e)
    {
        var storage = SchedulerControl?.DataStorage as SchedulerStorage;

        void Reject(object o)
        {
            base.ObjectSpace.ReloadObject(o);
            if (storage != null)
                ResetAppointment(storage, o);
            base.ObjectSpace.RemoveFromModifiedObjects(o);
            throw new UserFriendlyException("Änderungen sind nur an Vorgängen und 'Outlook'-Terminen erlaubt. Eine Delegation von 'Outlook'-Terminen ist derzeit nicht möglich.");
        }

        foreach (object modified in base.ObjectSpace.ModifiedObjects)
        {
            // Tasks are always allowed through without checks.
            if (modified is Elledex.Module.BusinessObjects.Task)
                continue;

            if (modified is Appointment365 outlookAppointment)
            {
                // Moving an appointment to another resource is not allowed
                var change = PersistentBase.GetModificationsStore(outlookAppointment);
                // Without a modification store, the resource check is skipped. A null old value
                // does not count as a move.
                if (change != null)
                {
                    XPMemberInfo memberInfo = outlookAppointment.ClassInfo.FindMember(nameof(Appointment365.ResourceId))!;
                    object? original = change.GetPropertyOldValue(memberInfo);
                    if (original != null && !object.Equals(original, outlookAppointment.ResourceId))
                        Reject(modified);
                }

                // The remote write-back runs before the save, and a failure rejects the
                // appointment.
                if (!TryWriteBackToOutlookOr365(modified))
                    Reject(modified);
                continue;
            }

            Reject(modified);
        }
    }

    /// <summary>
    /// Returns false only when the write-back throws. Missing scheduler, no matching appointment,
    /// another type or an empty ForeignID all allow the commit.
    /// </summary>
    private bool TryWriteBackToOutlookOr365(object businessObj)
    {
        if (SchedulerControl == null)
            return true;

        var storage = (SchedulerStorage)SchedulerControl.DataStorage;
        DevExpress.XtraScheduler.Appointment? schedulerAppt = FindSchedulerAppointment(storage, businessObj);

        if (schedulerAppt == null)
            return true;

        if (businessObj is not Appointment365 outlookAppointment)
            return true;

        if (outlookAppointment.ForeignID.IsEmptyOrWhiteSpace())
            return true;  // Newly created appointment, no remote counterpart yet

        try
        {
            SyncAppointmentMasterController.WriteBackFromEditor(schedulerAppt, outlookAppointment.ForeignID, outlookAppointment.ForeignCalenderID);
            return true;
        }
        catch
        {
            // Outlook / Graph rejected the edit (permissions, delegate forbidden, etc.).
            return false;
        }
    }

    protected override void OnControlsCreated()
    {
        base.OnControlsCreated();
        if (Control is Control control)
            control.Disposed += OnControlDisposed;

        // The commit check is subscribed only when event types are supplied, and the dispose
        // handler uses the same condition to unsubscribe.
        if (EventTypes is { Length: > 0 })
            base.ObjectSpace.Committing += Base_OnObjectSpaceCommitting;
    }

    private void OnControlDisposed(object? sender, EventArgs e)
    {
        // Application.Idle is static, so the handler is removed in case the control is disposed
        // before the first idle fires.
        Application.Idle -= OnApplicationIdleApplySelection;

        if (toolTipController != null)
        {
            toolTipController.GetActiveObjectInfo -= ToolTipController_GetActiveObjectInfo;
            toolTipController.Dispose();
            toolTipController = null;
        }

        popupMenu?.Dispose();
        popupMenu = null;

        if (EventTypes is { Length: > 0 })
            base.ObjectSpace.Committing -= Base_OnObjectSpaceCommitting;
    }


    /// <summary>
    /// Linear scan over all appointments, comparing each one's source object by reference.
    /// </summary>
    private DevExpress.XtraScheduler.Appointment? FindSchedulerAppointment(SchedulerStorage storage, object businessObj)
    {
        foreach (DevExpress.XtraScheduler.Appointment appointment in storage.Appointments.Items)
            if (appointment.GetSourceObject(storage) == businessObj)
                return appointment;

        return null;
    }

    /// <summary>
    /// Restores the business object's values first, then copies subject, start and end onto the
    /// matching scheduler appointment for Appointment objects. Any other case triggers a full data
    /// refresh.
    /// </summary>
    private void ResetAppointment(SchedulerStorage storage, object businessObj)
    {
        RestoreOriginalValues(businessObj);

        DevExpress.XtraScheduler.Appointment schedulerApt = FindSchedulerAppointment(storage, businessObj);
        // Batching the changes means the scheduler updates once. The finally block ends the batch
        // even if an exception occurs.
        storage.BeginUpdate();
        try
        {
            if (schedulerApt != null && businessObj is Elledex.Module.BusinessObjects.Appointment ao)
            {
                schedulerApt.Subject = ao.Subject;
                schedulerApt.Start = ao.StartOn;
                schedulerApt.End = ao.EndOn;
            }
            else
            {
                ReloadSchedulerData();
            }
        }
        finally
        {
            storage.EndUpdate();
        }
    }

    private void ReloadSchedulerData()
    {
        if (SchedulerControl == null)
            return;
        SchedulerControl.BeginUpdate();
        try
        {
            SchedulerControl.DataStorage.RefreshData();
        }
        finally
        {
            SchedulerControl.EndUpdate();
        }
    }

    /// <summary>
    /// Writes each persistent member's old value back. Members whose old value is null keep their
    /// current value.
    /// </summary>
    private void RestoreOriginalValues(object obj)
    {
        if (obj is not PersistentBase pb)
            return;

        IXPModificationsStore? change = PersistentBase.GetModificationsStore(pb);
        if (change == null)
            return;

        foreach (XPMemberInfo member in pb.ClassInfo.Members.Where(m => m.IsPersistent))
        {
            object? originalValue = change.GetPropertyOldValue(member);
            if (originalValue != null)
                member.SetValue(pb, originalValue);
        }
    }

    /// <summary>
    /// Null by default, which keeps the standard data loading and skips commit vetting. A derived
    /// editor overrides this to enable both.
    /// </summary>
    protected virtual Type[]? EventTypes => null;

    /// <summary>
    /// The view's criteria select events in a non-secured object space. Unreadable events are
    /// wrapped as blocked placeholders, and readable ones are fetched again by key from the
    /// editor's own object space, so edits go through the secured space.
    /// </summary>
    protected override void AssignDataSourceToControl(object? dataSource)
    {
        if (EventTypes is not { Length: > 0 })
        {
            base.AssignDataSourceToControl(dataSource);
            return;
        }

        List<IEvent> events = [];
        CriteriaOperator criteria = CriteriaOperator.Parse(base.Model.Criteria);
        var nonSecureOSFactory = base.ObjectSpace.ServiceProvider.GetRequiredService<INonSecuredObjectSpaceFactory>();

        using IObjectSpace nonSecureOS = nonSecureOSFactory.CreateNonSecuredObjectSpace(EventTypes[0]);
        foreach (Type type in EventTypes)
        {
            IList objects = nonSecureOS.GetObjects(type, criteria);
            List<IEvent> readableEvents = [];

            // Events the user may not read are shown as blocked placeholders
            foreach (IEvent ev in objects.Cast<IEvent>())
            {
                if (!SecuritySystem.IsGranted(new PermissionRequest(base.ObjectSpace, type, "Read", ev, null)))
                    events.Add(new BlockedEventWrapper(ev));
                else
                    readableEvents.Add(ev);
            }

            if (readableEvents.Count > 0)
            {
                // Key values of the readable events, used for the In criterion that fetches them
                // from the secured space.
                IEnumerable<object> keys = readableEvents.Select(ev => nonSecureOS.GetKeyValue(ev), true);
                foreach (IEvent ev in base.ObjectSpace.GetObjects(type, new InOperator(nonSecureOS.GetKeyPropertyName(type), keys)).Cast<IEvent>())
                    events.Add(ev);
            }
        }

        base.AssignDataSourceToControl(events);
    }

    /// <summary>
    /// Records the checked resource ids. Entries without a resource are ignored.
    /// </summary>
    private void SaveResourceSelection()
    {
        if (resourcesCheckedListBox is null)
            return;

        selectedResourceIds.Clear();
        for (int i = 0; i < resourcesCheckedListBox.Items.Count; i++)
        {
            Resource? resource = GetResource(resourcesCheckedListBox.Items[i]);

            if (resource is not null && resourcesCheckedListBox.GetItemChecked(i))
                selectedResourceIds.Add(resource.Id);

        }
    }

    /// <summary>
    /// Checks exactly the entries whose ids are saved. Resources that were not in the saved set end
    /// up unchecked.
    /// </summary>
    private void RestoreResourceSelection()
    {
        if (resourcesCheckedListBox is null)
            return;

        for (int i = 0; i < resourcesCheckedListBox.Items.Count; i++)
        {
            Resource? resource = GetResource(resourcesCheckedListBox.Items[i]);
            if (resource is not null)
                resourcesCheckedListBox.SetItemChecked(i, selectedResourceIds.Contains(resource.Id));
        }


    }
    /// <summary>
    /// Changes the active view only when the scheduler control exists.
    /// </summary>
    public void SwitchView(SchedulerViewType viewType)
    {
        if (SchedulerControl != null)
            SchedulerControl.ActiveViewType = viewType;
    }

    private void ApplySelection()
    {
        // With an empty list the initial flag stays unset, so the current-user selection is still
        // pending for the next apply.
        if (resourcesCheckedListBox is null || resourcesCheckedListBox.Items.Count == 0)
        {
            return;
        }

        if (!initialSelectionApplied)
        {
            initialSelectionApplied = true;
            SelectOnlyCurrentUser();
        }
        else
        {
            RestoreResourceSelection();
        }

        // Saving synchronously keeps the set equal to the list right away, without waiting for the
        // queued saves from ItemCheck.
        SaveResourceSelection();
    }
}
