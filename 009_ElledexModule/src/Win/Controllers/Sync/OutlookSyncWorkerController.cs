/*
 * Mirrors appointments from the default Outlook calendar into Appointment365 records and writes
 * scheduler edits back to Outlook items. StartWorker checks the config flags and fires the action.
 * The action's handler runs DoSyncAsync on a pool thread and keeps the action disabled until it
 * ends. DoSyncAsync first creates or updates one record for each entry in the sync window. Then,
 * in a second object space, it deletes records from the same store and window whose foreign ID
 * Outlook did not return. The folder and its store ID are looked up lazily and cached in fields
 * shared by sync and write-back.
 */
using System.Threading.Tasks;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Xpo;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Microsoft.Graph.Models;

namespace Elledex.Module.Win.Controllers.Sync;

public class OutlookSyncWorkerController : Controller
{
    private SimpleAction StartOutlookSyncWorker;
    private OutlookFolder? _currentFolder;
    private string? _storeId;
    /// <summary>
    /// Fetched once by blocking on the async lookup. A null result is not cached, so the next
    /// access tries again.
    /// </summary>
    private OutlookFolder? CurrentFolder
    {
        get
        {
            if (_currentFolder != null) return _currentFolder;
            _currentFolder = OutlookExtensions.GetDefaultAppointmentFolderAsync().Result;
            return _currentFolder;
        }
    }
    /// <summary>
    /// Returns the cached store ID when it has content. Otherwise it reads the ID from the current
    /// folder and stores that value, which may again be null or empty.
    /// </summary>
    private string? OutlookStoreId => _storeId.IsNotEmptyOrWhiteSpace() ? _storeId! : _storeId = CurrentFolder?.StoreID;
    private const string STR_SyncRunning_Enabled = "SyncRunning";
    /// <summary>
    /// Either flag on its own turns the sync off: the O365 disable flag set, or Outlook calendar
    /// sync not enabled.
    /// </summary>
    private bool DisableCalenderSync => GlobalConfig.Instance.DisableO365CalenderSync || !GlobalConfig.Instance.EnableOutlookCalendarSync;

    public OutlookSyncWorkerController()
    {
        StartOutlookSyncWorker = new(this, GetType().Name + ".StartOutlookSyncWorker", "OutlookSync");
        StartOutlookSyncWorker.Execute += SyncAction_Execute;
    }

    public void StartWorker()
    {
        // Exceptions from the check or from DoExecute are saved, not passed to the caller.
        try
        {
            if (DisableCalenderSync) return;
            StartOutlookSyncWorker.DoExecute();
        }
        catch (Exception ex)
        {
            ex.Save();
        }
    }

    /// <summary>
    /// Führt die Outlook-Synchronisation im Hintergrund aus
    /// </summary>
    private async void SyncAction_Execute(object? sender, SimpleActionExecuteEventArgs e)
    {
        // The check is repeated here because the action can also be executed without going through
        // StartWorker.
        if (DisableCalenderSync) return;
        // This named Enabled entry blocks a second run while one is in progress. The finally block
        // removes it whether the sync succeeds or fails.
        StartOutlookSyncWorker.Enabled[STR_SyncRunning_Enabled] = false;
        try
        {
            // Outlook and database work runs off the calling thread. If the friendly-exception
            // helper throws, the await rethrows that exception, and control goes straight to the
            // finally block.
            await Task.Run(async () =>
            {
                try
                {
                    await DoSyncAsync();
                }
                catch (Exception ex)
                {
                    ex.ShowAndThrowUserFriendlyException("Fehler bei der Outlook-Synchronisation");
                }
            });
            // Shown only after a sync without failure, back on the thread that started it.
            Application?.ShowViewStrategy?.ShowMessage("Outlook Sync abgeschlossen.", InformationType.Success, 3000);
        }
        finally
        {
            StartOutlookSyncWorker.Enabled.RemoveItem(STR_SyncRunning_Enabled);
        }
    }

    private async Task DoSyncAsync()
    {
        Thread.CurrentThread.Priority = ThreadPriority.Lowest;

        // Without a default appointment folder nothing is imported and nothing is deleted.
        if (CurrentFolder == null)
        {
            return;
        }

        var appointments = await OutlookExtensions.GetAllAppointmentsAsync(CurrentFolder, SyncAppointmentMasterController.SyncStart,
                                                                       SyncAppointmentMasterController.SyncEnd);

        // These IDs tell the deletion pass below which stored records still exist in Outlook.
        var syncedIds = appointments.Select(i => i.EntryID, true).ToHashSet();

        using var objectSpace = Application!.CreateObjectSpace(typeof(BusinessObjects.Appointment365))!;
        foreach (var entry in appointments)
        {
            // Entries outside the window are skipped. For a run on 15 May, the window is 15 Feb to
            // 15 Nov. Both bounds are read from DateTime.Now on each access.
            if (entry.Start < SyncAppointmentMasterController.SyncStart || entry.Start > SyncAppointmentMasterController.SyncEnd) continue;

            var entryId = entry.EntryID;
            // Matches on entry ID plus store ID, so the same entry ID from another store is a
            // separate record. With no match, a new record is created and filled the same way.
            var obj = objectSpace.FirstOrDefault<BusinessObjects.Appointment365>(x => x.ForeignID == entryId && x.ForeignCalenderID == OutlookStoreId);
            obj ??= objectSpace.CreateObject<BusinessObjects.Appointment365>();
            obj.ForeignID = entryId;
            obj.ForeignCalenderID = OutlookStoreId;
            obj.ForeignLastChangedDateTime = entry.LastModificationTime;
            obj.Subject = entry.Subject;
            obj.StartOn = entry.Start;
            obj.EndOn = entry.End;
            obj.AllDay = entry.AllDayEvent;
            obj.Status = entry.BusyStatus;
            // Each imported record is assigned to the current user, loaded into this object space.
            obj.User = objectSpace.GetObject(SecuritySystem.CurrentUser as ApplicationUser);
        }
        // All creations and updates are saved in one commit after the loop.
        objectSpace.CommitChanges();

        // Termine aus dem letzten Synczeitraum entfernen, die nicht in der Outlook-Ansicht kommen
        using var os = Application!.CreateObjectSpace(typeof(BusinessObjects.Appointment365))!;
        // A fresh object space sees the committed state. Records of this store in the window, with
        // a non-empty foreign ID missing from the returned set, are deleted. ToList runs the query
        // before any Delete call.
        foreach (var appt in os.GetObjects<BusinessObjects.Appointment365>()
                                .Where(x => x.ForeignCalenderID == OutlookStoreId
                                            && x.StartOn >= SyncAppointmentMasterController.SyncStart
                                            && x.StartOn <= SyncAppointmentMasterController.SyncEnd
                                            && !string.IsNullOrEmpty(x.ForeignID)
                                            && !syncedIds.Contains(x.ForeignID!))
                                .ToList())
        {
            os.Delete(appt);
        }
        os.CommitChanges();
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416:Plattformkompatibilität überprüfen", Justification = "Windows-only code")]
    public void UpdateOutlookEventFromScheduler(DevExpress.XtraScheduler.Appointment appt, string? eventId)
    {
        NetOffice.OutlookApi.Application? outlook = null;
        NetOffice.OutlookApi.AppointmentItem? item = null;
        // There is no catch, so Outlook errors reach the caller after cleanup.
        try
        {
            // Both an event ID and a store ID are required. If either is empty, no Outlook
            // instance is created.
            if (eventId.IsEmptyOrWhiteSpace() || OutlookStoreId.IsEmptyOrWhiteSpace()) return;

            outlook = new NetOffice.OutlookApi.Application();
            item = outlook.Session.GetItemFromID(eventId!, OutlookStoreId!) as NetOffice.OutlookApi.AppointmentItem;
            // An item that is not an AppointmentItem casts to null, and the method returns without
            // changes.
            if (item == null) return;

            item.Subject = appt.Subject;
            item.Start = appt.Start;
            item.End = appt.End;
            item.AllDayEvent = appt.AllDay;
            if (appt.StatusKey != null)
                item.BusyStatus = (NetOffice.OutlookApi.Enums.OlBusyStatus)appt.StatusKey;
            item.Save();
        }
        finally
        {
            // The COM wrappers are disposed item first, then the application, even when an update
            // step throws.
            item?.Dispose();
            outlook?.Dispose();
        }
    }
}
