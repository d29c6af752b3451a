/*
 * Exports Elledex contacts into an Outlook contacts folder in the background for the current user.
 * Activation waits 15 seconds and then calls StartWorker, which fires the action only if the user
 * has export settings. After each run, a static one-hour timer schedules the next one. A run
 * creates a CPU counter for the Outlook process and moves StartExport onto a worker task.
 * StartExport matches contacts to Outlook items by either stored id, writes new or changed
 * contacts, and deletes leftover items that carry the sync category; the static flags and timer
 * are shared by every controller instance.
 */
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Mapi;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using System.Diagnostics;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Elledex.Module.Win.Controllers.Exports
{
    public class ExportContactToOutlookWorkerController : MainWinWindowController
    {
        private SimpleAction StartContactToOutlookExportWorker;

        /// <summary>
        /// Because the timer is static, one timer serves all controller instances; SetTimerSettings
        /// detaches and attaches its handler.
        /// </summary>
        private static readonly Timer timer = new Timer();
        /// <summary>
        /// Counter for Outlook's CPU use. It stays null when creation does not finish in time, and
        /// then CheckPerformanceCounter does no throttling.
        /// </summary>
        private PerformanceCounter cpuCounter;
        private const string STR_Category_ElledexSync = "ElledexSync";
        private const string STR_Controller_Active = "Controller active";

        /// <summary>
        /// Set while a run is in progress, so a second trigger that arrives meanwhile is dropped by
        /// the Execute handler.
        /// </summary>
        private static bool _isRunning = false;
        /// <summary>
        /// True only while StartWorker runs the action. A run started that way therefore shows a
        /// completion toast, and a run started by hand does not.
        /// </summary>
        private static bool isTimerStarted = false;

        public ExportContactToOutlookWorkerController()
        {
            StartContactToOutlookExportWorker = new SimpleAction(this, $"{GetType().Name}.{nameof(StartContactToOutlookExportWorker)}", "ContactExport");
            StartContactToOutlookExportWorker.Execute += StartContactToOutlookExportWorker_Execute;
        }

        public static bool IsRunning => _isRunning;

        protected override async void OnActivated()
        {
            base.OnActivated();
            try
            {
                // The first run is delayed by 15 seconds. If the controller is cancelled during
                // the wait, the exception is swallowed and no run starts.
                await Task.Delay(15000, CancellationToken);
                StartWorker();
            }
            catch (OperationCanceledException)
            {
                // Wird bei Cancel auch OK sein und ist deshalb nicht zu speichern
            }
        }

        protected override void OnDeactivated()
        {
            // Stops the shared timer and detaches its handler, so no further runs are scheduled
            // from it.
            SetTimerSettings(false);
            base.OnDeactivated();
        }

        public void StartWorker()
        {
            try
            {
                if (IsCancellationRequestedOrNotActive) return;
                using var os = WinApplication?.CreateObjectSpace<ContactExportToOutlookSettings>();
                // There is no run unless the current user has saved export settings.
                if (os is null || os.GetCurrentUserContactExportToOutlookSettings() == null) return;
                // Removes this key from the action's Active list so that DoExecute is allowed to
                // execute it.
                StartContactToOutlookExportWorker.Active.RemoveItem(STR_Controller_Active);

                // The handler reads this flag synchronously, before its first await, so clearing
                // it right after DoExecute returns does not change the run already started.
                isTimerStarted = true;
                StartContactToOutlookExportWorker.DoExecute();
                isTimerStarted = false;
            }
            catch (Exception e)
            {
                // Failures are saved rather than rethrown, because this method is called from
                // activation and from the timer.
                e.Save();
            }
        }

        private async void StartContactToOutlookExportWorker_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            // A trigger that arrives during a run is ignored.
            if (IsRunning) return;

            _isRunning = true;
            // Read before the first await: the caller may change or delete the settings right after
            // starting the run (the removal run of "Keine Kontakte").
            var showMSG = isTimerStarted;
            // The settings are loaded in their own object space, which stays open until the
            // awaited export has finished.
            using var settingsOs = WinApplication.CreateObjectSpace<ContactExportToOutlookSettings>();
            var settings = settingsOs.GetCurrentUserContactExportToOutlookSettings();

            try
            {
                // The timer is stopped for the whole run and restarted in the finally block, so
                // the next run comes one hour after this one ends, not after it began.
                SetTimerSettings(false);

                OutlookSecurityManager.ActivateSecurityManagerWithOutlookApp();
                // Move performance counter creation to background thread
                cpuCounter = await CreatePerformanceCounter();

                // Move the export operation itself to background thread
                await Task.Run(() => StartExport(showMSG, settings), CancellationToken);
            }
            catch (Exception ex)
            {
                ex.Save();
            }
            finally
            {
                // These resets and the restart of the timer also happen after an exception or a
                // cancellation.
                cpuCounter?.Dispose();
                cpuCounter = null;
                _isRunning = false;

                SetTimerSettings(true);
            }
        }

        private void SetTimerSettings(bool activate)
        {
            timer.Enabled = false;
            // The handler is detached before it may be attached again, so repeated calls leave at
            // most one subscription.
            timer.Elapsed -= Timer_Elapsed;

            if (activate)
            {
                // 3,600,000 ms is one hour.
                timer.Interval = 3600000;
                timer.Elapsed += Timer_Elapsed;
                timer.Enabled = true;
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer fires on a thread-pool thread, so StartWorker is moved back to the UI
            // thread.
            RunInUIThread(() => StartWorker());
        }

        private IEnumerable<ContactDto> GetItemsToExport(ContactExportToOutlookSettings settings)
        {
            using var os = WinApplication.CreateObjectSpace<Contact>();

            // Null settings give an empty set of contacts.
            if (settings.IsNull()) return [];

            // A blank criterion falls back to "1=1", which matches every contact.
            var criteria = CriteriaOperator.Parse(settings.Criterion.IfEmptyOrWhiteSpace() ?? "1=1");

            // Each contact is copied into a ContactDto, and the array is built before the object
            // space is disposed. Phone types without their own field come from the first
            // PhoneNumbers entry of that type, and Title joins both title parts and trims them:
            // "Dr." with an empty academic title gives "Dr.".
            return os.GetObjects<Contact>(criteria)
                                        .Select(c => new ContactDto
                                        {
                                            ElledexOid = c.Oid.ToString(),
                                            OIContactID = c.OIContactID,
                                            Birthday = c.Birthday,
                                            Business2TelephoneNumber = c.BusinessPhoneNumber2,
                                            BusinessAddressCity = c.BusinessAddress?.City,
                                            BusinessAddressCountry = c.BusinessAddress?.Country?.Name,
                                            BusinessAddressPostalCode = c.BusinessAddress?.ZipPostal,
                                            BusinessAddressState = c.BusinessAddress?.StateProvince,
                                            BusinessAddressStreet = c.BusinessAddress?.Street,
                                            BusinessFaxNumber = c.BusinessFaxNumber,
                                            BusinessTelephoneNumber = c.BusinessPhoneNumber,
                                            Categories = string.Join(";", c.Categories.Select(x => x.Name, true)),
                                            CompanyMainTelephoneNumber = c.PhoneNumbers.FirstOrDefault(x => x.PhoneType == PhoneType.Office)?.Number,
                                            CompanyName = c.CompanyName,
                                            CustomerID = c.CustomerID,
                                            Department = c.Department,
                                            Email1Address = c.Email1Address,
                                            Email2Address = c.Email2Address,
                                            Email3Address = c.Email3Address,
                                            FileAs = c.FileAs,
                                            FirstName = c.FirstName,
                                            Home2TelephoneNumber = c.PhoneNumbers.FirstOrDefault(x => x.PhoneType == PhoneType.HomePhone2)?.Number,
                                            HomeAddressCity = c.HomeAddress?.City,
                                            HomeAddressCountry = c.HomeAddress?.Country?.Name,
                                            HomeAddressPostalCode = c.HomeAddress?.ZipPostal,
                                            HomeAddressState = c.HomeAddress?.StateProvince,
                                            HomeAddressStreet = c.HomeAddress?.Street,
                                            HomeFaxNumber = c.PhoneNumbers.FirstOrDefault(x => x.PhoneType == PhoneType.HomeFax)?.Number,
                                            HomeTelephoneNumber = c.HomePhoneNumber,
                                            HtmlBody = c.Notes,
                                            JobTitle = c.JobTitle?.Name,
                                            LastModificationTime = c.UpdatedOn,
                                            LastName = c.LastName,
                                            MiddleName = c.MiddleName,
                                            MobileTelephoneNumber = c.MobilePhoneNumber,
                                            OfficeLocation = c.OfficeLocation,
                                            OtherAddressCity = c.OtherAddress?.City,
                                            OtherAddressCountry = c.OtherAddress?.Country?.Name,
                                            OtherAddressPostalCode = c.OtherAddress?.ZipPostal,
                                            OtherAddressState = c.OtherAddress?.StateProvince,
                                            OtherAddressStreet = c.OtherAddress?.Street,
                                            OtherFaxNumber = c.PhoneNumbers.FirstOrDefault(x => x.PhoneType == PhoneType.OtherFax)?.Number,
                                            OtherTelephoneNumber = c.OtherPhoneNumber,
                                            PrimaryTelephoneNumber = c.PhoneNumbers.FirstOrDefault(x => x.PhoneType == PhoneType.Primary)?.Number,
                                            Profession = c.Profession?.Name,
                                            Suffix = c.Suffix,
                                            Title = (c.Title + " " + c.TitleAcademic).Trim(),
                                            WebPage = c.WebPage
                                        }, true).ToArray();
        }

        private void StartExport(bool showMSG, ContactExportToOutlookSettings settings)
        {
            try
            {
                // The export thread runs at the lowest priority, so other threads take precedence
                // over it.
                Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                string msg;
                MAPIFolder noMAPIFolder = null;
                // These properties are copied by name further down. The six excluded ones are
                // either written separately or used only for matching.
                var parameters = typeof(ContactDto).GetProperties()
                                                   .Where(x => x.Name.EqualsNone("Birthday", "Categories", "HtmlBody", "ElledexOid", "OIContactID", "LastModificationTime")).ToArray();
                using var ol = new Application();

                ol.AddSyncCategoryToMasterList(STR_Category_ElledexSync, OlCategoryColor.olCategoryColorNone);
                // The target folder is chosen by the same rule as ShowOutlookContactFolder.
                if (settings.FolderEntryId.IsEmpty()) noMAPIFolder = ol.Session.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                else noMAPIFolder = ol.Session.GetFolderFromID(settings.FolderEntryId, settings.FolderStoreId);

                // Turns contact notes from HTML into plain text for the Outlook body.
                using var rtf = new DevExpress.XtraRichEdit.RichEditDocumentServer();

                // Limits the table to items that have either of the two named user properties,
                // which are the ones written below for each exported contact.
                var pr = "@SQL=\"http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/OIContactID/0x0000001F\" is not null OR \"http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/ElledexOid/0x0000001F\" is not null";
                Table table = noMAPIFolder.GetTable(pr);
                // Only four columns are read, and their order sets the indexes 0 to 3 used for
                // each row.
                table.Columns.RemoveAll();
                table.Columns.Add("EntryID");
                table.Columns.Add("LastModificationTime");
                table.Columns.Add("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/OIContactID/0x0000001F");
                table.Columns.Add("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/ElledexOid/0x0000001F");
                // The list starts with every tagged Outlook item in the folder. Matched rows are
                // removed, so whatever remains after the loop has no Elledex counterpart.
                var rows = table.GetRows().Select(row => new
                {
                    EntryID = row[0] as string,
                    LastModificationTime = (DateTime)row[1],
                    OIContactID = row[2] as string,
                    ElledexOid = row[3] as string
                }, true).ToList();

                var i = 0;
                var e = 0;

                foreach (var item in GetItemsToExport(settings))
                {
                    ContactItem contact = null;
                    try
                    {
                        // On cancellation the loop stops. DeleteItems checks the same condition
                        // and stops too, so unvisited rows are not deleted.
                        if (IsCancellationRequestedOrNotActive) break;
                        i++;

                        // A match on either id is enough, so an item that has only one of the ids
                        // stored is still found.
                        var foundRow = rows.FirstOrDefault(x => x.OIContactID == item.OIContactID || x.ElledexOid == item.ElledexOid);
                        if (foundRow.IsNull())
                        {
                            CheckPerformanceCounter();
                            // With no match, a new Outlook item is created once Outlook's CPU load
                            // has dropped.
                            contact = noMAPIFolder.Items.Add() as ContactItem;
                        }
                        else rows.Remove(foundRow);

                        // An item is written when it is new, or when the Elledex contact changed
                        // after the Outlook item did. For example, Elledex 10:05 against Outlook
                        // 10:00 causes an update, while equal or older times skip the contact.
                        if ((foundRow.IsNotNull() && item.LastModificationTime > foundRow.LastModificationTime) || contact.IsNotNull())
                        {
                            if (contact.IsNull())
                            {
                                CheckPerformanceCounter();
                                // An existing item is opened by its entry id only when it needs an
                                // update.
                                contact = ol.Session.GetItemFromID(foundRow.EntryID) as ContactItem;
                                rows.Remove(foundRow);
                            }

                            // Outlook kann keine Geburtsdaten vor dem 01.01.1601 verarbeiten. deshalb wird hier ein beliebiges aber deutlich automatisch erkennbaes Datum aus der Zukunft gewählt
                            contact.Birthday = item.Birthday == null ? new DateTime(4501, 1, 1) : item.Birthday.Value.Date.AddHours(12); // Birthday ist auf dem Contact readonly und kann erst später beschrieben werden
                            // Storing both ids lets the table filter and the match of the next run
                            // find this item again.
                            contact.UserProperties.Add("ElledexOid", type: OlUserPropertyType.olText).Value = item.ElledexOid;
                            contact.UserProperties.Add("OIContactID", type: OlUserPropertyType.olText).Value = item.OIContactID;
                            // The sync category is put at the front to mark the item as exported,
                            // and DeleteItems only ever removes items that carry it.
                            contact.Categories = item.Categories.EnsureStartsWith($"{STR_Category_ElledexSync};");
                            // Blank notes leave the Outlook body untouched.
                            if (item.HtmlBody.IsNotEmptyOrWhiteSpace())
                            {
                                rtf.HtmlText = item.HtmlBody;
                                contact.Body = rtf.Text;
                            }
                            parameters.ForEach(x =>
                            {
                                try
                                {
                                    // Null values are written as empty strings so that stale
                                    // Outlook fields are cleared. A property that Outlook rejects
                                    // is skipped without a message.
                                    contact.SetPropertyValue(x.Name, x.GetValue(item) ?? "");
                                }
                                catch
                                { }
                            });
                            contact.Save();
                            // Counts the items saved, for the toast message.
                            e++;
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Save();
                    }
                    finally
                    {
                        contact?.Dispose();
                        OutlookExtensions.GCCollect(i);
                    }
                }

                // Rows still in the list matched no exported contact, so they are handed to
                // DeleteItems.
                var deleted = DeleteItems(ol, rows.Select(x => x.EntryID, true).ToArray());

                if (showMSG)
                {
                    msg = "Der Kontakte-Export nach Outlook wurde abgeschlossen.";
                    // No toast is shown when nothing changed. Otherwise the counts are appended:
                    // with 3 exported and 0 deleted, the message ends in "3 Kontakte wurden
                    // exportiert."
                    if (e == 0 && deleted == 0) return;
                    else if (e > 0 && deleted == 0) msg += $" {e} Kontakte wurden exportiert.";
                    else if (e == 0 && deleted > 0) msg += $" {deleted} Kontakte wurden gelöscht.";
                    else msg += $" {e} Kontakte wurden exportiert und {deleted} Kontakte wurden gelöscht.";

                    // The toast is shown on the UI thread.
                    RunInUIThread(() => WinApplication.ShowToastMsg(msg));
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
            finally
            {
                // Cleared here as well as in the Execute handler's finally block.
                _isRunning = false;
                OutlookExtensions.GCCollect(0);
            }
        }

        private int DeleteItems(Application ol, IEnumerable<string> eids)
        {
            var i = 0;
            var deleted = 0;

            foreach (var eid in eids)
            {
                try
                {
                    if (IsCancellationRequestedOrNotActive) break;
                    using var item = ol.Session.GetItemFromID(eid) as ContactItem;
                    // Only items tagged with the sync category are deleted. Any failure for one
                    // entry id, such as a null result, is swallowed and the loop moves on.
                    if (item.Categories.IfEmpty("").Contains(STR_Category_ElledexSync))
                    {
                        CheckPerformanceCounter();
                        item.Delete();
                        deleted++;
                    }
                }
                catch { }
                finally
                {
                    i++;
                    // After every 100 entries, a full collection and a finalizer pass run.
                    if (i % 100 == 0)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    }
                }
            }
            return deleted;
        }

        // Async performance counter creation to avoid blocking main thread
        private async Task<PerformanceCounter> CreatePerformanceCounter()
        {
            // The counter is created on a worker task and given 5 seconds. On timeout null is
            // returned and throttling is skipped, while a cancellation throws into the Execute
            // handler, which saves it.
            return await Task.Run(() =>
            {
                // Create the task
                var task = Task.Run(() => new PerformanceCounter("Process", "% Processor Time", "outlook", true));

                // Wait for completion with timeout (synchronous)
                if (task.Wait((int)TimeSpan.FromSeconds(5).TotalMilliseconds, CancellationToken))
                {
                    return task.Result;
                }
                return null;
            }, CancellationToken);
        }

        private void CheckPerformanceCounter()
        {
            if (cpuCounter.IsNull()) return;
            // Outlook's CPU share is divided by the core count. On 4 cores, a raw 48 gives 12,
            // which is at least 10, so the loop keeps sampling every 500 ms until the value falls
            // below 10.
            var val = cpuCounter.NextValue() / Environment.ProcessorCount;
            while (val >= 10f)
            {
                val = cpuCounter.NextValue() / Environment.ProcessorCount;
                Thread.Sleep(500);
            }
        }
    }
}
