using System.Threading.Tasks;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Module.BusinessObjects.Config;
using Timer = System.Timers.Timer;

namespace Elledex.Module.Win.Controllers.Sync;

/// <summary>
/// Steuert, welcher Sync beim Programmstart aktiviert wird,
/// Graph (Entra-ID) oder Outlook (Desktop).<br/>
/// <br/>
/// Graph hat Vorrang, wenn GlobalConfig konfiguriert ist UND
/// Graph erreichbar ist. Andernfalls Fallback auf Outlook.
/// </summary>
public class SyncAppointmentMasterController : Elledex.Module.Win.Controllers.BaseControllers.MainWinWindowController
{
    /// <summary>
    /// Static so that only one hourly timer exists across instances; the handler is always removed
    /// before it is added again.
    /// </summary>
    private static readonly Timer timer = new();
    private static Appointment365SyncWorkerController? _graphCtrl;
    private static OutlookSyncWorkerController? _outlookCtrl;

    /// <summary>
    /// Syncstart
    /// </summary>
    public static DateTime SyncStart => DateTime.Now.AddMonths(-3);
    /// <summary>
    /// Syncend
    /// </summary>
    public static DateTime SyncEnd => DateTime.Now.AddMonths(6);


    private SimpleAction StartCalendarSync;

    public static SyncAppointmentMasterController? Instance { get; private set; } = null;

    public SyncAppointmentMasterController()
    {
        StartCalendarSync = new(this, GetType().Name + ".StartCalendarSync", "Sync") { Caption = "Kalender synchronisieren" };

        StartCalendarSync.Execute += StartCalendarSync_Execute;
    }

    protected override void OnActivated()
    {
        base.OnActivated();

        // The last activated instance is used by the static write-back helper.
        Instance = this;
        // Not awaited; the first sync runs while the window continues to open.
        RunSyncAsync();
        InitTimer();
    }

    protected override void OnDeactivated()
    {
        // Cleared only if no newer instance has already replaced it.
        if (ReferenceEquals(Instance, this)) Instance = null;
        timer.Enabled = false;
        timer.Elapsed -= Timer_Elapsed;
        base.OnDeactivated();
    }

    private void InitTimer()
    {
        // Disable and unsubscribe first so that reactivating never attaches the handler twice.
        timer.Enabled = false;
        timer.Elapsed -= Timer_Elapsed;
        // 60 minutes means 3,600,000 ms.
        timer.Interval = TimeSpan.FromMinutes(60).TotalMilliseconds;
        timer.Elapsed += Timer_Elapsed;
        timer.Enabled = true;
    }

    private void Timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // Runs on a timer thread, not the UI thread.
        RunSyncAsync();
    }

    private void StartCalendarSync_Execute(object? sender, SimpleActionExecuteEventArgs e)
    {
        RunSyncAsync();
    }

    private async Task RunSyncAsync()
    {
        // The Outlook flag is checked below; this flag turns off both paths.
        if (GlobalConfig.Instance.DisableO365CalenderSync) return;

        // Graph hat Vorrang: konfiguriert + erreichbar
        if (await GraphIsAvailableAsync())
        {
            _graphCtrl = Frame.GetController<Appointment365SyncWorkerController>();
            // Only one worker is remembered, so write-backs go to the source used by the last
            // sync.
            _outlookCtrl = null;
            _graphCtrl?.StartWorker();
        }
        else if (GlobalConfig.Instance.EnableOutlookCalendarSync)
        {
            // Fallback auf Outlook
            _outlookCtrl = Frame.GetController<OutlookSyncWorkerController>();
            _graphCtrl = null;
            _outlookCtrl?.StartWorker();
        }
    }

    /// <summary>
    /// Gibt zurück, ob Microsoft Graph konfiguriert und erreichbar ist.<br/>
    /// Kriterien: Entra-ID-Auth aktiv, ClientId/Instance/TenantId gesetzt,
    /// kein Deaktivieren-Flag. Keine Netzwerkprüfung, bewusst einfach gehalten.
    /// </summary>
    private Task<bool> GraphIsAvailableAsync()
    {
        bool available = GlobalConfig.Instance.UseEntraIDAuthentication
            && !GlobalConfig.Instance.EntraIDClientId.IsEmptyOrWhiteSpace()
            && !GlobalConfig.Instance.EntraIDInstance.IsEmptyOrWhiteSpace()
            && !GlobalConfig.Instance.EntraIDTenantId.IsEmptyOrWhiteSpace()
            && !GlobalConfig.Instance.DisableO365CalenderSync;

        // Synchronous and never checks the network; the Task only keeps an async signature.
        return Task.FromResult(available);
    }

    /// <summary>
    /// Schreibt eine Änderung am Appointment zurück in den vorhandenen Sync-Worker
    /// (Graph oder Outlook). Externer Einstiegspunkt für SchedulerNoteSave/Delete.
    /// </summary>
    public void WriteBackAppointment(DevExpress.XtraScheduler.Appointment appt, string? foreignID, string? foreignCalenderID = null)
    {
        if (foreignID.IsEmptyOrWhiteSpace()) return;

        // Before any sync has picked a worker, the target is chosen from the current
        // configuration.
        if (_graphCtrl != null)
            _graphCtrl.UpdateGraphEventFromScheduler(appt, foreignID, foreignCalenderID);
        else if (_outlookCtrl != null)
            _outlookCtrl.UpdateOutlookEventFromScheduler(appt, foreignID);
        else if (GraphIsAvailableAsync().Result)
            Frame.GetController<Appointment365SyncWorkerController>()?.UpdateGraphEventFromScheduler(appt, foreignID, foreignCalenderID);
        else
            Frame.GetController<OutlookSyncWorkerController>()?.UpdateOutlookEventFromScheduler(appt, foreignID);
    }

    /// <summary>
    /// Statischer Helfer für Editor-Code ohne Controller-Zugriff.
    /// </summary>
    public static void WriteBackFromEditor(DevExpress.XtraScheduler.Appointment appt, string? foreignID, string? foreignCalenderID = null)
    {
        if (foreignID.IsEmptyOrWhiteSpace() || appt == null) return;
        Instance?.WriteBackAppointment(appt, foreignID, foreignCalenderID);
    }
}
