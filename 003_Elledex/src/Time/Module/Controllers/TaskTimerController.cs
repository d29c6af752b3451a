/*
 * Tracks working time on a task's detail view with a start/stop timer that becomes an appointment,
 * plus a pause toggle whose total pause time is stored as a billing difference. Starting creates
 * the appointment in its own object space and registers this controller in a static store keyed by
 * task Oid, so other code can look up the running timer. Stopping first ends any running pause and
 * commits the task, then opens a modal dialog for the appointment. Accepting the dialog commits it
 * and links it to the task through a new TaskEntry, while cancelling throws it away. A timer can
 * also start on its own when task presets or the global config ask for it.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.BusinessObjects;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using Task = System.Threading.Tasks.Task;
using BusinessObjects = Elledex.Module.BusinessObjects;
using Activity = Elledex.Module.BusinessObjects.MasterData.Activity;

namespace Elledex.Time.Module.Controllers;

public class TaskTimerController: BusinessObjectDetailViewController<BusinessObjects.Task>
{
    public TaskTimerController()
    {
        TimerStart = new SimpleAction(this, this.GetActionID(nameof(TimerStart)), PredefinedCategory.Edit)
        {
            Caption = STR_Timer_Start_Caption,
        };
        TimerStart.ImageName = STR_Timer_Start;
        TimerStart.Execute += TimerStart_Execute;

        TimerPause = new SimpleAction(this, this.GetActionID(nameof(TimerPause)), PredefinedCategory.Edit)
        {
            Caption = STR_Timer_Pause_Caption,
        };
        TimerPause.ImageName = STR_Timer_Pause;
        // The pause action stays hidden until a timer exists; the start path shows it and the stop
        // path hides it again.
        TimerPause.Active[string.Empty] = false;
        TimerPause.Execute += TimerPause_Execute;
    }
    public bool TimerAutoStart { get; set; }

    #region Timer

    public const string STR_Timer_Start = "Timer_Start";
    public const string STR_Timer_Start_Caption = "Timer";
    private const string STR_Timer_Stop = "Timer_Stop";
    public const string STR_Timer_Pause = "Timer_Pause";
    public const string STR_Timer_Pause_Caption = "Timer pausieren";
    private const string STR_Timer_Pause_Caption_Resume = "Timer fortsetzen";

    public event EventHandler<BusinessObjects.Appointment> CurrentTimerChanged;

    /// <summary>
    /// Not reset between pauses in one timer session, so its elapsed time is the total of all
    /// pauses so far; only the stop path resets it.
    /// </summary>
    Stopwatch swPause = new Stopwatch();
    /// <summary>
    /// Counts only running time: pausing stops it, and resuming restarts it without a reset, so the
    /// time carries on.
    /// </summary>
    Stopwatch swTimer = new Stopwatch();
    BusinessObjects.Appointment timer;
    /// <summary>
    /// Separate object space that owns the running appointment; the view's own space is not used
    /// for it until the dialog is accepted.
    /// </summary>
    IObjectSpace os;
    /// <summary>
    /// Shared by every controller instance and guarded by a lock, mapping a task Oid to the
    /// controller whose timer runs for that task.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<System.Guid, TaskTimerController> timerStore = new();
    public SimpleAction TimerPause;
    public SimpleAction TimerStart;
    private IDisposable visualTimer;
    private Action<string> setTimerText;
    private bool isWebApp;

    protected override void OnActivated()
    {
        base.OnActivated();
        // When the time module is not active for this controller, nothing starts and no change
        // handler is attached.
        if (this.SetActive<TimeModule>() == false)
        {
            return;
        }

        TryStartByTimerAutoStart();

        if (CurrentObject.IsNotNull())
        {
            // Edits to index, subject or contact fields run the auto-start check again, because
            // presets on the index values can turn auto-start on.
            CurrentObject.Changed += CurrentObjectProperty_Changed;
        }
  }

    protected override void OnCurrentObjectChanged(DevExpress.ExpressApp.DetailView view, CurrentObjectChangedEventArgs<BusinessObjects.Task> args)
    {
        base.OnCurrentObjectChanged(view, args);
        if (this.SetActive<TimeModule>() == false)
        {
            return;
        }

        TryStartByTimerAutoStart();

        if (CurrentObject.IsNotNull())
        {
            CurrentObject.Changed += CurrentObjectProperty_Changed;
        }
    }

    protected override void OnDeactivated()
    {
        try
        {
            if (CurrentObject.IsNotNull())
            {
                CurrentObject.Changed -= CurrentObjectProperty_Changed;
            }

            // Leaving the view with a running timer goes through the stop path when at least one
            // minute has elapsed or billing text was entered, so the appointment dialog is offered
            // and the time is not silently lost.
            if (timer.IsNotNull() && CurrentObject.Subject.IsNotEmpty())
            {
                if (swTimer.IsNotNull())
                {
                    if (swTimer.Elapsed.TotalMinutes >= 1 || timer.BillingText.IsNotEmpty())
                    {
                        TimerStart.DoExecute();
                    }
                }
            }
            StopVisualTimer();
            CleanupTimerStore();
            os?.Dispose();
        }
        catch (Exception x)
        {
            x.Save();
        }

        base.OnDeactivated();
    }
    public void OnCurrentTimerChanged(BusinessObjects.Appointment timer)
    {
        // The object space is passed as sender, so listeners can use it to work with the
        // appointment; it is null after the timer has ended.
        CurrentTimerChanged?.Invoke(os, timer);
    }
    #region Timer Actions

    private void TimerPause_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        try
        {
            if (swPause.IsRunning)
            {
                swPause.Stop();
                // Pauses shorter than a minute leave the billing difference as it is. Because the
                // pause stopwatch adds up, the value set here covers every pause so far, rounded
                // half away from zero: 2.5 minutes gives 3.
                if (swPause.Elapsed.TotalMinutes >= 1)
                {
                    timer.BillingDifference = Math.Round(swPause.Elapsed.TotalMinutes, 0, MidpointRounding.AwayFromZero).Minutes();
                }

                TimerPause.Caption = STR_Timer_Pause_Caption;
                StartVisualTimer();
            }
            else
            {
                // Only stops the running stopwatch without resetting it, so resuming through
                // StartVisualTimer goes on from the same elapsed time.
                swTimer.Stop();
                visualTimer?.Dispose();
                swPause.Start();
                TimerPause.Caption = STR_Timer_Pause_Caption_Resume;
            }
        }
        catch (Exception x)
        {
            x.ShowAndThrowUserFriendlyException();
        }
    }

    private void TimerStart_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        try
        {
            try
            {
                // Reading a property of the held appointment checks that it can still be used; if
                // the read throws, the timer counts as gone and a new one is started.
                var tmp = timer?.BillingDifferenceMinutes;
            }
            catch
            {
                timer = null;
            }

            if (timer.IsNull())
            {
                TimerStart.ImageName = STR_Timer_Stop;
                os = Application.CreateObjectSpace(typeof(BusinessObjects.Appointment));

                timer = os.CreateObject<BusinessObjects.Appointment>();
                // The task and user are fetched into the timer's own object space, because the
                // appointment lives there.
                var objTask = os.GetObject(CurrentObject);
                timer.InitTimer(objTask, os.GetObject(Application.Security.User as ApplicationUser));
                if (timer.Activity.IsNull())
                {
                    timer.Activity = os.FirstOrDefault<Activity>(x => x.IsDefault);
                }


                // TryAdd leaves any earlier entry for this task in place, so a second controller
                // on the same task does not replace the first one's timer.
                lock (timerStore) timerStore.TryAdd(CurrentObject.Oid, this);
                OnCurrentTimerChanged(timer);

                TimerPause.Active[string.Empty] = true;
                StartVisualTimer();
            }
            else
            {
                TimerStart.ImageName = STR_Timer_Start;
                if (swPause.IsRunning)
                {
                    // A running pause is ended through the pause action, which records the billing
                    // difference before the pause stopwatch is reset.
                    TimerPause.DoExecute();
                }

                swPause.Reset();

                TimerPause.Active[string.Empty] = false;

                StopVisualTimer();

                // Saves the task's pending edits before the appointment dialog opens.
                View.ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, Frame!);

                // A timer that started on its own is dropped without a dialog when it ran less
                // than a minute and has no billing text. Both times are cut to whole minutes:
                // started 10:15, now 10:15:40 gives 10:15, a difference of 0.
                if (TimerAutoStart == true && (DateTime.Now.Date.AddMinutes((int)DateTime.Now.TimeOfDay.TotalMinutes) - timer.StartOn).TotalMinutes < 1 && timer.BillingText.IsEmpty())
                {
                    TimerAutoStart = false;
                    CleanupTimerStore();
                    timer = null;
                    os.Dispose();
                    os = null;
                    return;
                }

                timer.SetTask(os.GetObject(CurrentObject));
                // The end time is cut to the whole minute, in the same way as the comparison
                // above.
                timer.EndOn = DateTime.Now.Date.AddMinutes((int)DateTime.Now.TimeOfDay.TotalMinutes);
                e.ShowViewParameters.CreatedView = Application.CreateDetailView(os, "Appointment_Timer_DetailView", true, timer);
                e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
                e.ShowViewParameters.Context = TemplateContext.PopupWindow;

                e.ShowViewParameters.Controllers.RemoveWhere(x => x.Name.ContainsEquivalenceTo("DockPanel"));

                var dialogController = Application.CreateController<DialogController>();
                // Saving is left to SaveTimer, so a failed validation can keep the dialog open and
                // the task entry is only created after the appointment is stored.
                dialogController.SaveOnAccept = false;
                dialogController.Accepting += SaveTimer;
                dialogController.Cancelling += CancelTimer;

                e.ShowViewParameters.Controllers.Add(dialogController);
            }
        }
        catch (Exception x)
        {
            x.ShowAndThrowUserFriendlyException();
        }
    }

    #endregion Timer Actions

    #region Timer dialog events

    private void SaveTimer(object sender, DialogControllerAcceptingEventArgs e)
    {
        try
        {
            try
            {
                // A validation failure is recorded and the accept is cancelled, so the dialog
                // stays open for corrections while the timer state is kept.
                os.CommitChanges();
            }
            catch (ValidationException x)
            {
                x.Save();

                e.Cancel = true;
                return;
            }

            var taskEntry = View.ObjectSpace.CreateObject<TaskEntry>();

            // The appointment was just committed in the timer's space, so it is fetched again into
            // the view's space before the task entry refers to it.
            taskEntry.Appointment = View.ObjectSpace.GetObject(timer);
            CurrentObject.Entries.Add(taskEntry);
            taskEntry.Task = CurrentObject;

            View.ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, Frame!);

            CleanupTimerStore();

            timer = null;
            os.Dispose();
            os = null;
        }
        catch (Exception x)
        {
            x.ShowAndThrowUserFriendlyException();
        }
    }

    private void CancelTimer(object sender, EventArgs e)
    {
        try
        {
            StopVisualTimer();
            // Drops the unsaved appointment from the timer space's change list before that space
            // is disposed.
            os?.RemoveFromModifiedObjects(timer);
            CleanupTimerStore();

            timer = null;
            os?.Dispose();
            os = null;
        }
        catch (Exception x)
        {
            x.ShowAndThrowUserFriendlyException();
        }
    }

    #endregion Timer dialog events

    #region Check & Start Timer

    private void TryStartByTimerAutoStart()
    {
        try
        {
            if (CurrentObject.IsNull())
            {
                return;
            }

            // While a timer exists, nothing happens, so repeated triggers cannot start a second
            // timer. Otherwise the setting is read again each time.
            if (timer.IsNull())
            {
                TimerAutoStart = LoadTimerSettings();
                // Completed tasks never auto-start a timer.
                if (this.TimerAutoStart == true && CurrentObject.Status != TaskStatus.Completed)
                {
                    this.TimerStart.DoExecute();
                }
            }
        }
        catch (Exception x)
        {
            x.ShowAndThrowUserFriendlyException("Es gab ein Problem beim autom. Start des Timers. Bitte starten Sie ihn manuell.");
        }
    }

    private void CurrentObjectProperty_Changed(object sender, ObjectChangeEventArgs e)
    {
        if (e.PropertyName.EqualsAny(nameof(BusinessObjects.Task.Index1), nameof(BusinessObjects.Task.Index2), nameof(BusinessObjects.Task.Index3), nameof(BusinessObjects.Task.Index4), nameof(BusinessObjects.Task.Index5), nameof(BusinessObjects.Task.Index6), nameof(BusinessObjects.Task.Subject), nameof(BusinessObjects.Task.Contact)))
        {
            TryStartByTimerAutoStart();
        }
    }

    bool LoadTimerSettings()
    {
        try
        {
            // The result is true as soon as any of the six index values has a preset with
            // AutoStartTimer set to true; null indexes, presets or flags are skipped. Only when
            // none is true does the global setting decide.
            if (CurrentObject is not null && EnumerableExtensions.IgnoreNulls(new bool?[]{
            CurrentObject.Index1?.Presets?.AutoStartTimer, CurrentObject.Index2?.Presets?.AutoStartTimer, CurrentObject.Index3?.Presets?.AutoStartTimer, CurrentObject.Index4?.Presets?.AutoStartTimer,
            CurrentObject.Index5?.Presets?.AutoStartTimer, CurrentObject.Index6?.Presets?.AutoStartTimer }).Any((x) => x == true))
            {
                return true;
            }

            bool ret = false;

            // When the global config cannot be read, auto-start is treated as off.
            try
            {
                ret = BusinessObjects.Config.GlobalConfig.Instance.TimerAutoStart;
            }
            catch
            {
            }
            return ret;
        }
        catch (Exception x)
        {
            x.Save();
            return false;
        }
    }

    #endregion Check & Start Timer

    #region VisualTimer

    /// <summary>
    /// Because this method is async void, the caller goes on before the title setter is ready, and
    /// exceptions are only saved. The stopwatch starts once that wait is over.
    /// </summary>
    private async void StartVisualTimer()
    {
        try
        {
            if (visualTimer.IsNotNull())
            {
                visualTimer.Dispose();
            }

            await InitSetTimerTextAction();

            swTimer.Start();
            // Ticks once a second on the UI synchronization context, so the form title and caption
            // can be changed from the callback. Example: 1 h 2 min 5 s shows as "01:02:05 - "
            // followed by the subject.
            visualTimer = Observable.Interval(TimeSpan.FromSeconds(1))
              .ObserveOn(AsyncOperationManager.SynchronizationContext)
              .Subscribe(x =>
              {
                  var timeElapsed = swTimer.Elapsed;
                  var t = timeElapsed.ToString(@"hh\:mm\:ss");
                  setTimerText?.Invoke(t + " - " + CurrentObject?.Subject);
                  if (!isWebApp) TimerStart.Caption = "Timer " + t;
              });
        }
        catch (Exception x)
        {
            x.Save();
        }
    }

    private async Task InitSetTimerTextAction()
    {
        try
        {
            // Once a title setter exists it is reused. On the web it stays null, so this detection
            // runs again on every call.
            if (setTimerText.IsNotNull())
            {
                return;
            }

            // Almost WinForms-specific / Title changing based on type comparison is a bad practice and is not portable
            dynamic form = Frame.Template;
            var formType = form.GetType() as Type;
            // A template whose type is outside the DevExpress.ExpressApp.Win namespace counts as
            // web, where no title setter is set up and the caption is left alone.
            isWebApp = !formType.FullName.StartsWith("DevExpress.ExpressApp.Win");
            if (!isWebApp)
            {
                var counter = 0;
                // Waits up to 20 × 100 ms = 2 s for the window handle to exist before its title is
                // changed; after that, it goes on anyway.
                while (form.IsHandleCreated == false && counter < 20)
                {
                    counter++;
                    await Task.Delay(100);
                }

                setTimerText = x => form.Text = x;
            }
        }
        catch (Exception x)
        {
            x.ShowAndThrowUserFriendlyException();
        }
    }

    private void StopVisualTimer()
    {
        try
        {
            visualTimer?.Dispose();
            // Reset sets the running time back to zero, so the next start counts from the
            // beginning.
            swTimer.Reset();
            // Puts the plain task subject back in the window title.
            setTimerText?.Invoke(CurrentObject?.Subject);
            if (!isWebApp) TimerStart.Caption = STR_Timer_Start_Caption;
        }
        catch (Exception x)
        {
            x.Save();
        }
    }

    #endregion VisualTimer

    #region Statics
    private void CleanupTimerStore()
    {
        // Both the appointment's task and the current object are removed, which covers the case
        // where the timer's task is not the task now shown.
        if (timer?.Task?.Oid != null)
        {
            lock (timerStore) timerStore.Remove(timer.Task.Oid);
        }

        if (CurrentObject?.Oid != null)
        {
            lock (timerStore) timerStore.Remove(CurrentObject.Oid);
        }

        // Tells listeners that no timer is running any more.
        OnCurrentTimerChanged(null);
    }

    public static BusinessObjects.Appointment GetCurrentTimer(Guid currentTaskOid)
    {
        try
        {
            TaskTimerController ctrl;
            // Returns the appointment of whichever controller registered this task, or null if no
            // timer runs for it.
            lock (timerStore) timerStore.TryGetValue(currentTaskOid, out ctrl);
            return ctrl?.timer;
        }
        catch (Exception x)
        {
            x.ShowAndThrowUserFriendlyException();
        }
        return null;
    }

    public static IObjectSpace GetCurrentTimerObjectSpace(Guid currentTaskOid)
    {
        try
        {
            TaskTimerController ctrl;
            // Gives the object space that holds that appointment, so callers can change it in the
            // same space.
            lock (timerStore) timerStore.TryGetValue(currentTaskOid, out ctrl);
            return ctrl?.os;
        }
        catch (Exception x)
        {
            x.ShowAndThrowUserFriendlyException();
        }
        return null;
    }
    #endregion
    #endregion Timer

}
