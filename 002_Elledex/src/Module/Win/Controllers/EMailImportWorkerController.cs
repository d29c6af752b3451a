/*
 * Runs the monitored-folder import for all profiles in the background: 15 seconds after
 * activation, then again one hour after each run ends. The timer is static and shared. It is
 * stopped while a run is in progress and rearmed only after the run completes, so hourly runs
 * cannot overlap. The SyncRunning item on the action's Enabled list also blocks re-entry. The
 * import runs on a pool thread, and only its errors are shown, through ShowImportError.
 */
using System.Threading;
using System.Threading.Tasks;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Module.Win.Controllers.BaseControllers;
using System.Timers;


using System;
using CompuMaster.PGK.Extensions;
using DevExpress.Xpo;
using Elledex.Module.Win.Services;

namespace Elledex.Module.Win.Controllers;
public class EMailImportWorkerController : MainWinWindowController
{
    /// <summary>
    /// Not wired to a button here; StartWorker runs it through DoExecute.
    /// </summary>
    private SimpleAction EmailImportWorker;
    /// <summary>
    /// Static, so every instance shares the same timer and its Elapsed subscription.
    /// </summary>
    private static readonly System.Timers.Timer timer = new System.Timers.Timer();

    const string STR_SyncRunning_Enabled_ = "SyncRunning";
    const string STR_Controller_Active_ = "Controller active";

    public EMailImportWorkerController() : base()
    {
        // ReSharper disable once VirtualMemberCallInConstructor
        this.EmailImportWorker = new SimpleAction(this, $"{this.GetType().Name}.EmailImportWorker", "EmailImportWorker");
        this.EmailImportWorker.Execute += EMailImportWorker_Execute;
    }
    protected override async void OnActivated()
    {
        base.OnActivated();
        try
        {
            // If the base controller's CancellationToken fires during the 15-second wait, the
            // exception skips the start.
            await Task.Delay(15 * 1000, this.CancellationToken).ConfigureAwait(true);//delayed start
            this.StartWorker();
        }
        catch (OperationCanceledException) { } //nothing to do - end without running, usually caused by worker task startup process closing again
    }

    protected override void OnDeactivated()
    {
        this.SetTimerSettings(false);
        base.OnDeactivated();
    }

    public void StartWorker()
    {
        try
        {
            if (IsCancellationRequestedOrNotActive) return;
            // Clears this controller's item first, then runs only if no other Enabled or Active
            // item still blocks the action.
            this.EmailImportWorker.Active.RemoveItem(STR_Controller_Active_);
            if (this.EmailImportWorker.Enabled && this.EmailImportWorker.Active)
            {
                this.EmailImportWorker.DoExecute();
            }
        }
        catch (Exception ex)
        {
            ex.Save();
        }
    }

    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Elapsed is raised on a thread-pool thread, so the start is marshalled to the UI thread.
        this.RunInUIThread(() => this.StartWorker());
    }

    private void SetTimerSettings(bool activate)
    {
        // Always stops and unsubscribes first, so repeated calls never attach a second handler;
        // activating resets the countdown to a full hour (3,600,000 ms).
        timer.Enabled = false;
        timer.Elapsed -= this.Timer_Elapsed;
        if (activate)
        {
            timer.Interval = 1 * 60 * 60 * 1000; //Ausführung jede Stunde
            timer.Elapsed += this.Timer_Elapsed;
            timer.Enabled = true;
        }
    }

    private async void EMailImportWorker_Execute(object sender, SimpleActionExecuteEventArgs arguments)
    {
        // DoExecute can still reach here after a state change, so the flags are checked again.
        if (!this.EmailImportWorker.Enabled || !this.EmailImportWorker.Active)
            return; //End as task is disabled now

        // Keeps the action disabled until a finally block removes this item.
        this.EmailImportWorker.Enabled[STR_SyncRunning_Enabled_] = false;
        try
        {
            // Paused for the run so an hourly tick cannot start a second import alongside it.
            this.SetTimerSettings(false);

            await Task.Run(async () =>
            {
                try
                {
                    await this.DoSyncAsync().ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    error.ShowAndThrowUserFriendlyException("Fehler beim E-Mail Import");
                }
                finally
                {
                    // Action state and timer are touched on the UI thread, not the pool thread.
                    this.RunInUIThread(() =>
                    {
                        this.EmailImportWorker.Enabled.RemoveItem(STR_SyncRunning_Enabled_);
                        this.SetTimerSettings(true);
                    });
                }
            }, this.CancellationToken).ConfigureAwait(true); //Task from now in separated thread to avoid UI blocking on sync run
        }
        catch (Exception ex)
        {
            ex.Save();
        }
        finally
        {
            // Also runs if Task.Run is cancelled before its body starts, so the action is not left
            // disabled and the timer is rearmed.
            this.RunInUIThread(() =>
            {
                this.EmailImportWorker.Enabled.RemoveItem(STR_SyncRunning_Enabled_);
                this.SetTimerSettings(true);
            });
        }
    }

    private async Task DoSyncAsync()
    {
        // Lowers the priority of the pool thread that starts the import.
        System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;
        var result = await EMailImportMainWindowController.ImportFromMonitoredFolderAllProfilesAsync().ConfigureAwait(false);
        // A successful background run stays silent; only error text is reported.
        if (result.ErrorTxt.IsNotEmptyOrWhiteSpace())
        {
            this.RunInUIThread(() =>
            {
                EMailImportMainWindowController.ShowImportError(result, this.Application, "Es trat ein Fehler beim automatischen Import auf!");
            });
        }
    }
}
