/*
 * Pulls the signed-in user's Microsoft 365 personal calendar into a scheduler storage and mirrors
 * each event into persisted Appointment365 records, then removes local entries whose events were
 * not seen in the run. A run starts through the action, either from StartWorker or from the UI,
 * and DoSyncAsync does the work on a background task. During the run, each merged event id goes
 * into _syncedForeignIds, which is rebuilt at the start of every run. The two cleanup steps read
 * that set, so they must run after all merging is done. UpdateGraphEventFromScheduler writes a
 * scheduler appointment back to Graph, and it only works after a sync has set the engine and the
 * calendar id.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Xpo;
using DevExpress.XtraScheduler;
using DevExpress.XtraScheduler.Microsoft365Calendar;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Mivovia;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Appointment = DevExpress.XtraScheduler.Appointment;
using Appointment365 = Elledex.Module.BusinessObjects.Appointment365;
using SchedulerStorage = DevExpress.XtraScheduler.SchedulerStorage;
using BinaryOperator = DevExpress.Data.Filtering.BinaryOperator;

namespace Elledex.Module.Win.Controllers.Sync
{
    public class Appointment365SyncWorkerController : Controller
    {
        /// <summary>
        /// Action that triggers a sync; its Enabled list is also used as a lock while a run is in
        /// progress.
        /// </summary>
        SimpleAction Start365ToAppointmentSyncWorker;
        /// <summary>
        /// Created lazily on the first sync and reused by later runs and by
        /// UpdateGraphEventFromScheduler.
        /// </summary>
        private Appointment365SyncEngine o365Engine;
        /// <summary>
        /// Event ids merged in the current run; both cleanup steps treat ids missing from this set
        /// as deleted online.
        /// </summary>
        private HashSet<string> _syncedForeignIds = new HashSet<string>();
        /// <summary>
        /// Created once per controller, bound to the storage obtained on the first run.
        /// </summary>
        private DXOutlook365Sync sync;
        /// <summary>
        /// Set by each sync; UpdateGraphEventFromScheduler does nothing while it is null or empty.
        /// </summary>
        private string _currentCalendarId;

        /// <summary>
        /// Key added to the action's Enabled list while a sync runs, so that a second execution is
        /// refused.
        /// </summary>
        const string STR_SyncRunning_Enabled = "SyncRunning";
        const string STR_Controller_Active = "Controller active";
        public Appointment365SyncWorkerController()
        {
            // The id is built from the controller type name, and the action is placed in the
            // "365Sync" category.
            Start365ToAppointmentSyncWorker = new SimpleAction(this, this.GetType().Name + ".Start365ToAppointmentSyncWorker", "365Sync");
            Start365ToAppointmentSyncWorker.Execute += SyncAction_Execute;
        }
        public void StartWorker()
        {
            try
            {
                // The sync is skipped unless Entra ID authentication is on, all three Entra ID
                // settings are filled in, and the calendar sync is not disabled.
                if (!GlobalConfig.Instance.UseEntraIDAuthentication ||
                    String.IsNullOrWhiteSpace(GlobalConfig.Instance.EntraIDClientId) ||
                    String.IsNullOrWhiteSpace(GlobalConfig.Instance.EntraIDInstance) ||
                    String.IsNullOrWhiteSpace(GlobalConfig.Instance.EntraIDTenantId) ||
                    GlobalConfig.Instance.DisableO365CalenderSync)
                    return;
                // Enabled and Active are true only when every entry in their lists is true, so a
                // running sync (SyncRunning = false) blocks this call.
                if (Start365ToAppointmentSyncWorker.Enabled && Start365ToAppointmentSyncWorker.Active)
                    Start365ToAppointmentSyncWorker.DoExecute();
            }
            catch (Exception e)
            {
                e.Save();
            }
        }
        private async void SyncAction_Execute(object sender, SimpleActionExecuteEventArgs e)
        {

            // Checked again because the action can also be executed directly, not only through
            // StartWorker.
            if (!Start365ToAppointmentSyncWorker.Enabled || !Start365ToAppointmentSyncWorker.Active)
                return;
            // Cleared in the finally block, so the action becomes usable again even after a
            // failure.
            Start365ToAppointmentSyncWorker.Enabled[STR_SyncRunning_Enabled] = false;
            try
            {
                // Sync im Hintergrund ausführen
                await Task.Run(async () =>
                {
                    try
                    {
                        // Exceptions from the sync go through ShowAndThrowUserFriendlyException,
                        // and whatever then reaches the outer catch is saved instead of escaping
                        // the async void handler.
                        await DoSyncAsync();
                    }
                    catch (Exception ex)
                    {
                        ex.ShowAndThrowUserFriendlyException("Fehler bei der Synchronisation");
                    }
                });
            }
            catch (Exception ex)
            {
                ex.Save();
            }
            finally
            {
                Start365ToAppointmentSyncWorker.Enabled.RemoveItem(STR_SyncRunning_Enabled);
            }
        }

        private async Task DoSyncAsync()
        {
            // Affects only the thread that starts the sync; code after an await may continue on
            // another thread.
            Thread.CurrentThread.Priority = ThreadPriority.Lowest;
            SchedulerStorage storage = Appointment365SyncSchedularProvider.GetInstance(Application).Storage;

            if (o365Engine == null)
                o365Engine = new Appointment365SyncEngine();
            if (this.sync == null)
                this.sync = new DXOutlook365Sync(storage);
            // Must complete before the calendar is enabled and the import starts.
            await this.sync.InitAsync((IOutlookEngine)this.o365Engine);
            Microsoft.Graph.Models.Calendar cal = await o365Engine.GetPersonalCalendar();
            _currentCalendarId = cal.Id;
            this.sync.EnableCalendar(_currentCalendarId);
            // Reset before the import so that ids from an earlier run cannot protect local entries
            // from cleanup.
            _syncedForeignIds = new HashSet<string>();
            // Subscribed for this run only and removed in finally, so repeated runs never attach
            // the handler twice.
            this.sync.MergeSingleItem += Sync_MergeSingleItem;
            try
            {
                await this.sync.ImportOutlookToSchedulerAsync(false);
            }
            finally
            {
                this.sync.MergeSingleItem -= Sync_MergeSingleItem;
            }


            // A second pass over the events the engine kept from its last calendar view. It merges
            // those the handler did not already record, and skips series masters, cancelled events
            // and events without an iCal uid.
            var events = o365Engine.LastCalendarViewResult;

            if (events != null)
            {
                foreach (var ev in events
                    .Where(ev => ev?.ICalUId != null &&
                                 ev.Type != Microsoft.Graph.Models.EventType.SeriesMaster &&
                                 ev.IsCancelled != true &&
                                 !_syncedForeignIds.Contains(ev.Id)))
                {
                    try
                    {
                        this.MergeOutlookEvent(ev);
                    }
                    catch (Exception ex)
                    {
                        // A failing event is saved and skipped so that the rest of the events are
                        // still merged.
                        ex.Save();
                    }
                }
            }

            // Both cleanups depend on the complete set of ids, so they run only after every merge.
            CleanupSchedulerStorageForCurrentUser(storage);

            await DeleteOrphanedAppointmentsAsync(_currentCalendarId, storage);
        }

        public void UpdateGraphEventFromScheduler(Appointment appt, string foreignID, string foreignCalenderID = null)
        {
            if (o365Engine == null || string.IsNullOrEmpty(_currentCalendarId))
                return;

            // Bestimme, in welchen Kalender geschrieben werden soll
            var calendarIdToUse = !foreignCalenderID.IsEmptyOrWhiteSpace()? foreignCalenderID : _currentCalendarId;

            // Hole passendes Graph-Event
            var graphEvent = o365Engine.GetEvent(calendarIdToUse, foreignID);
            // An event that cannot be found is left alone and nothing is written back.
            if (graphEvent == null)
                return;

            // Felder aktualisieren
            graphEvent.Subject = appt.Subject;
            // Timed appointments are sent as ISO 8601 "o" strings in UTC with TimeZone "UTC". For example,
            // 09:00 local in UTC+1 becomes 08:00Z. All-day dates are sent unshifted at midnight.
            graphEvent.Start = new DateTimeTimeZone
            {
                DateTime = appt.AllDay ? appt.Start.Date.ToString("yyyy-MM-ddTHH:mm:ss") : appt.Start.ToUniversalTime().ToString("o"),
                TimeZone = "UTC"
            };
            // The end time follows the same format rules as the start time.
            graphEvent.End = new DateTimeTimeZone
            {
                DateTime = appt.AllDay ? appt.End.Date.ToString("yyyy-MM-ddTHH:mm:ss") : appt.End.ToUniversalTime().ToString("o"),
                TimeZone = "UTC"
            };
            // Reverses MapStatusKey: 0, 1, 3 and 4 map back to their statuses, while 2 and any
            // other key become Busy. For example, key 3 becomes Oof, which maps back to 3.
            graphEvent.IsAllDay = appt.AllDay;
            graphEvent.ShowAs = appt.StatusKey switch
            {
                0 => FreeBusyStatus.Free,
                1 => FreeBusyStatus.Tentative,
                3 => FreeBusyStatus.Oof,
                4 => FreeBusyStatus.WorkingElsewhere,
                _ => FreeBusyStatus.Busy
            };

            // Speichern abhängig vom Kalender
            if (calendarIdToUse == foreignID) // eigener Kalender
                o365Engine.UpdateEventInPersonalCalendar(ref graphEvent);
            else // fremder Kalender
                o365Engine.UpdateEvent(ref graphEvent, calendarIdToUse);

            // Optional CustomFields aktualisieren
            appt.CustomFields["mappingOutlookLastChangedUTC"] = graphEvent.LastModifiedDateTime;
        }

        /// <summary>
        /// Handler für einzelne Outlook‑Elemente: erstellt/aktualisiert Scheduler‑Appointments anhand von ForeignUniquePublicID.
        /// </summary>
        private void Sync_MergeSingleItem(object s, Outlook365CalendarMergeEventArgs e)
        {
            try
            {
                // Called by the sync component for each imported item; the target appointment it
                // receives decides what the component adds.
                var outlookEvent = e.OutlookEvent;
                if (outlookEvent == null || outlookEvent.ICalUId == null)
                {
                    e.ActionType = MergeActionType.None;
                    return;
                }
                // Uses the same merge as the second pass, which also records the event id as
                // synced.
                var targetAppointment = MergeOutlookEvent(outlookEvent);
                if (targetAppointment == null)
                {
                    e.ActionType = MergeActionType.None;
                    return;
                }

                e.TargetSchedulerAppointment = targetAppointment;
                // Reported as Add whether the merge created the appointment or updated an existing
                // one.
                e.ActionType = MergeActionType.Add;
            }
            catch (Exception ex)
            {
                // After an exception, ActionType keeps whatever value the event args already had.
                ex.Save();
            }
        }
        private Appointment MergeOutlookEvent(Microsoft.Graph.Models.Event outlookEvent)
        {
            // Ids with this prefix are ignored and not recorded as synced; the handler then
            // reports None.
            if (outlookEvent.Id?.StartsWith("000000") == true)
                return null;

            #region Gelöchte Einträge
            // A cancelled event removes the first storage entry whose mappingEventId matches, and
            // is not recorded as synced.
            if (outlookEvent.IsCancelled == true)
            {
                var storageD = Appointment365SyncSchedularProvider.GetInstance(this.Application).Storage;
                var schedulerApptD = storageD.Appointments.Items
                    .OfType<Appointment>()
                    .FirstOrDefault(a => (string)a.CustomFields["mappingEventId"] == outlookEvent.Id);

                if (schedulerApptD != null)
                {
                    storageD.Appointments.Remove(schedulerApptD);
                }
                return null;
            }
            #endregion
            #region Korrekte data zum syncen

            // The id is recorded before anything else, so series masters and unchanged events also
            // count as seen during cleanup.
            _syncedForeignIds.Add(outlookEvent.Id);
            string calId = outlookEvent.Calendar?.Id ?? _currentCalendarId;

            var storage = Appointment365SyncSchedularProvider.GetInstance(this.Application).Storage;

            // An existing entry is reused only when all three mapping fields match the event;
            // otherwise a new Normal appointment is created and added.
            var schedulerAppt = storage.Appointments.Items
                .OfType<Appointment>()
                .FirstOrDefault(a =>
                    (string)a.CustomFields["mappingEventId"] == outlookEvent.Id &&
                    (string)a.CustomFields["mappingCalendarId"] == calId &&
                    (string)a.CustomFields["mappingEventUniqueId"] == outlookEvent.ICalUId);


            if (schedulerAppt == null)
            {
                schedulerAppt = storage.CreateAppointment(AppointmentType.Normal);
                storage.Appointments.Add(schedulerAppt);
            }

            bool isPrivateEvent = true == (outlookEvent.Sensitivity == Microsoft.Graph.Models.Sensitivity.Private);
            schedulerAppt.CustomFields["outlook365_calendar_id"] = calId;
            schedulerAppt.CustomFields["outlook365_event_id"] = outlookEvent.Id;
            schedulerAppt.CustomFields["outlook365_event_ICalUId"] = outlookEvent.ICalUId;
            schedulerAppt.CustomFields["outlook365_lastChangedUTC"] = outlookEvent.LastModifiedDateTime;
            schedulerAppt.TimeZoneId = outlookEvent.OriginalStartTimeZone;
            // Owned by the current user's Oid, or null if the current user is not an
            // ApplicationUser; cleanup selects entries by this value.
            schedulerAppt.ResourceId = (SecuritySystem.CurrentUser as ApplicationUser)?.Oid;
            schedulerAppt.Start = outlookEvent.Start.ToDateTime();
            schedulerAppt.End = outlookEvent.End.ToDateTime();
            schedulerAppt.AllDay = outlookEvent.IsAllDay == true;
            // Private events keep their time but show "Privat" instead of the real subject.
            schedulerAppt.Subject = isPrivateEvent ? "Privat" : outlookEvent.Subject;
            schedulerAppt.Description = "";
            schedulerAppt.StatusKey = MapStatusKey(outlookEvent.ShowAs);
            // Series masters update the storage only and never get an Appointment365 record.
            if (outlookEvent.Type == Microsoft.Graph.Models.EventType.SeriesMaster)
            {
                return schedulerAppt;
            }
            // Hier öffnen wir einen neuen ObjectSpace für Appointment365
            using (IObjectSpace? os = Application
                ?.CreateObjectSpace(typeof(Appointment365)))
            {
                if (os != null)
                {
                    // Suche oder lege neuen Eintrag an
                    var appt = os.FirstOrDefault<Appointment365>(x =>
                        x.ForeignCalenderID == calId &&
                        x.ForeignID == outlookEvent.Id &&
                        x.ForeignUniquePublicID == outlookEvent.ICalUId);
                    if (appt != null)
                    {
                        var storedLastChanged = appt.ForeignLastChangedDateTime;
                        var onlineLastChanged = outlookEvent.LastModifiedDateTime?.LocalDateTime;
                        // The record is skipped when the stored and online change times match. For
                        // example, stored 10:00 and online 10:00 returns early, but stored null
                        // and online 10:00 leads to an update.
                        if (storedLastChanged.HasValue == onlineLastChanged.HasValue && (!storedLastChanged.HasValue || storedLastChanged.Value == onlineLastChanged.Value))
                            return schedulerAppt;
                    }
                    if (appt == null)
                    {
                        appt = os.CreateObject<Appointment365>();              
                    }

                    // Manuell kopieren
                    appt.ForeignCalenderID = calId;
                    appt.ForeignID = outlookEvent.Id;
                    appt.ForeignUniquePublicID = outlookEvent.ICalUId;
                    appt.ForeignLastChangedDateTime = outlookEvent.LastModifiedDateTime?.LocalDateTime;
                    appt.Subject = schedulerAppt.Subject;
                    // Persisted times are converted to local time from the scheduler values.
                    appt.StartOn = schedulerAppt.Start.ToLocalTime();
                    appt.EndOn = schedulerAppt.End.ToLocalTime();
                    appt.AllDay = schedulerAppt.AllDay;
                    appt.Status = MapStatusKey(outlookEvent.ShowAs);

                    // Benutzer setzen
                    if (schedulerAppt.ResourceId is Guid resId)
                    {
                        // Links the record to the user whose Oid was set as the resource.
                        appt.User = os.GetObjectByKey<ApplicationUser>(resId);
                    }

                    // Each event is committed separately, so earlier events stay saved if a later
                    // one fails.
                    os.CommitChanges();
                }
            }
            #endregion
            return schedulerAppt;
        }

        /// <summary>
        /// Removes the current user's storage entries whose mappingEventId was not seen in this
        /// run.
        /// </summary>
        private void CleanupSchedulerStorageForCurrentUser(SchedulerStorage storage)
        {
            // An empty set means nothing was merged, and without this guard every synced entry
            // would be removed.
            if (_syncedForeignIds.Count == 0)
                return;

            var currentUserOid = (SecuritySystem.CurrentUser as ApplicationUser)?.Oid;
            if (!currentUserOid.HasValue)
                return;

            // Copied to a list so that entries can be removed while looping.
            foreach (var item in storage.Appointments.Items
                .OfType<Appointment>()
                .Where(a => a.ResourceId is Guid g && g == currentUserOid)
                .ToList())
            {
                var foreignId = item.CustomFields["mappingEventId"] as string;
                // Entries without a mappingEventId are kept.
                if (!string.IsNullOrEmpty(foreignId) && !_syncedForeignIds.Contains(foreignId))
                    storage.Appointments.Remove(item);
            }
        }

        /// <summary>
        /// Verschiebt unseren ObjectSpace‑Scan und das Löschen von Scheduler‑Termin ans Ende,
        /// um den DevExpress‑Mapper nicht zu stören.
        /// </summary>
        private async Task DeleteOrphanedAppointmentsAsync(string calendarId, SchedulerStorage storage)
        {
            // Same guard as the storage cleanup: with no merged ids, every record in range would
            // look orphaned.
            if (_syncedForeignIds.Count == 0)
                return;

            using (var os = Application?.CreateObjectSpace(typeof(Appointment365)))
            {
                if (os == null)
                    return;

                // Selects this calendar's records whose StartOn lies within the SyncStart to
                // SyncEnd window, bounds included, and whose calendar id is not "000000".
                var criteria = new GroupOperator(
                    GroupOperatorType.And,
                    new BinaryOperator(nameof(Appointment365.ForeignCalenderID), calendarId),
                    new BinaryOperator(nameof(Appointment365.StartOn), SyncAppointmentMasterController.SyncStart, BinaryOperatorType.GreaterOrEqual),
                    new BinaryOperator(nameof(Appointment365.StartOn), SyncAppointmentMasterController.SyncEnd, BinaryOperatorType.LessOrEqual),
                    new NotOperator(new BinaryOperator(nameof(Appointment365.ForeignCalenderID), "000000", BinaryOperatorType.Equal))
                );
                // The check against the id set is done in memory, because the set is not part of
                // the database criteria.
                var ltoDelete = os.GetObjects<Appointment365>(criteria)
                    .Where(a => !string.IsNullOrEmpty(a.ForeignID) && !_syncedForeignIds.Contains(a.ForeignID))
                    .ToList();

                if (ltoDelete.Count == 0)
                    return;

                foreach (var appt in ltoDelete)
                {
                    // Only the first storage entry with a matching mappingEventId is removed for
                    // each record.
                    var schedulerAppt = storage.Appointments.Items
                        .OfType<Appointment>()
                        .FirstOrDefault(a => (string)a.CustomFields["mappingEventId"] == appt.ForeignID);
                    if (schedulerAppt != null)
                        storage.Appointments.Remove(schedulerAppt);

                    os.Delete(appt);
                }
                // All deletions are committed together once the loop has finished.
                os.CommitChanges();
            }
        }
        /// <summary>
        /// Null and any unlisted status map to 2, the same key that UpdateGraphEventFromScheduler
        /// turns into Busy.
        /// </summary>
        private int MapStatusKey(FreeBusyStatus? showAs)
        {
            // Mapping Graph‑Enum zu unserem StatusKey (0..4)
            return showAs switch
            {
                FreeBusyStatus.Free => 0,
                FreeBusyStatus.Tentative => 1,
                FreeBusyStatus.Busy => 2,
                FreeBusyStatus.Oof => 3,
                FreeBusyStatus.WorkingElsewhere => 4,
                _ => 2
            };
        }
    }
}
