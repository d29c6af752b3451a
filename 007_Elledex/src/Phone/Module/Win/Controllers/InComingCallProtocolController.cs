/*
 * Watches a local folder for dropped files that each carry an incoming-call report, and turns each
 * report into a recorded PhoneCall plus a toast notification. File events are batched,
 * deduplicated by name and run on the UI thread through a parametrized action, which reads the
 * file, hands call-state messages to a hub, extracts and cooldown-checks the number, and always
 * deletes the file. Static state is shared across controller instances: the last announced number,
 * the single duration-tracked connected call, and one timer that caps that call's duration.
 * Clicking a toast reopens the call's contact or contact list, and a second instance started with
 * an incomingCall argument writes its arguments into the same folder. A companion list controller
 * refreshes PhoneCall lists when the static IncomingPhoneCallCreated event fires.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Model.Core;
using DevExpress.ExpressApp.Utils;
using DevExpress.XtraBars.ToastNotifications;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Phone.Module.Win.Telephony;
using Elledex.Phone.Module.Win.Telephony.Providers.Agfeo;
using Elledex.Rx;
using System.Diagnostics;
using System.IO;
using System.Reactive.Linq;
using System.Text.RegularExpressions;

namespace Elledex.Phone.Module.Win.Controllers;

public class InComingCallProtocolController : MainWinWindowController
{
    /// <summary>
    /// Upper bound for a measured call duration, used both by ClampDuration and as the interval of
    /// the fallback timer.
    /// </summary>
    internal static readonly TimeSpan MaxMeasuredDuration = TimeSpan.FromHours(2);
    /// <summary>
    /// Resolved once per type, so the watcher and the command-line hand-off in
    /// CheckCommandlineArgsIfIOpen use the same folder.
    /// </summary>
    static string incomingCallfolderPath = Elledex.Extensions.MiscellaneousExtensionsWin.GetLocalElledexFileOrFolderPath("incomingCall");

    public InComingCallProtocolController() : base()
    {
        // Dropped files and toast clicks both go through ParametrizedActions, whose parameter
        // types are DroppedFile and PhoneCall, so each is handled by its Execute handler.
        this.CheckNewFileAction = new ParametrizedAction(this, Elledex.Extensions.MiscellaneousExtensions.GetActionID(this.GetType().Name, nameof(this.CheckNewFileAction)), "InComingCallProtocolController", typeof(DroppedFile));
        this.CheckNewFileAction.Execute += this.CheckNewFileAction_Execute;
        this.OpenPhoneCallView = new ParametrizedAction(this, Elledex.Extensions.MiscellaneousExtensions.GetActionID(this.GetType().Name, nameof(this.OpenPhoneCallView)), "InComingCallProtocolController", typeof(PhoneCall));
        this.OpenPhoneCallView.Execute += this.OpenPhoneCallView_Execute;
    }

    protected override async void OnActivated()
    {
        base.OnActivated();
        // The toast manager is released on deactivation and made again for each activation.
        this.toastManager = new DevExpress.XtraBars.ToastNotifications.ToastNotificationsManager()
        {
            ApplicationId = "Elledex.Win",
        };
        this.toastManager.Activated += this.ToastManager_Activated;
        // OnActivated is async void, so it returns at this await and the watcher may start after
        // activation has finished.
        await Init();
    }

    protected override void OnDeactivated()
    {
        _droppedFileWatcher?.Stop();
        _droppedFileWatcher?.Dispose();
        _droppedFileWatcher = null;
        // Cleared so that Init builds a new watcher on the next activation instead of returning
        // early.
        this.isInit = false;
        if (this.toastManager != null) this.toastManager.Activated -= this.ToastManager_Activated;
        this.toastManager?.Dispose();
        this.toastManager = null;
        base.OnDeactivated();
    }

    const string STR_View_Caption = "Eingehender Anruf";
    const string STR_FilterName = "Contact_Search";

    /// <summary>
    /// Raised after an incoming phone call has been created and announced
    /// </summary>
    public static event EventHandler IncomingPhoneCallCreated;




    private readonly ParametrizedAction CheckNewFileAction;
    private ParametrizedAction OpenPhoneCallView;
    DroppedFileWatcher _droppedFileWatcher;
    bool isInit;
    private DevExpress.XtraBars.ToastNotifications.ToastNotificationsManager toastManager;
    /// <summary>
    /// Only the latest toast is kept here; ShowIncomingCallToast removes this one before adding the
    /// next.
    /// </summary>
    private DevExpress.XtraBars.ToastNotifications.ToastNotification _lastIncomingToast;

    // aktuell verbundener Anruf (Oid des Anrufdatensatzes) und der Zeitpunkt, zu dem das Verbunden-Ereignis eintraf
    static Guid? _activeCallOid;
    static DateTime _activeCallSince;

    // same number reported again shortly after: no second notification.
    // Protected by DuplicateGate.
    static readonly object DuplicateGate = new object();
    /// <summary>
    /// Example: the same number at 0 s and 10 s gives one toast; a report at 20 s passes again.
    /// </summary>
    static readonly TimeSpan DuplicateCooldown = TimeSpan.FromSeconds(15);
    static string _lastNumber;
    static DateTime _lastNumberAtUtc;

    /// <summary>
    /// Static, so at most one cap timer exists, even across several controller instances.
    /// </summary>
    static System.Timers.Timer _maxDurationTimer;

    private async System.Threading.Tasks.Task Init()
    {
        if (this.isInit) return;
        this.isInit = true;

        // Folder creation and watcher setup run on a pool thread so the activation does not wait
        // on the file system.
        await System.Threading.Tasks.Task.Run(() =>
        {
            var folderPath = this.GetMonitoredFolder();
            if (folderPath.IsEmptyOrWhiteSpace()) return;
            try
            {
                // CreateDirectory also returns an existing folder, so an already present folder is
                // simply watched.
                var folder = Directory.CreateDirectory(folderPath);
                if (!folder.Exists) return;       //no access or so

                _droppedFileWatcher = new DroppedFileWatcher(folderPath, "*", WatcherChangeTypes.Created | WatcherChangeTypes.Changed);
                // Events are batched for up to 100 ms or 10 items, and within one batch the
                // Created and Changed events for the same file name collapse into one call of
                // CheckNewFileRunAction.
                _droppedFileWatcher
                    .Dropped
                    .Buffer(TimeSpan.FromMilliseconds(100), 10)
                    .SelectMany(x => x.DistinctBy(f => f.Name))
                    .Subscribe(CheckNewFileRunAction);
                _droppedFileWatcher.Start();
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        });
    }

    protected string GetMonitoredFolder()
    {
        return incomingCallfolderPath;
    }

    void CheckNewFileRunAction(DroppedFile df) 
    {
        // The subscription fires off the UI thread; the action and the toast code need the UI
        // thread.
        this.RunInUIThread(() => 
        {
            this.CheckNewFileAction.DoExecute(df);
        });
    }

    private void CheckNewFileAction_Execute(object sender, ParametrizedActionExecuteEventArgs e)
    {
        DroppedFile df = (DroppedFile)e.ParameterCurrentValue;
        this.CheckNewFile(df.FullPath, e);
    }

    protected void CheckNewFile(string filePath, ParametrizedActionExecuteEventArgs e)
    {
        try
        {
            // The file may already be gone, for example after an earlier batch processed and
            // deleted a file with the same name.
            if (!File.Exists(filePath)) return;

            var content = File.ReadAllText(filePath).Trim();

            // AGFEO comm.klick Anrufzustand-Meldung: zuerst an den Anrufereignis-Hub weitergeben;
            // sonst nur einen eingehenden Anruf anzeigen.
            var klick = AgfeoKlickEvent.TryParse(content);
            // A parsed event without a state, or content that does not parse, falls through to
            // plain number extraction.
            if (klick?.HasState == true)
            {
                // vom Anrufereignis-Hub verarbeitet
                if (AgfeoKlickHub.Publish(klick))
                    return;

                var state = AgfeoKlickEvent.MapState(klick.State, klick.Outgoing == true);
                // Only incoming Ringing or Connected states go on to number extraction below;
                // outgoing calls and other states end here.
                if (state is not (CallState.Ringing or CallState.Connected) || klick.Outgoing == true)
                    return;         // kein eingehender Anruf: keine Meldung
            }

            // extract after the last arrival token
            var number = ExtractNumberToken(content);
            if (number.IsEmptyOrWhiteSpace()) return;                 // no number in string
            // Anything longer than 37 characters after extraction is rejected before digits are
            // taken out.
            if (number.Length > 37) return;                           // not a phone number
            number = number.Trim().ExtractDigits();

            // The cooldown compares the trimmed number after ExtractDigits, so two spellings that
            // reduce to the same result count as duplicates.
            if (IsDuplicateWithinCooldown(number, DateTime.UtcNow))
            {
                PhoneProviderHelper.Log("Telefonie", $"Doppelte Meldung für dieselbe Nummer innerhalb von {DuplicateCooldown.TotalSeconds:0} Sekunden übersprungen: {PhoneProviderHelper.MaskNumber(number)}");
                return;
            }

            this.ShowIncomingCallToast(number);
        }
        catch (Exception ex)
        {
            ex.Save();
        }
        finally
        {
            // delete always
            try
            {
                // Runs after every return path and after errors, so each dropped file is handled
                // once; a failed delete is ignored.
                File.Delete(filePath);
            }
            catch { }
        }
    }

    /// <summary>Takes the number portion of a (possibly multi-line) file content.</summary>
    /// <remarks>
    /// The number follows the last "incomingCall:" token; following parts that consist only of
    /// phone number characters are appended. Content without the token is the number itself
    /// (bare scanner output).
    /// </remarks>
    internal static string ExtractNumberToken(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return string.Empty;
        // RightToLeft picks the last "incomingCall:" token, case-insensitively, and the match
        // includes trailing whitespace so the substring starts at the number. Example:
        // "x;incomingCall: +49 30 123;foo" gives parts "+49", "30", "123", "foo" and the result
        // "+4930123", because "foo" stops the appending.
        var at = Regex.Match(content, Regex.Escape(INCOMING_CALL) + @":\s*", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
        if (!at.Success) return content.Trim();     // no arrival token: bare scanner number
        var parts = content.Substring(at.Index + at.Length)
            .Split(new[] { ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // A token at the very end of the content yields no number.
        if (parts.Length == 0) return string.Empty;
        var number = new System.Text.StringBuilder(parts[0]);
        // Appending stops at the first part that holds any other character, so later text never
        // joins the number.
        for (var i = 1; i < parts.Length && IsPhoneNumberPart(parts[i]); i++)
            number.Append(parts[i]);
        return number.ToString();
    }

    static bool IsPhoneNumberPart(string part)
    {
        // Allowed characters are digits and + - ( ) # * /. Empty parts never reach here because
        // the split removes them.
        foreach (var c in part)
            if (c is (< '0' or > '9') and not ('+' or '-' or '(' or ')' or '#' or '*' or '/'))
                return false;
        return true;
    }

    internal static bool IsDuplicateWithinCooldown(string number, DateTime nowUtc)
    {
        // The lock makes the compare and the update one step for callers on any thread.
        lock (DuplicateGate)
        {
            // Only a repeat of the last number is suppressed; A, B, A within 15 s passes all
            // three.
            if (_lastNumber == number && (nowUtc - _lastNumberAtUtc) < DuplicateCooldown)
                return true;
            // The time is updated only when a report passes, so repeats do not extend the window:
            // reports at 0, 10, 14 and 16 s give toasts at 0 and 16 s.
            _lastNumber = number;
            _lastNumberAtUtc = nowUtc;
            return false;
        }
    }

    /// <summary>
    /// async void, so callers cannot await it; failures are only saved through ex.Save.
    /// </summary>
    public async void ShowIncomingCallToast(string number, bool connected = false)
    {
        string header = STR_View_Caption;
        DevExpress.Drawing.DXImage phoneIcon = ImageLoader.Instance.GetImageInfo("BO_Phone").Image;
        try
        {
            // Normalized before the record is created, so the stored call and the toast body show
            // the same form.
            number = this.NormalizePhoneNumberFromGlobalConfig(number);

            // A null result means no record was made and nothing is announced.
            var phoneCall = await this.Application.CreatePhoneCallAndCommitAsync(number, EntryDirection.Incoming, null);
            if (phoneCall == null) return;                                  // nothing to show (number not created)
            string body;
            using (var iOs = this.Application.CreateObjectSpace(typeof(Contact)))
            {
                phoneCall = iOs.GetObject(phoneCall);
                if (phoneCall.Contacts.Any())
                {
                    var contact = phoneCall.Contacts.First();
                    // One contact shows name and company; several show a note and the first
                    // contact's company, or its full name when the company is empty.
                    if (phoneCall.Contacts.Count() == 1)
                        body = $"Nummer: {number}\n{contact.FullName}\n({contact.CompanyName})";
                    else
                        body = "Nummer: " + number + "\nMehrere Ansprechpartner\n" + contact.CompanyName.IfEmpty(contact.FullName);
                }
                else
                    body = $"Nummer: {number}\nKein Kontakt gefunden.";
            }

            this.RunInUIThread(() =>
            {
                // Duration tracking starts only when the caller passes connected as true;
                // CheckNewFile always uses the default false.
                if (connected)
                    this.StartCallDuration(phoneCall.Oid);      // verbunden gemeldet: Dauer zählt vom Gespräch an

                // The toast id is the call's Oid as text; ToastManager_Activated parses it back to
                // find the call.
                var toastId = phoneCall.Oid.ToString();
                var toast = new DevExpress.XtraBars.ToastNotifications.ToastNotification(toastId, (System.Drawing.Image)phoneIcon, header, body, null, ToastNotificationTemplate.ImageAndText03);
                // Only the newest incoming toast stays in the manager.
                if (this._lastIncomingToast != null && this.toastManager?.Notifications.Contains(this._lastIncomingToast) == true)
                    this.toastManager.Notifications.Remove(this._lastIncomingToast);
                this._lastIncomingToast = toast;
                // A controller deactivated since the call arrived has no toast manager.
                this.toastManager?.Notifications.Add(toast);
                this.toastManager?.ShowNotification(toastId);

                // Raised even when the manager is null, so list views still refresh after
                // deactivation.
                IncomingPhoneCallCreated?.Invoke(this, EventArgs.Empty);
            });
        }
        catch (Exception ex)
        {
            ex.Save();
        }
    }

    /// <remarks>
    /// Duration starts when the call is reported connected and ends with <see cref="FinishActiveCall"/>.
    /// A timer caps the duration at <see cref="MaxMeasuredDuration"/> if no end is reported.
    /// </remarks>
    void StartCallDuration(Guid oid)
    {
        // Re-announcing the same call keeps its original start time.
        if (_activeCallOid == oid) return;                  // same call re-announced: keep tracked duration
        // Any earlier unfinished call is closed with the current time as its end.
        this.FinishActiveCall(DateTime.Now);                // a new call supersedes an unfinished one
        _activeCallOid = oid;
        _activeCallSince = DateTime.Now;
        // The record holds the one-minute default until FinishActiveCall writes the measured
        // value.
        this.SetPhoneCallDuration(oid, IncomingCallDefaultDuration);    // replaced by the measured duration when finished
        this.StartMaxDurationTimer(oid);
    }

    void StartMaxDurationTimer(Guid oid)
    {
        StopMaxDurationTimer();
        // AutoReset false makes the timer fire once, MaxMeasuredDuration after the call was
        // connected.
        var timer = new System.Timers.Timer(MaxMeasuredDuration.TotalMilliseconds) { AutoReset = false };
        timer.Elapsed += (_, _) =>
        {
            try
            {
                this.RunInUIThread(() =>
                {
                    try
                    {
                        // Checked again on the UI thread because a newer call or a
                        // FinishActiveCall call may have replaced the tracked one.
                        if (_activeCallOid == oid)
                            this.FinishActiveCall(_activeCallSince + MaxMeasuredDuration);      // no end observed: cap duration
                    }
                    catch (Exception ex)
                    {
                        ex.Save();
                    }
                });
            }
            catch (Exception ex)   // dispatch may fail (application closing)
            {
                ex.Save();
            }
        };
        _maxDurationTimer = timer;
        timer.Start();
    }

    static void StopMaxDurationTimer()
    {
        // The field is cleared before disposal so no other caller disposes or reuses the same
        // timer.
        var timer = _maxDurationTimer;
        _maxDurationTimer = null;
        timer?.Dispose();
    }

    /// <summary>Completes an unfinished, duration-tracked call with the given end time. No-op if none is tracked.</summary>
    public void FinishActiveCall(DateTime end)
    {
        if (_activeCallOid is not Guid oid) return;
        // Cleared first, so a second FinishActiveCall call, including one from the timer, does
        // nothing.
        _activeCallOid = null;
        StopMaxDurationTimer();
        this.SetPhoneCallDuration(oid, ClampDuration(end - _activeCallSince));
    }

    /// <summary>
    /// Example: a start at 10:00 with an end at 09:59 gives zero; an end at 13:00 gives three
    /// hours, capped to two.
    /// </summary>
    internal static TimeSpan ClampDuration(TimeSpan duration)
        => duration < TimeSpan.Zero ? TimeSpan.Zero : (duration > MaxMeasuredDuration ? MaxMeasuredDuration : duration);

    /// <summary>
    /// Each write uses its own object space and commit; a call that no longer exists is skipped.
    /// </summary>
    void SetPhoneCallDuration(Guid oid, TimeSpan duration)
    {
        try
        {
            using (var os = this.Application.CreateObjectSpace(typeof(PhoneCall)))
            {
                var phoneCall = os.GetObjectByKey<PhoneCall>(oid);
                if (phoneCall == null) return;
                phoneCall.Duration = duration;
                os.CommitChanges();
            }
        }
        catch (Exception ex)
        {
            ex.Save();   // call already recorded; duration stays at estimate
        }
    }

    /// <summary>
    /// The remove prefix is stripped only when the number starts with it, and then EnsureStartsWith
    /// is applied with the add prefix. Example: remove prefix "0" turns "0301234" into "301234"
    /// before the add step.
    /// </summary>
    private string NormalizePhoneNumberFromGlobalConfig(string number)
    {
        if (number.IsEmptyOrWhiteSpace()) return number;
        var removePrefix = GlobalConfig.Instance.PhoneRemovePrefix;
        var prefix = GlobalConfig.Instance.PhoneAddPrefix;
        if (removePrefix.IsNotEmptyOrWhiteSpace() && number.StartsWith(removePrefix))
            number = number.Substring(removePrefix.Length);
        if (prefix.IsNotEmptyOrWhiteSpace())
            number = number.EnsureStartsWith(prefix);
        return number;
    }

    private void ToastManager_Activated(object sender, DevExpress.XtraBars.ToastNotifications.ToastNotificationEventArgs e)
    {
        // Notification ids that are not a Guid are ignored; other ids are looked up as PhoneCall
        // keys.
        if (!Guid.TryParse(e.NotificationID?.ToString(), out var oid)) return;
        using var os = this.Application.CreateObjectSpace(typeof(PhoneCall));
        var pc = os.GetObjectByKey<PhoneCall>(oid);
        if (pc != null) this.OpenPhoneCallView.DoExecute(pc);
    }

    /// <summary>
    /// A call with an assigned contact opens that contact's detail view; a call with more than one
    /// candidate contact opens a list filtered to them; in other cases no view opens.
    /// </summary>
    private void OpenPhoneCallView_Execute(object sender, ParametrizedActionExecuteEventArgs e)
    {
        var phoneCall = (PhoneCall)e.ParameterCurrentValue;
        var os = this.Application.CreateObjectSpace(typeof(Contact));
        // The tag "incomingCall:<Oid>" is attached to the opened view.
        string tag = $"{INCOMING_CALL}:{phoneCall.Oid}";
        if (phoneCall.Contact != null)
        {
            this.Application.OpenDetailView(phoneCall.Contact, e, tag);
            return;
        }
        if (phoneCall.Contacts.Count > 1)
        {
            var criteria = phoneCall.Contacts.GetOidInCriteriaAsCriteriaOperator();
            // The custom list view model is reused when present, otherwise it is cloned from the
            // default Contact list view under ListViewId.
            var model = this.Application.Model.Views.FirstOrDefault(x => x.Id == ListViewId) as IModelListView;
            if (model == null)
                model = (this.Application.Model.Views.FirstOrDefault(x => x.Id == this.Application.GetListViewId(typeof(Contact))) as ModelNode)?.Clone(ListViewId) as IModelListView;
            // Caption, filter and grouping are set again on each open, so the shared model always
            // shows the current call.
            model.Caption = "Eingehender Anruf: " + phoneCall.Number;
            model.ImageName = "Phone";
            model.Filter = null;
            model.AutoExpandAllGroups = true;
            model.DataAccessMode = CollectionSourceDataAccessMode.ServerView;
            var collectionSource = this.Application.CreateCollectionSource(os, typeof(Contact), model.Id);
            // The Oid criteria is stored under a fixed key, so setting it again replaces the
            // earlier filter.
            collectionSource.Criteria[STR_FilterName] = criteria;
            var listView = this.Application.CreateListView(model, collectionSource, true);
            listView.Tag = tag;
            var showViewParameters = new ShowViewParameters
            {
                CreatedView = listView,
                Context = TemplateContext.View,
                NewWindowTarget = NewWindowTarget.Separate,
            };
            this.Application.ShowViewStrategy.ShowView(showViewParameters, new ShowViewSource(this.Window, null));
        }
    }




    /// <summary>
    /// Id of the contact list model used for calls with several candidate contacts.
    /// </summary>
    private static readonly string ListViewId = Contact.ListViewId + "_ContactIncommingCall";

    /// <summary>
    /// Shared by the file parsing, the view tag and the command-line check.
    /// </summary>
    const string INCOMING_CALL = "incomingCall";

    /// <summary>
    /// Returns false when no argument contains the token, when the folder is missing or on any
    /// error; otherwise, when the count of same-named processes in this session is at least one, it
    /// writes the arguments into a randomly named file in the watched folder and returns true.
    /// </summary>
    public static bool CheckCommandlineArgsIfIOpen()
    {
        try
        {
            if (Environment.GetCommandLineArgs().FirstOrDefault(x => x.Contains(INCOMING_CALL, StringComparison.CurrentCultureIgnoreCase)).IsNullOrEmpty())
                return false;
            var currProcess = Process.GetCurrentProcess();

            var sameProcesses = Process.GetProcessesByName(currProcess.ProcessName)
                .Where(p => p.SessionId == currProcess.SessionId)
                .Count();
            if (sameProcesses >= 1)
            {
                var folderPath = GetIOpenFolderPath();
                if (folderPath.IsEmptyOrWhiteSpace()) return false;
                Directory.CreateDirectory(folderPath);

                string filePath = Path.Combine(folderPath, Path.GetRandomFileName());
                // Arguments are joined with ";", which is one of the separators ExtractNumberToken
                // splits on.
                File.WriteAllText(filePath, Environment.GetCommandLineArgs().ConcatWith(";"));

                return true;
            }
        }
        catch
        {
            //unimportant: app will start
        }

        return false;
    }

    /// <summary>
    /// Returns the path only if the folder already exists, null otherwise.
    /// </summary>
    public static string GetIOpenFolderPath()
    {
        if (Directory.Exists(incomingCallfolderPath))
            return incomingCallfolderPath;

        return null;
    }

    /// <summary>
    /// One minute, written as the duration of a connected call until it is measured.
    /// </summary>
    readonly static TimeSpan IncomingCallDefaultDuration = TimeSpan.FromMinutes(1); // Standarddauer eines verbundenen Anrufs bis zur Messung
}

/// <summary>
/// Refreshes a PhoneCall list view each time an incoming call is announced.
/// </summary>
public class PhoneCallListRefreshController : BusinessObjectListViewController<PhoneCall>
{
    protected override void OnActivated()
    {
        base.OnActivated();
        InComingCallProtocolController.IncomingPhoneCallCreated += this.InComingCallProtocolController_IncomingPhoneCallCreated;
    }

    protected override void OnDeactivated()
    {
        // Unsubscribing here keeps the static event from holding a deactivated controller.
        InComingCallProtocolController.IncomingPhoneCallCreated -= this.InComingCallProtocolController_IncomingPhoneCallCreated;
        base.OnDeactivated();
    }

    private void InComingCallProtocolController_IncomingPhoneCallCreated(object sender, EventArgs e)
    {
        this.View.RefreshDataSource();
    }
}
