/*
 * Tests the time-tracking module inside the full WinForms application: task timers, appointment
 * billing status, list filters, time record lists, billing text templates and report registration
 * by the module updater. One TimeTrackingApp fixture starts the application with TimeWinModule and
 * installs a strategy that gives each window a form and records every shown window, so each test
 * reads a newly opened dialog from the end of that list. Show, OpenTask and NewAppointment build
 * the views and data, and most tests close their window at the end because the application is
 * shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Templates;
using DevExpress.ExpressApp.Win;
using DevExpress.Persistent.BaseImpl;
using Elledex.Extensions;
using Elledex.Module;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Time.Module;
using Elledex.Time.Module.Controllers;
using Elledex.Time.Module.Win;
using Xunit;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

/// <summary>The application as Program builds it, with TimeWinModule added as the licence branch of ApplicationBuilder
/// adds it (builder.Modules.Add&lt;TimeWinModule&gt;()): the tests start behind the licence check.</summary>
public sealed class TimeTrackingApp : IDisposable
{
    public WinApplication App { get; }
    public TimeTrackingStrategy Strategy { get; }
    public TimeTrackingApp()
    {
        App = ElledexStart.Start("TimeTrackingTests", app => app.Modules.Add<TimeWinModule>());
        // ElledexWindowsFormsModule.Setup sets the product's strategy; the tests use it without modal dialogs.
        App.ShowViewStrategy = Strategy = new TimeTrackingStrategy(App);
        // As WinApplication.Start after the logon: the main window and its form (not shown).
        Strategy.ShowStartupWindow();
    }
    public void Dispose()
    {
        // Every form the strategy created is disposed before the main form and the application
        // itself.
        foreach (var f in Strategy.Forms) f.Dispose();
        Strategy.MainForm?.Dispose();
        App.Dispose();
    }
}

/// <summary>The product's strategy; its windows get their forms as the host makes them; modal ones are not shown (a
/// modal dialog would wait for a user).</summary>
public sealed class TimeTrackingStrategy : Elledex.Module.Win.MdiShowViewStrategyElledex
{
    public TimeTrackingStrategy(XafApplication application) : base(application) { }
    public List<XafWindowForm> Forms { get; } = new List<XafWindowForm>();
    public List<Window> Shown { get; } = new List<Window>();
    /// <summary>
    /// Every window, modal or not, gets a form and is added to Shown; modal ones are never
    /// displayed, so a test reaches such a dialog through Shown and accepts or cancels it itself.
    /// </summary>
    protected override void ShowViewInWindow(Window window, bool isModal)
    {
        var form = new XafWindowForm((WinWindow)window, false);
        Forms.Add(form);
        if (!isModal) form.Show();
        Shown.Add(window);
    }
}

public class TimeTrackingTests : IClassFixture<TimeTrackingApp>
{
    readonly WinApplication app;
    readonly TimeTrackingStrategy strategy;
    public TimeTrackingTests(TimeTrackingApp fixture) { app = fixture.App; strategy = fixture.Strategy; }

    /// <summary>
    /// Compares the Shown count before and after, so a view the strategy did not open fails with
    /// its view id; the newest window is returned.
    /// </summary>
    Window Show(View view)
    {
        var before = strategy.Shown.Count;
        app.ShowViewStrategy.ShowView(new ShowViewParameters(view) { TargetWindow = TargetWindow.NewWindow }, new ShowViewSource(app.MainWindow, null));
        Assert.True(strategy.Shown.Count > before, "not shown: " + view.Id);
        return strategy.Shown.Last();
    }
    Window OpenTask(string subject, Action<IObjectSpace, Task> init = null)
    {
        // The task is committed before its detail view opens; init runs first so related objects
        // are saved in the same commit.
        var os = app.CreateObjectSpace(typeof(Task));
        var task = os.CreateObject<Task>();
        task.Subject = subject;
        init?.Invoke(os, task);
        os.CommitChanges();
        return Show(app.CreateDetailView(os, task));
    }
    /// <summary>
    /// Every appointment lasts 30 minutes from startOn and is Open unless a status is given; it is
    /// not committed here.
    /// </summary>
    Appointment NewAppointment(IObjectSpace os, string subject, DateTime startOn, AppointmentBillingStatus status = AppointmentBillingStatus.Open)
    {
        var a = os.CreateObject<Appointment>();
        a.Subject = subject;
        a.StartOn = startOn;
        a.EndOn = startOn.AddMinutes(30);
        a.BillingStatus = status;
        return a;
    }
    // Waits with the message loop running, as in the program (the timer's ticks are posted to the UI thread).
    [Fact]
    public void TaskTimerRunsPausesAndBooksTheAppointmentWithItsTaskEntry()
    {
        var window = OpenTask("Timer-Vorgang");
        var task = (Task)window.View.CurrentObject;
        var timer = window.GetController<TaskTimerController>();
        var nested = app.CreateNestedFrame(null, TemplateContext.NestedFrame);
        nested.GetController<MasterFrameController>().MasterFrame = window;
        // Builds the task's Entries list in a nested frame whose master is the task window, as in
        // the detail view, so the nested timer controller can pass clicks to the task's
        // controller.
        nested.SetView(app.CreateListView("Task_Entries_ListView", app.CreatePropertyCollectionSource(window.View.ObjectSpace, typeof(Task), task, window.View.ObjectTypeInfo.FindMember(nameof(Task.Entries)), "Task_Entries_ListView"), false));
        var nestedTimer = nested.GetController<TaskEntryTimerController>();
        Assert.True(timer.Active && nestedTimer.Active);

        // The nested list's "Timer" passes the click on to the task's controller.
        nestedTimer.Actions.OfType<SimpleAction>().Single(a => a.Caption == "Timer").DoExecute();
        // The running timer is found by the task's key through a static lookup, not through the
        // controller.
        Assert.NotNull(TaskTimerController.GetCurrentTimer(task.Oid));
        Assert.True(timer.TimerPause.Active);
        timer.TimerPause.DoExecute();
        // Pausing flips the caption, and the nested list's pause action shows the same caption, so
        // both stay in step.
        Assert.Equal("Timer fortsetzen", timer.TimerPause.Caption);
        Assert.Equal("Timer fortsetzen", nestedTimer.Actions.Single(a => a.Id.EndsWith("TimerPause")).Caption);
        timer.TimerPause.DoExecute();
        Assert.Equal("Timer pausieren", timer.TimerPause.Caption);

        // Stop: the appointment timer view opens in a modal dialog; OK books the appointment and its task entry.
        timer.TimerStart.DoExecute();
        // The booking dialog is the last shown window; it was not displayed, so accepting it is
        // left to the test.
        var dialog = strategy.Shown.Last();
        Assert.Equal(Appointment.Timer_DetailView, dialog.View.Id);
        Assert.Equal("Timer", timer.TimerStart.Caption);
        dialog.GetController<DialogController>().AcceptAction.DoExecute();
        // After OK the timer is gone and exactly one entry, linked to a new appointment named
        // after the task subject, is in the task.
        Assert.Null(TaskTimerController.GetCurrentTimer(task.Oid));
        var entry = Assert.Single(task.Entries);
        Assert.Equal("Timer-Vorgang", entry.Appointment.Subject);
        Assert.True(entry.Appointment.EndOn >= entry.Appointment.StartOn);
        Assert.Equal(AppointmentBillingStatus.Open, entry.Appointment.BillingStatus);
        // A fresh object space checks that the entry was committed, not just added in memory.
        using var check = app.CreateObjectSpace(typeof(Task));
        Assert.Single(check.GetObjectByKey<Task>(task.Oid).Entries);
        nested.Dispose();
        window.Close();
    }

    [Fact]
    public void TimerAutoStartsFromGlobalConfigOrIndexPresetAndLeavingTheViewStopsIt()
    {
        // Global setting: the timer starts when the task opens; leaving at once (under a minute, no text) drops it.
        GlobalConfig.Instance.TimerAutoStart = true;
        Window window;
        // The global flag is reset in finally, so a failed open cannot leave auto start on for
        // other tests sharing the fixture.
        try { window = OpenTask("Auto global"); }
        finally { GlobalConfig.Instance.TimerAutoStart = false; }
        var task = (Task)window.View.CurrentObject;
        Assert.NotNull(TaskTimerController.GetCurrentTimer(task.Oid));
        // Records the count so the assertion below proves that closing opened no booking dialog.
        var shown = strategy.Shown.Count;
        window.Close();
        Assert.Null(TaskTimerController.GetCurrentTimer(task.Oid));
        Assert.Equal(shown, strategy.Shown.Count);

        // Index preset: with a billing text, leaving the view stops the timer into the booking dialog.
        window = OpenTask("Auto preset", (os, t) =>
        {
            // With the global flag off again, auto start here comes from an Index1Presets row with
            // AutoStartTimer set for the task's Index1.
            t.Index1 = os.CreateObject<Index1>();
            var preset = os.CreateObject<Index1Presets>();
            preset.Index1 = t.Index1;
            preset.AutoStartTimer = true;
        });
        task = (Task)window.View.CurrentObject;
        var running = TaskTimerController.GetCurrentTimer(task.Oid);
        Assert.NotNull(running);
        // With a billing text the timer is worth booking, so closing the window opens the booking
        // dialog for this same appointment.
        running.BillingText = "Besprechung";
        window.Close();
        var dialog = strategy.Shown.Last();
        Assert.Same(running, dialog.View.CurrentObject);
        // Cancelling the dialog still clears the running timer.
        dialog.GetController<DialogController>().CancelAction.DoExecute();
        Assert.Null(TaskTimerController.GetCurrentTimer(task.Oid));
    }

    [Fact]
    public void StoppingAPausedTimerResumesItFirstAndAShortPauseIsNotBilled()
    {
        var window = OpenTask("Pause");
        var task = (Task)window.View.CurrentObject;
        var timer = window.GetController<TaskTimerController>();
        // Start, pause and stop follow one another well within a minute.
        timer.TimerStart.DoExecute();
        timer.TimerPause.DoExecute();
        timer.TimerStart.DoExecute();
        // The pause (under a minute) ended before the dialog opened and left BillingDifference at zero.
        Assert.Equal("Timer pausieren", timer.TimerPause.Caption);
        // Stop resumed the paused timer first, so the caption is back to "Timer pausieren", while
        // the pause action is inactive once the timer has stopped.
        Assert.False(timer.TimerPause.Active);
        var dialog = strategy.Shown.Last();
        Assert.Equal(TimeSpan.Zero, ((Appointment)dialog.View.CurrentObject).BillingDifference);
        dialog.GetController<DialogController>().CancelAction.DoExecute();
        Assert.Null(TaskTimerController.GetCurrentTimer(task.Oid));
        window.Close();
    }

    [Fact]
    public void BillingStatusIsSetOnTheSelectedAppointments()
    {
        var os = app.CreateObjectSpace(typeof(Appointment));
        var a1 = NewAppointment(os, "Status 1", DateTime.Today);
        var a2 = NewAppointment(os, "Status 2", DateTime.Today);
        var a3 = NewAppointment(os, "Status 3", DateTime.Today);
        os.CommitChanges();
        // The list is created as a root view, so the module's list controllers attach to it.
        var window = Show(app.CreateListView(os, typeof(Appointment), true));
        var action = (SingleChoiceAction)window.GetController<AppointmentEditListViewController>().Actions.Single(a => a.Caption == "Abrechnungsstatus");
        // The first item is the status the list sets most: approved for billing.
        Assert.Equal(AppointmentBillingStatus.Approved, action.Items[0].Data);
        // There is one item for every value of AppointmentBillingStatus, so a new enum value must
        // appear in the action too.
        Assert.Equal(Enum.GetValues(typeof(AppointmentBillingStatus)).Length, action.Items.Count);
        ((ListView)window.View).SetSelection(new[] { a1, a2 });
        // Only a1 and a2 are selected; a3 must stay Open, which a fresh object space checks below.
        action.DoExecute(action.Items.First(i => AppointmentBillingStatus.Billed.Equals(i.Data)));
        using var check = app.CreateObjectSpace(typeof(Appointment));
        Assert.Equal(AppointmentBillingStatus.Billed, check.GetObjectByKey<Appointment>(a1.Oid).BillingStatus);
        Assert.Equal(AppointmentBillingStatus.Billed, check.GetObjectByKey<Appointment>(a2.Oid).BillingStatus);
        Assert.Equal(AppointmentBillingStatus.Open, check.GetObjectByKey<Appointment>(a3.Oid).BillingStatus);
        window.Close();
    }

    [Fact]
    public void AppointmentListTogglesBetweenActiveAndAllAppointments()
    {
        var os = app.CreateObjectSpace(typeof(Appointment));
        var billed = NewAppointment(os, "Abgerechnet", DateTime.Today, AppointmentBillingStatus.Billed);
        var open = NewAppointment(os, "Offen", DateTime.Today);
        os.CommitChanges();
        var window = Show(app.CreateListView(os, typeof(Appointment), true));
        var lv = (ListView)window.View;
        var filter = window.GetController<AppointmentFilterController>();
        // The caption names the state the action switches to: the list starts with active
        // appointments only, hiding the billed one.
        Assert.Equal("Alle Termine", filter.SetFilterItemsActiveComplete.Caption);
        Assert.Contains(open, lv.CollectionSource.List.Cast<Appointment>());
        Assert.DoesNotContain(billed, lv.CollectionSource.List.Cast<Appointment>());
        filter.SetFilterItemsActiveComplete.DoExecute();
        Assert.Equal("Alle aktiven Termine", filter.SetFilterItemsActiveComplete.Caption);
        Assert.Contains(billed, lv.CollectionSource.List.Cast<Appointment>());
        filter.SetFilterItemsActiveComplete.DoExecute();
        Assert.DoesNotContain(billed, lv.CollectionSource.List.Cast<Appointment>());
        window.Close();
    }

    static (DateTime From, DateTime To) Period(ListView lv)
    {
        // Reads the "PeriodFilter" criterion as a group of binary operators and takes their
        // right-hand dates, the first as start and the second as end.
        var dates = ((GroupOperator)lv.CollectionSource.Criteria["PeriodFilter"]).Operands.Cast<BinaryOperator>()
            .Select(b => (DateTime)((OperandValue)b.RightOperand).Value).ToArray();
        return (dates[0], dates[1]);
    }

    [Fact]
    public void PeriodFiltersCoverWholeMonthsAndQuartersOnStartOn()
    {
        var os = app.CreateObjectSpace(typeof(Appointment));
        var window = Show(app.CreateListView(os, typeof(Appointment), true));
        var lv = (ListView)window.View;
        var c = window.GetController<AppointmentListViewDateFilterController>();
        // The four filters are applied in turn and each period is read right after its filter; the
        // last one applied is the last quarter.
        c.FilterCurrentMonth.DoExecute(); var month = Period(lv);
        c.FilterLastMonth.DoExecute(); var lastMonth = Period(lv);
        c.FilterCurrentQuarter.DoExecute(); var quarter = Period(lv);
        c.FilterLastQuarter.DoExecute(); var lastQuarter = Period(lv);

        // Each period runs from the first of a month to the first of the month after it (exclusive), today lies in
        // the current ones, and the previous period ends where the current one starts (across a year change too).
        Assert.Equal(1, month.From.Day);
        Assert.Equal(month.From.AddMonths(1), month.To);
        Assert.InRange(DateTime.Now, month.From, month.To);
        Assert.Equal(month.From, lastMonth.To);
        Assert.Equal(month.From.AddMonths(-1), lastMonth.From);
        Assert.Equal(1, quarter.From.Day);
        // A quarter starts in January, April, July or October: months 1, 4, 7 and 10 all leave
        // remainder 1 when divided by 3.
        Assert.Equal(1, quarter.From.Month % 3);
        Assert.Equal(quarter.From.AddMonths(3), quarter.To);
        Assert.InRange(DateTime.Now, quarter.From, quarter.To);
        Assert.Equal(quarter.From, lastQuarter.To);
        Assert.Equal(quarter.From.AddMonths(-3), lastQuarter.From);
        // A current quarter starting in January of year Y gives a last quarter starting in October
        // of Y - 1.
        Assert.Equal(quarter.From.Month == 1 ? quarter.From.Year - 1 : quarter.From.Year, lastQuarter.From.Year);

        // An appointment late on the last day of the previous quarter is in that quarter, not in the current one.
        var late = NewAppointment(os, "Quartalsende", quarter.From.AddMinutes(-1));
        var first = NewAppointment(os, "Quartalsanfang", quarter.From);
        os.CommitChanges();
        // The last-quarter filter is still applied, and the list is reloaded so the appointments
        // just committed show up.
        lv.CollectionSource.ResetCollection();
        var inLastQuarter = lv.CollectionSource.List.Cast<Appointment>().ToList();
        Assert.Contains(late, inLastQuarter);
        Assert.DoesNotContain(first, inLastQuarter);
        c.FilterCurrentQuarter.DoExecute();
        lv.CollectionSource.ResetCollection();
        Assert.Contains(first, lv.CollectionSource.List.Cast<Appointment>());
        Assert.DoesNotContain(late, lv.CollectionSource.List.Cast<Appointment>());
        window.Close();
    }

    [Fact]
    public void ShowTimeRecordsOpensTheTasksAppointmentsAndRestoresTheListFilterOnClose()
    {
        var window = OpenTask("Zeitnachweise");
        var task = (Task)window.View.CurrentObject;
        var os = window.View.ObjectSpace;
        var mine = NewAppointment(os, "Eigener", DateTime.Today);
        mine.SetTask(task);
        var other = NewAppointment(os, "Fremder", DateTime.Today);
        os.CommitChanges();
        // The model of the default appointment list gets a filter and criteria, to check that
        // showing the task's time records replaces them and closing restores both.
        var model = (IModelListView)app.FindModelView(app.GetListViewId(typeof(Appointment)));
        model.Filter = "[Subject] = 'x'";
        model.Criteria = "[Subject] Is Not Null";
        try
        {
            var controller = window.GetController<TaskShowZNsController>();
            // Runs the choice action with its task item, which opens the appointment list for this
            // task.
            controller.ShowZNs.DoExecute(controller.ShowZNSTask);
            var list = strategy.Shown.Last();
            Assert.Equal("Alle Termine", list.View.Caption);
            // While the list is open the model filter is cleared, and only the appointment linked
            // through SetTask is listed.
            Assert.Null(model.Filter);
            var shown = ((ListView)list.View).CollectionSource.List.Cast<Appointment>().Select(a => a.Oid).ToList();
            Assert.Contains(mine.Oid, shown);
            Assert.DoesNotContain(other.Oid, shown);
            // Closing the list puts the saved Filter and Criteria back on the model.
            list.Close();
            Assert.Equal("[Subject] = 'x'", model.Filter);
            Assert.Equal("[Subject] Is Not Null", model.Criteria);
        }
        finally
        {
            // The model belongs to the whole application, so the test clears its values even when
            // an assertion fails.
            model.Filter = null;
            model.Criteria = null;
            window.Close();
        }
    }

    [Fact]
    public void TextTemplateIsAppendedToTheBillingText()
    {
        var os = app.CreateObjectSpace(typeof(Appointment));
        var template = os.CreateObject<TimerTextTemplate>();
        template.Name = "Telefonat";
        template.Text = "Telefonat mit Kunde";
        var appointment = NewAppointment(os, "Text", DateTime.Today);
        appointment.BillingText = "Vorher. ";
        os.CommitChanges();
        var window = Show(app.CreateDetailView(os, appointment));
        var action = window.GetController<AppointmentTextTemplateController>().AddText;
        Assert.Equal("Textbausteine", action.Caption);
        action.DoExecute(action.Items.Single(i => i.Caption == "Telefonat"));
        // The template text is appended with no separator added; the space comes from the existing
        // text.
        Assert.Equal("Vorher. Telefonat mit Kunde", appointment.BillingText);
        window.Close();
    }

    [Fact]
    public void UpdaterRegistersTheTimeReportsAndDropsTheOldUnderscoreNames()
    {
        // Report entries are stored under the display name plus the predefined-report suffix.
        var suffix = ReportsCopyPredefinedReportsController.SuffixPredefiniedReport;
        var os = app.CreateObjectSpace(typeof(ReportDataV2));
        var old = os.CreateObject<ReportDataV2>();
        old.DisplayName = "OI1_Leistungsnachweis" + suffix;
        // An entry under the underscore name is created first, so the updater has one to remove.
        old.PredefinedReportType = typeof(OI1_Leistungsnachweis);
        os.CommitChanges();
        var module = app.Modules.FindModule<TimeModule>();
        // Runs every updater of TimeModule as after a schema update, with version 0.0 as the
        // current database version.
        foreach (var updater in module.GetModuleUpdaters(os, new Version(0, 0))) updater.UpdateDatabaseAfterUpdateSchema();
        os.CommitChanges();
        using var check = app.CreateObjectSpace(typeof(ReportDataV2));
        var reports = check.GetObjects<ReportDataV2>().Where(r => r.IsPredefined).ToList();
        // Afterwards the underscore name is gone and each hyphen name exists once, bound to
        // Appointment.
        Assert.DoesNotContain(reports, r => r.DisplayName == "OI1_Leistungsnachweis" + suffix);
        Assert.Equal(typeof(Appointment), reports.Single(r => r.DisplayName == "OI1-Leistungsnachweis" + suffix).DataType);
        Assert.Equal(typeof(Appointment), reports.Single(r => r.DisplayName == "OI2-Leistungsnachweis" + suffix).DataType);
    }
}
