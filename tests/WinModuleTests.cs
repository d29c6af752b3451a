/*
 * Drives the program's Windows Forms front end in-process through XAF. One shared fixture starts
 * the application and installs a show-view strategy that records windows instead of showing them.
 * It runs window setup with a test synchronization context, so continuations that controllers post
 * are queued rather than run. Each test creates objects in an object space, opens views with Open,
 * finds actions by caption with Action, executes them, and checks the recorded windows, the stored
 * objects or the controls. WaitFor runs the queued posts on the test thread until a result
 * appears, which lets asynchronous controller work finish. Message-box answer hooks are
 * process-wide, so each is reset in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Templates;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.Templates;
using DevExpress.XtraBars.Docking;
using Elledex.Extensions;
using Elledex.Module;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Model;
using Elledex.Module.Controllers;
using Elledex.Module.Win.Controllers;
using Elledex.Module.Win.Controllers.BaseControllers;
using Xunit;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

/// <summary>The application as Program builds it, with the product's show-view strategy and the main window as
/// WinApplication.Start makes it after the logon (its form not shown). The main window's controllers post to a queue
/// the tests run on their own thread.</summary>
public sealed class WinModuleApp : IDisposable
{
    /// <summary>
    /// Every test in the class uses this one instance, so objects, settings and recorded windows
    /// from one test are still there for the tests that run after it.
    /// </summary>
    public WinApplication App { get; }
    public WinModuleStrategy Strategy { get; }
    /// <summary>
    /// Posts made while OnUi has this queue as the current context wait here; they run only when
    /// WaitFor, or a test, calls Ui.Run on the test thread.
    /// </summary>
    internal TestThreadContext Ui { get; } = new TestThreadContext();
    public WinModuleApp()
    {
        // Starts the application the way the program does, passing the string as given.
        App = ElledexStart.Start("WinModuleTests");
        // Task lists default to the product's scheduler (which hides the task actions); the task list here is the grid.
        ((DevExpress.ExpressApp.Model.IModelListView)App.FindModelView("Task_ListView")).EditorType = typeof(DevExpress.ExpressApp.Win.Editors.GridListEditor);
        // The strategy has to be in place before the startup window is shown, so the main window
        // and every later window go through it and land in Shown.
        App.ShowViewStrategy = Strategy = new WinModuleStrategy(App);
        // Runs inside OnUi so that anything the main window's controllers post while they activate
        // goes to the test queue. The lambda returns 0 only because OnUi needs a result.
        OnUi(() => { Strategy.ShowStartupWindow(); return 0; });
    }

    /// <summary>Runs <paramref name="make"/> with the queue as the thread's context: what it makes posts there.</summary>
    public T OnUi<T>(Func<T> make)
    {
        // The caller's context and the AutoInstall flag are saved so the finally block can restore
        // both, even when make throws.
        var context = SynchronizationContext.Current;
        var autoInstall = System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall;
        // With AutoInstall off, creating a Windows Forms control inside make does not replace the
        // test queue with a WindowsFormsSynchronizationContext. Such a context would send posts to
        // a message loop that the tests never pump.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(Ui);
        try { return make(); }
        finally
        {
            // Restoring the caller's context stops code that runs after OnUi, such as assertions,
            // from posting into the test queue.
            SynchronizationContext.SetSynchronizationContext(context);
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = autoInstall;
        }
    }

    public void Dispose()
    {
        // The protocol controller is deactivated under the key "closed" before any of the windows
        // or the application it belongs to are disposed.
        App.MainWindow.GetController<IOpenProtocolController>().Active["closed"] = false;
        // The strategy only records windows, so the fixture disposes them itself, in the order
        // they were recorded.
        foreach (var w in Strategy.Shown) w.Dispose();
        // The null-conditional covers the case where the strategy never created a main form.
        Strategy.MainForm?.Dispose();
        App.Dispose();
    }
}

/// <summary>The product's strategy; windows are recorded, not shown (no forms, no modal dialogs).</summary>
public sealed class WinModuleStrategy : Elledex.Module.Win.MdiShowViewStrategyElledex
{
    /// <summary>
    /// Passes the application to the product strategy; everything except showing a window is left
    /// to the base class.
    /// </summary>
    public WinModuleStrategy(XafApplication application) : base(application) { }
    public List<Window> Shown { get; } = new List<Window>();
    /// <summary>
    /// Windows, modal or not, are appended to Shown in the order they open. Tests compare
    /// Shown.Count before and after an action, or take Shown.Last(), to find the window the action
    /// opened.
    /// </summary>
    protected override void ShowViewInWindow(Window window, bool isModal) => Shown.Add(window);
    /// <summary>
    /// Exposes the protected OnStartupWindowLoad, so a test can trigger what loading the main form
    /// does without any form.
    /// </summary>
    public void Load() => OnStartupWindowLoad();
}

/// <summary>
/// xUnit creates one WinModuleApp for this class, passes it to every test's constructor, and
/// disposes it after the last test.
/// </summary>
public class WinModuleTests : IClassFixture<WinModuleApp>
{
    readonly WinModuleApp f;
    readonly WinApplication app;
    public WinModuleTests(WinModuleApp fixture) { f = fixture; app = fixture.App; }

    /// <summary>
    /// Calls get until it returns non-null, sleeping 50 ms between tries and running the queued
    /// posts after each sleep. The test fails once the deadline has passed. With the default of 30
    /// seconds this means up to about 600 polls.
    /// </summary>
    T WaitFor<T>(Func<T> get, int seconds = 30) where T : class
    {
        var end = DateTime.Now.AddSeconds(seconds);
        T result;
        while ((result = get()) == null)
        {
            // The deadline is checked only after a null result. A get that succeeds on the first
            // call therefore returns at once, with no sleep and no run of the queue.
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(50);
            // The posts run with the queue as the thread's context, as on the UI thread.
            f.OnUi(() => { f.Ui.Run(); return 0; });
        }
        return result;
    }

    /// <summary>
    /// Only creates the task and sets its subject; callers decide when to commit.
    /// </summary>
    Task NewTask(IObjectSpace os, string subject)
    {
        var t = os.CreateObject<Task>();
        t.Subject = subject;
        return t;
    }

    [Fact]
    public void IOpenLinkOfASecondStartOpensTheTaskInTheRunningProgram()
    {
        Guid oid;
        // The task is committed from its own object space, so it is in the store before the second
        // process asks the running program to open it by id.
        using (var os = app.CreateObjectSpace(typeof(Task)))
        {
            oid = NewTask(os, "Link-Vorgang").Oid;
            os.CommitChanges();
        }
        // The link starts the program a second time: it hands the id to the watched folder and exits with 0.
        var exe = Path.Combine(Path.GetDirectoryName(typeof(WinModuleTests).Assembly.Location), "Elledex.Win.exe");
        // Waits until the controller reports a folder path, so the second process starts only once
        // the running program has a folder to watch.
        WaitFor(() => IOpenProtocolController.GetIOpenFolderPath());
        // Runs the program's executable under mono with the "iopen:" argument and the task's id.
        // UseShellExecute is off, so the process starts directly and its exit code can be read.
        using (var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" iopen:{oid}") { UseShellExecute = false }))
        {
            // WaitForExit returns false after 30 seconds, so a second process that hangs fails the
            // assertion instead of blocking the test.
            Assert.True(p.WaitForExit(30000));
            Assert.Equal(0, p.ExitCode);
        }
        // Polls the recorded windows for one showing this task. The null-conditionals skip windows
        // that have no view or whose current object is not a Task.
        var shown = WaitFor(() => f.Strategy.Shown.FirstOrDefault(w => (w.View?.CurrentObject as Task)?.Oid == oid));
        // A task opened through the link is shown read-only, in View edit mode.
        Assert.Equal(ViewEditMode.View, ((DetailView)shown.View).ViewEditMode);
    }
    /// <summary>
    /// Creates a view window that is not the main window, with all controllers, then sets the view.
    /// This makes the view's actions available without showing anything.
    /// </summary>
    Window Open(View view)
    {
        // The arguments ask for every registered controller (true) and a window that is not the
        // main window (false).
        var window = app.CreateWindow(TemplateContext.View, null, true, false);
        window.SetView(view);
        return window;
    }

    /// <summary>
    /// Gathers the actions of all the window's controllers. Distinct drops an action reached more
    /// than once. Single then throws when the caption matches no active, enabled action, or more
    /// than one, so a hidden, disabled or duplicated action fails the test.
    /// </summary>
    static T Action<T>(Window window, string caption) where T : ActionBase
        => window.Controllers.SelectMany(c => c.Actions).OfType<T>().Distinct().Single(a => a.Caption == caption && a.Active && a.Enabled);

    [Fact]
    public void TaskAndContactHelpersOpenPostponeCopyAndHintAtADuplicateNumber()
    {
        var os = app.CreateObjectSpace(typeof(Task));
        var contact = os.CreateObject<Contact>();
        contact.LastName = "Helfer";
        var a = NewTask(os, "Helfer A");
        a.Contact = contact;
        var b = NewTask(os, "Helfer B");
        b.Deadline = DateTime.Today.AddDays(3);
        os.CommitChanges();
        // A root list view of tasks over os; the selection set below decides which tasks the
        // actions work on.
        var list = app.CreateListView(os, typeof(Task), true);
        var window = Open(list);
        list.SetSelection(new[] { a, b });

        // "Öffnen": one window per selected task.
        var before = f.Strategy.Shown.Count;
        // Skip(before) leaves out windows recorded by earlier tests, so the assertion sees only
        // the two windows this action opened, in selection order.
        Action<SimpleAction>(window, "Öffnen").DoExecute();
        Assert.Equal(new[] { "Helfer A", "Helfer B" }, f.Strategy.Shown.Skip(before).Select(w => ((Task)w.View.CurrentObject).Subject));

        // "Fällig ändern" past B's deadline moves only A.
        var due = DateTime.Today.AddDays(5);
        // The new due date is passed as the parametrized action's value. Five days out is later
        // than B's deadline of three days, which is why only A changes.
        Action<ParametrizedAction>(window, "Fällig ändern").DoExecute(due);
        // The object space is refreshed so the assertions read what the action saved.
        os.Refresh();
        Assert.Equal(due, a.DueDate);
        Assert.NotEqual(due, b.DueDate);

        // "Kontakt öffnen" on the task.
        var taskWindow = Open(app.CreateDetailView(os, a));
        Action<SimpleAction>(taskWindow, "Kontakt öffnen").DoExecute();
        // GetObject maps the opened window's object into os, so Assert.Same compares two instances
        // from the same object space.
        Assert.Same(contact, os.GetObject(f.Strategy.Shown.Last().View.CurrentObject));

        // The same number twice on the contact: the hint names it after saving.
        var cos = app.CreateObjectSpace(typeof(Contact));
        // The contact is taken into a second object space, whose commit below runs the duplicate
        // check.
        var c = cos.GetObject(contact);
        var contactWindow = Open(app.CreateDetailView(cos, c));
        // The two spellings differ only in their separator, so a duplicate can only be found by
        // comparing the normalized numbers. PhoneNumber is built on the XPO session of cos.
        foreach (var n in new[] { "0221 12345", "0221-12345" })
            c.PhoneNumbers.Add(new PhoneNumber(((DevExpress.ExpressApp.Xpo.XPObjectSpace)cos).Session) { Number = n });
        string hint = null;
        // The static answer hook records caption and text instead of showing a box. It is cleared
        // in finally because it would otherwise answer boxes in later tests.
        DevExpress.XtraEditors.XtraMessageBox.Answer = (text, caption) => { hint = caption + ": " + text; return System.Windows.Forms.DialogResult.OK; };
        try { cos.CommitChanges(); }
        finally { DevExpress.XtraEditors.XtraMessageBox.Answer = null; }
        // The hint names the number in its normalized form, as ToPureNumber gives it for the first
        // spelling.
        Assert.Equal("Doppelte Telefonnummer: Diese Telefonnummer ist bei diesem Kontakt mehrfach eingetragen:\n\n" + PhoneNumber.ToPureNumber("0221 12345"), hint);

        // "Nummer kopieren" from the contact's numbers.
        var numbers = app.CreateListView(cos, typeof(PhoneNumber), true);
        var numbersWindow = Open(numbers);
        // Both numbers are selected, but the clipboard is compared with the list's current object
        // only.
        numbers.SetSelection(c.PhoneNumbers.ToList());
        Action<SimpleAction>(numbersWindow, "Nummer kopieren").DoExecute();
        Assert.Equal(((PhoneNumber)numbers.CurrentObject).Number, System.Windows.Forms.Clipboard.GetText());

        // "Aus Zwischenablage aktualisieren": a copied signature fills the e-mail address, a new number and the address.
        System.Windows.Forms.Clipboard.SetText("Max Helfer\r\nBeispielweg 1\r\n50667 Köln\r\nmax@helfer.de\r\nMobil: 0171 5551234");
        // Runs on the contact's detail window, which works on cos, so the parsed values appear on
        // c directly.
        Action<SimpleAction>(contactWindow, "Aus Zwischenablage aktualisieren").DoExecute();
        Assert.Equal("max@helfer.de", c.Email1Address);
        Assert.Equal(("Beispielweg 1", "50667", "Köln"), (c.BusinessAddress.Street, c.BusinessAddress.ZipPostal, c.BusinessAddress.City));
        // Only the end of the normalized digits is checked, so any prefix the normalization adds
        // does not matter.
        Assert.Contains(c.PhoneNumbers, n => n.PhoneType == PhoneType.Mobile && n.PureNumber.EndsWith("1715551234"));
        // Closing the windows ends the test; the fixture's application stays running for the next
        // test.
        foreach (var w in new[] { window, taskWindow, contactWindow, numbersWindow }) w.Close();
    }
    [Fact]
    public void DockPanelShowsTheContactsTasksHidesWhenTheViewClosesAndIsReset()
    {
        var os = app.CreateObjectSpace(typeof(Contact));
        var contact = os.CreateObject<Contact>();
        contact.LastName = "Dock";
        NewTask(os, "Dock 1").Contact = contact;
        NewTask(os, "Dock 2").Contact = contact;
        os.CommitChanges();
        var view = app.CreateDetailView(os, contact);
        var window = Open(view);
        // The main form holds the dock manager; panels for views are added there.
        var dock = ((IDockManagerHolder)((WinWindow)app.MainWindow).Form).DockManager;
        // Picks the visible "Vorgänge" panel whose hosted view has this contact view as its Tag.
        // v?.Tag covers panels that host no view, and Single fails if no panel or more than one
        // panel belongs to this view.
        var tasks = dock.Panels.Where(p => p.Text == "Vorgänge" && p.Visibility != DockVisibility.Hidden)
            .Select(p => ((IViewHolder)p.ControlContainer.Controls[0]).View).Single(v => v?.Tag == view);
        // Subjects are sorted before comparing, so the list's own order does not matter.
        Assert.Equal(new[] { "Dock 1", "Dock 2" }, ((ListView)tasks).CollectionSource.List.Cast<Task>().Select(t => t.Subject).OrderBy(x => x));

        // The view closes: the panels registered for views are hidden; "Registerkarten zurücksetzen" removes them.
        view.Close();
        // The view is closed first, then its window; the assertion below checks the panels after
        // both.
        window.Close();
        // Every panel of the dock manager is checked, not only this test's panel: none may stay
        // visible.
        Assert.All(dock.Panels, p => Assert.Equal(DockVisibility.Hidden, p.Visibility));
        // The reset action belongs to the main window, which is why app.MainWindow is cast to
        // Window.
        Action<SimpleAction>((Window)app.MainWindow, "Registerkarten zurücksetzen").DoExecute();
        Assert.Empty(dock.Panels);
    }
    [Fact]
    public void PreviewPanelShowsTheEntrysFileByTypeAndEmptiesForAMissingOne()
    {
        // A new folder name on each run keeps the files apart from earlier runs.
        var dir = Path.Combine(Path.GetTempPath(), "preview-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "brief.html"), "<html><body>Hallo Vorschau</body></html>");
        // The file holds only a PDF header; the test checks only that a PdfViewer is chosen for
        // it.
        File.WriteAllText(Path.Combine(dir, "rechnung.pdf"), "%PDF-1.4");
        // A mail whose body is HTML, with headers and body separated by an empty line.
        File.WriteAllText(Path.Combine(dir, "mail.eml"), "From: a@example.com\r\nTo: b@example.com\r\nSubject: Gruss\r\nMIME-Version: 1.0\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<html><body>Hallo aus der Mail</body></html>\r\n");
        var os = app.CreateObjectSpace(typeof(TaskEntry));
        var task = NewTask(os, "Vorschau");
        // Each entry belongs to the same task and gets its own Document, whose full path points
        // into the folder.
        TaskEntry Entry(string name)
        {
            var e = os.CreateObject<TaskEntry>();
            e.Task = task;
            e.File = os.CreateObject<Document>();
            e.File.FullName = Path.Combine(dir, name);
            e.File.FileName = name;
            return e;
        }
        // No file named "weg.xlsx" is written, so the third entry refers to a file that does not
        // exist.
        var entries = new[] { Entry("brief.html"), Entry("rechnung.pdf"), Entry("weg.xlsx"), Entry("mail.eml") };
        os.CommitChanges();
        var list = app.CreateListView(os, typeof(TaskEntry), true);
        // The window is opened inside OnUi, so whatever its controllers post during setup goes to
        // the test queue.
        var window = f.OnUi(() => Open(list));
        // The preview panel is found by its fixed ID among the main form's dock panels.
        var panel = ((IDockManagerHolder)((WinWindow)app.MainWindow).Form).DockManager.Panels.Single(p => p.ID == new Guid("2B49CC50-A3CF-4E3C-9069-E9CBFDF8DE66"));
        // The preview's controls sit in a single PanelControl inside the panel. The checks below
        // count and inspect that panel's children.
        var host = panel.ControlContainer.Controls.OfType<DevExpress.XtraEditors.PanelControl>().Single();
        // Waits for the first child of type T in the host, running the posts meanwhile, because
        // the preview builds its control asynchronously.
        T Shown<T>() where T : class => WaitFor(() => host.Controls.OfType<T>().FirstOrDefault());
        // Selected as on the UI thread: the preview's awaits come back to it.
        void Select(TaskEntry e) => f.OnUi(() => list.CurrentObject = e);

        // The auto-hidden panel shows the current entry when it slides out.
        Select(entries[0]);
        // Setting Visible inside OnUi makes any post caused by sliding the panel out go to the
        // test queue.
        f.OnUi(() => panel.Visibility = DockVisibility.Visible);
        Assert.Contains("Hallo Vorschau", Shown<DevExpress.XtraRichEdit.RichEditControl>().Text);
        Select(entries[1]);
        // Only checks that a PdfViewer appears for the PDF entry.
        Shown<DevExpress.XtraPdfViewer.PdfViewer>();
        // A missing file (its share answers): the preview is emptied, no hint.
        Select(entries[2]);
        // For the missing file, the test waits until a single control remains in the host; that
        // control must be an invisible label.
        WaitFor(() => host.Controls.Count == 1 ? host : null);
        Assert.False(host.Controls.OfType<DevExpress.XtraEditors.LabelControl>().Single().Visible);
        // A mail is extracted first (on the UI thread, waiting for the extraction) and shown as rich text.
        Select(entries[3]);
        Assert.Contains("Hallo aus der Mail", Shown<DevExpress.XtraRichEdit.RichEditControl>().Text);
        window.Close();
    }
    [Fact]
    public void WithoutAValidLicenceTheAdministratorGetsOnlyTheLicenceViewAndTheWarning()
    {
        // Fetches the licence state before the checks below read IsLhcValid.
        ElledexModule.GetLhc();
        Assert.False(ElledexModule.IsLhcValid);
        // Without a valid licence every root navigation item is hidden.
        Assert.All(app.GetModelRootNavigationItems().Items, i => Assert.False(i.Visible));
        // The startup navigation controller is inactive, so no navigation view opens at start.
        Assert.False(app.MainWindow.GetController<DevExpress.ExpressApp.Win.SystemModule.WinShowStartupNavigationItemController>().Active);

        // The main form loads: the licence record opens, then the warning (the administrator may enter a licence).
        string warning = null;
        // Records the warning instead of showing a box; cleared in finally so later tests are not
        // answered.
        DevExpress.XtraEditors.XtraMessageBox.Answer = (text, caption) => { warning = caption + ": " + text; return System.Windows.Forms.DialogResult.OK; };
        try
        {
            // Load runs inside OnUi, so a warning that comes through a post waits in the queue
            // until WaitFor runs it.
            f.OnUi(() => { f.Strategy.Load(); return 0; });
            // The licence record, a GlobalConfig, is opened by Load itself, before the warning
            // appears.
            Assert.IsType<GlobalConfig>(f.Strategy.Shown.Last().View.CurrentObject);
            WaitFor(() => warning);
        }
        finally { DevExpress.XtraEditors.XtraMessageBox.Answer = null; }
        // StartsWith, because the warning goes on after this sentence.
        Assert.StartsWith("Lizenz ungültig: Die Anzahl der aktiven Benutzer ist überschritten.", warning);
    }
    [Fact]
    public void RemindersOfATaskAreAddedComeDueArePostponedAndDismissed()
    {
        var os = app.CreateObjectSpace(typeof(Task));
        var task = NewTask(os, "Erinnerung");
        os.CommitChanges();
        var window = Open(app.CreateDetailView(os, task));

        // "Erinnerungen": the task's reminders; "Neu" adds one for the task, due a minute ago.
        Action<SimpleAction>(window, "Erinnerungen").DoExecute();
        // The reminders list is the last window recorded.
        var reminders = f.Strategy.Shown.Last();
        Action<SimpleAction>(reminders, "Neu").DoExecute();
        // Single fails unless the list holds exactly the one new reminder.
        var reminder = (TaskNotification)((ListView)reminders.View).CollectionSource.List.Cast<object>().Single();
        Assert.Same(task, os.GetObject(reminder.Task));
        // An alarm time one minute in the past makes the reminder due at once.
        reminder.AlarmTime = DateTime.Now.AddMinutes(-1);
        // Saved through the list view's own object space, which is where "Neu" created the
        // reminder.
        reminders.View.ObjectSpace.CommitChanges();

        var module = app.Modules.FindModule<DevExpress.ExpressApp.Notifications.NotificationsModule>();
        var service = module.NotificationsService;
        // Refreshes the notifications service, then returns this reminder's item, or null when it
        // is not due.
        DevExpress.ExpressApp.Notifications.INotificationItem Due()
        {
            service.Refresh();
            return service.Items.SingleOrDefault(i => i.NotificationSource is TaskNotification n && n.Oid == reminder.Oid);
        }
        // Postponed by ten minutes it is no longer due; dismissed (no repeat) it is gone.
        module.DefaultNotificationsProvider.Postpone(new[] { Due() }, TimeSpan.FromMinutes(10));
        Assert.Null(Due());
        var nos = app.CreateObjectSpace(typeof(TaskNotification));
        // A new object space reads the reminder as it was stored after the postponement.
        var postponed = nos.GetObjectByKey<TaskNotification>(reminder.Oid);
        // The nine-minute bound leaves a margin for time that passed after postponing by ten
        // minutes.
        Assert.True(postponed.IsPostponed && postponed.AlarmTime > DateTime.Now.AddMinutes(9));
        // Made due again, so Dismiss below gets an item.
        postponed.AlarmTime = DateTime.Now.AddMinutes(-1);
        nos.CommitChanges();
        module.DefaultNotificationsProvider.Dismiss(new[] { Due() });
        Assert.Null(Due());
        // Dismissing a reminder that does not repeat deletes its record.
        Assert.Null(app.CreateObjectSpace(typeof(TaskNotification)).GetObjectByKey<TaskNotification>(reminder.Oid));
        window.Close();
    }
    [Fact]
    public void RibbonLayoutFollowsTheUserSettingAndIsSwitched()
    {
        var controller = app.MainWindow.GetController<RibbonOptionsController>();
        var form = (DevExpress.XtraBars.Ribbon.RibbonForm)((WinWindow)app.MainWindow).Form;
        // Single picks this controller's action by caption; it throws if the caption is missing or
        // repeated.
        var layout = (SingleChoiceAction)controller.Actions.Single(a => a.Caption == "Ribbon Layout");
        // The selected item may be set by a post; WaitFor runs the queue until it is there.
        WaitFor(() => layout.SelectedItem);
        // A user setting of 0 maps to "Klassisch"; any other value maps to "Vereinfacht".
        Assert.Equal(app.GetUserSettings().Common.RibbonCommandLayout == 0 ? "Klassisch" : "Vereinfacht", layout.SelectedItem.Caption);
        // Switches to 1 and then to 0, so the setting is 0 after the test, whatever it was before.
        foreach (var (caption, value) in new[] { ("Vereinfacht", 1), ("Klassisch", 0) })
        {
            layout.DoExecute(layout.Items.Single(i => i.Caption == caption));
            // The integer is cast to the ribbon's CommandLayout enum; the setting must then store
            // the same integer.
            Assert.Equal((DevExpress.XtraBars.Ribbon.CommandLayout)value, form.Ribbon.CommandLayout);
            Assert.Equal(value, app.GetUserSettings().Common.RibbonCommandLayout);
            // The chosen item is marked with the "Check" image.
            Assert.Equal("Check", layout.Items.Single(i => i.Caption == caption).ImageName);
        }
    }
    [Fact]
    public void IOpenFilesWithAnUnknownOrOverlongIdOpenNothingAndAreRemoved()
    {
        var dir = WaitFor(() => IOpenProtocolController.GetIOpenFolderPath());
        var before = f.Strategy.Shown.Count;
        // One unknown Guid and one 38-character string of ones are written into the watched
        // folder, each under a random file name.
        var files = new[] { Guid.NewGuid().ToString(), new string('1', 38) }.Select(id =>
        {
            var path = Path.Combine(dir, Path.GetRandomFileName());
            File.WriteAllText(path, id);
            return path;
        }).ToList();
        // Waits until the program has removed every file; the list is returned only as a non-null
        // result.
        WaitFor(() => files.All(p => !File.Exists(p)) ? files : null);
        // No window is recorded for either file.
        Assert.Equal(before, f.Strategy.Shown.Count);
    }
    [Fact]
    public void CallRecordsThePhoneCallAndHandsTheNumberToTheRunningPhoneClient()
    {
        // A process named as the phone client runs (it watches the clipboard).
        var client = Path.Combine(Path.GetTempPath(), "Elledex.Phone");
        // A copy of /bin/sleep under the client's name gives a running process with that name. The
        // argument "60" keeps it alive for a minute.
        File.Copy("/bin/sleep", client, true);
        using var phone = Process.Start(client, "60");
        try
        {
            var os = app.CreateObjectSpace(typeof(Contact));
            var contact = os.CreateObject<Contact>();
            contact.LastName = "Anrufer";
            contact.PhoneNumbers.Add(new PhoneNumber(((DevExpress.ExpressApp.Xpo.XPObjectSpace)os).Session) { Number = "0221 424242", PhoneType = PhoneType.Business });
            os.CommitChanges();
            var window = Open(app.CreateDetailView(os, contact));
            var call = Action<SingleChoiceAction>(window, "Anruf");
            // The first call item is taken; the contact has a single business number.
            call.DoExecute(call.Items[0]);
            // A new object space finds the call record by the contact's Oid.
            var record = app.CreateObjectSpace(typeof(PhoneCall)).GetObjects<PhoneCall>().Single(x => x.Contact?.Oid == contact.Oid);
            Assert.Equal(("0221 424242", EntryDirection.Outgoing), (record.Number, record.Direction));
            Assert.Equal("0221 424242", System.Windows.Forms.Clipboard.GetText());
            window.Close();
        }
        finally { phone.Kill(); }
    }
    [Fact]
    public void PropertyEditorsOfferSubjectsAndTitlesAndShowThePercent()
    {
        var os = app.CreateObjectSpace(typeof(Task));
        os.CreateObject<Elledex.Module.BusinessObjects.MasterData.Subject>().Name = "Angebot";
        os.CreateObject<Elledex.Module.BusinessObjects.MasterData.Title>().Name = "Dr.";
        var task = NewTask(os, "Angebot");
        task.PercentComplete = 45;
        var contact = os.CreateObject<Contact>();
        contact.LastName = "Editor";
        os.CommitChanges();
        // Builds a detail view for the object, creates its controls, and returns the named
        // property editor's control cast to T.
        T Editor<T>(object obj, string member)
        {
            var view = app.CreateDetailView(os, obj);
            view.CreateControls();
            return (T)((DevExpress.ExpressApp.Editors.PropertyEditor)view.FindItem(member)).Control;
        }
        Assert.Contains("Angebot", Editor<DevExpress.XtraEditors.ComboBoxEdit>(task, nameof(Task.Subject)).Properties.Items.Cast<object>());
        Assert.Contains("Dr.", Editor<DevExpress.XtraEditors.ComboBoxEdit>(contact, nameof(Contact.Title)).Properties.Items.Cast<object>());
        var percent = Editor<DevExpress.XtraEditors.SpinEdit>(task, nameof(Task.PercentComplete));
        // The spin editor is bounded from 0 to 100, and its display format adds a percent sign to
        // the whole number.
        Assert.Equal((0m, 100m, "{0:n0}%"), (percent.Properties.MinValue, percent.Properties.MaxValue, percent.Properties.DisplayFormat.FormatString));
    }
    [Fact]
    public void DashboardGridDoubleClickOpensTheRowsObject()
    {
        var os = app.CreateObjectSpace(typeof(DevExpress.Persistent.BaseImpl.DashboardData));
        var task = NewTask(os, "Dashboard-Vorgang");
        var dashboard = os.CreateObject<DevExpress.Persistent.BaseImpl.DashboardData>();
        dashboard.Title = "Übersicht";
        os.CommitChanges();
        var view = app.CreateDetailView(os, dashboard);
        var window = Open(view);
        view.CreateControls();
        // The viewer comes from the view item "DashboardViewer"; a new dashboard with a single
        // grid item replaces its content.
        var viewer = ((DevExpress.ExpressApp.Dashboards.Win.WinDashboardViewerViewItem)view.FindItem("DashboardViewer")).Viewer;
        viewer.Dashboard = new DevExpress.DashboardCommon.Dashboard();
        viewer.Dashboard.Items.Add(new DevExpress.DashboardCommon.GridDashboardItem { ComponentName = "gridTasks" });
        // The data maps the row's "Oid" measure to the task's Oid. The double-click on that row of
        // "gridTasks" must open the object with that key.
        var row = new DevExpress.DashboardCommon.ViewerData.AxisPoint();
        var data = new DevExpress.DashboardCommon.ViewerData.MultiDimensionalData();
        data.SetValue(row, new DevExpress.DashboardCommon.ViewerData.MeasureDescriptor { DataMember = "Oid" }, task.Oid);
        // The double-click handler is called directly, with no control shown.
        viewer.OnDashboardItemDoubleClick(new DevExpress.DashboardWin.DashboardItemMouseActionEventArgs("gridTasks", data, row));
        Assert.Equal(task.Oid, ((Task)f.Strategy.Shown.Last().View.CurrentObject).Oid);
        window.Close();
    }
    [Fact]
    public void CategoryBatchEditCompanyPropertiesRunIndexAndNumberFormatting()
    {
        var os = app.CreateObjectSpace(typeof(Task));
        var category = os.CreateObject<Category>();
        category.Name = "Stapel";
        var a = NewTask(os, "Stapel A");
        var b = NewTask(os, "Stapel B");
        os.CommitChanges();
        var list = app.CreateListView(os, typeof(Task), true);
        var window = Open(list);
        list.SetSelection(new[] { a, b });
        // The popups of "Kategorie ergänzen" and "Vorgänge bearbeiten", filled and accepted.
        void Accept(string caption, Action<object> fill)
        {
            // Accept does what accepting a popup does: it creates a popup window over the action's
            // parameter view, fills the parameter object, and executes the action with that
            // window.
            var action = Action<PopupWindowShowAction>(window, caption);
            var popup = app.CreateWindow(TemplateContext.PopupWindow, null, false, false);
            popup.SetView(action.GetPopupWindowParams().View);
            fill(popup.View.CurrentObject);
            action.DoExecute(popup);
        }
        Accept("Kategorie ergänzen", p => ((CategoryInputObject)p).Category = category);
        Accept("Vorgänge bearbeiten", p => ((TaskBatchEditParameter)p).Status = TaskStatus.Completed);
        // The list is editable: its changes are saved with it.
        os.CommitChanges();
        // A new object space reads what the list's commit stored.
        var check = app.CreateObjectSpace(typeof(Task));
        Assert.All(new[] { a, b }.Select(check.GetObject), t =>
            Assert.Equal(("Stapel", TaskStatus.Completed), (t.Categories.Single().Name, t.Status)));
        window.Close();

        // "Firmen-Eigenschaften ändern" on saving a renamed company: the colleague is renamed after "Ja".
        var cos = app.CreateObjectSpace(typeof(Contact));
        var first = cos.CreateObject<Contact>();
        first.LastName = "Erste";
        first.CompanyName = "Alt GmbH";
        var colleague = cos.CreateObject<Contact>();
        colleague.LastName = "Kollege";
        colleague.CompanyName = "Alt GmbH";
        cos.CommitChanges();
        var contactWindow = Open(app.CreateDetailView(cos, first));
        first.CompanyName = "Neu GmbH";
        // AnswerMessageBoxes answers the question asked during the commit with Yes; disposing it
        // ends the answering.
        using (ElledexStart.AnswerMessageBoxes(System.Windows.Forms.DialogResult.Yes))
            cos.CommitChanges();
        // Read from a new object space, so the colleague's stored company name is checked.
        Assert.Equal("Neu GmbH", app.CreateObjectSpace(typeof(Contact)).GetObjectByKey<Contact>(colleague.Oid).CompanyName);

        // "Ausführen": the configured program gets the contact's properties.
        var dir = Path.Combine(Path.GetTempPath(), "run-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var program = Path.Combine(dir, "merker.exe");
        // A shell script that writes its arguments into a file named after itself with ".txt"
        // added.
        File.WriteAllText(program, "#!/bin/sh\necho \"$@\" > \"$0.txt\"\n");
        // Marked executable so it can be started as the configured program.
        Process.Start("chmod", $"+x {program}").WaitForExit();
        var config = GlobalConfig.Instance;
        // The configured command is saved here and restored in finally, because
        // GlobalConfig.Instance is shared by the whole application.
        var configured = config.ProcessStartConfigContact;
        // {AdrLastName} in the command is replaced with the contact's last name, which the script
        // then records.
        config.ProcessStartConfigContact = program + " {AdrLastName}";
        try
        {
            var runWindow = Open(app.CreateDetailView(cos, first));
            Action<SimpleAction>(runWindow, "Ausführen").DoExecute();
            // Waits for the script's output file, then trims the newline that echo adds.
            Assert.Equal("Erste", WaitFor(() => File.Exists(program + ".txt") ? File.ReadAllText(program + ".txt") : null).Trim());
            runWindow.Close();
        }
        finally { config.ProcessStartConfigContact = configured; }
        contactWindow.Close();

        // "Neuen Index erstellen" (for the listed licence holders) numbers on from the highest index.
        var licenceName = config.LicenseName;
        // The licence name is changed so the index action is available, and restored in finally.
        config.LicenseName = "Northwind Holding AG";
        try
        {
            var tos = app.CreateObjectSpace(typeof(Task));
            // An existing index ending in 009; the new one must number on to 010.
            tos.CreateObject<Elledex.Module.BusinessObjects.MasterData.Index3>().Name = "IDX-009";
            tos.CommitChanges();
            var taskWindow = Open(app.CreateDetailView(tos, NewTask(tos, "Index")));
            Action<SimpleAction>(taskWindow, "Neuen Index erstellen").DoExecute();
            Assert.Equal("IDX-010", ((Task)taskWindow.View.CurrentObject).Index3.Name);
            taskWindow.Close();
        }
        finally { config.LicenseName = licenceName; }

        // A typed number is formatted when the editor is left.
        var pos = app.CreateObjectSpace(typeof(PhoneNumber));
        var number = pos.CreateObject<PhoneNumber>();
        var numberView = app.CreateDetailView(pos, number);
        var numberWindow = Open(numberView);
        numberView.CreateControls();
        // The editor's own StringEdit control for Number.
        var edit = (DevExpress.ExpressApp.Win.Editors.StringEdit)((PropertyEditor)numberView.FindItem(nameof(PhoneNumber.Number))).Control;
        edit.EditValue = "0221/4456";
        // DoValidate does what leaving the editor does, and that is when the typed number is
        // reformatted.
        edit.DoValidate();
        Assert.Equal("+49 (221) 44 56", edit.EditValue);
        numberWindow.Close();
    }
    [Fact]
    public void DueReminderOpensTheNotificationsWindowWhichClosesWhenNoneIsDueAnyMore()
    {
        app.MainWindow.GetController<Elledex.Module.Win.Notifications.WinNotificationsControllerEx>();
        var os = app.CreateObjectSpace(typeof(TaskNotification));
        var reminder = os.CreateObject<TaskNotification>();
        reminder.Task = NewTask(os, "Fällige Erinnerung");
        reminder.AlarmTime = DateTime.Now.AddMinutes(-1);
        os.CommitChanges();
        // Closes notification windows left over from earlier tests, so Single below sees only the
        // window this refresh opens.
        foreach (var w in f.Strategy.Shown.Where(w => w.View?.CurrentObject is DevExpress.ExpressApp.Notifications.NotificationsObject)) w.View.Close();
        // The refresh timer ticks: the due reminder opens the notifications window.
        var before = f.Strategy.Shown.Count;
        // Calling Refresh directly does what a tick of the refresh timer does.
        app.Modules.FindModule<DevExpress.ExpressApp.Notifications.NotificationsModule>().NotificationsService.Refresh();
        var view = (DetailView)f.Strategy.Shown.Skip(before).Single().View;
        Assert.Contains(((DevExpress.ExpressApp.Notifications.NotificationsObject)view.CurrentObject).Notifications,
            n => n.NotificationSource is TaskNotification t && t.Oid == reminder.Oid);
        // The view's control is hosted in a real form, so the button can be clicked and the form's
        // disposal seen when the window closes.
        var layout = (System.Windows.Forms.Control)view.Control;
        using var form = new System.Windows.Forms.Form();
        form.Controls.Add(layout);
        form.Show();
        // "Zurückstellen": nothing is due any more, the window closes.
        var postpone = layout.Controls.OfType<DevExpress.ExpressApp.Win.Templates.ActionContainers.ButtonsContainer>().Single()
            .Controls.OfType<DevExpress.XtraEditors.SimpleButton>().Single(b => b.Text == "Zurückstellen");
        // Clicking "Zurückstellen" postpones the only due reminder.
        postpone.PerformClick();
        // After the postponement the stored alarm time lies in the future, so nothing is due and
        // the window must close.
        Assert.True(app.CreateObjectSpace(typeof(TaskNotification)).GetObjectByKey<TaskNotification>(reminder.Oid).AlarmTime > DateTime.Now);
        Assert.True(form.IsDisposed);
    }
    [Fact]
    public void SchedulerShowsUsersAsResourcesCaptionsByKindSwitchesViewsAndRefusesEditsOfForeignEvents()
    {
        var os = app.CreateObjectSpace(typeof(Appointment));
        // The signed-on user, looked up by CurrentUserId, owns both the task and the appointment.
        var user = os.GetObjectByKey<Elledex.Module.BusinessObjects.MasterData.ApplicationUser>(DevExpress.ExpressApp.SecuritySystem.CurrentUserId);
        var start = DateTime.Today.AddHours(9);
        var task = NewTask(os, "Planung");
        task.StartDate = start;
        task.User = user;
        var meeting = os.CreateObject<Appointment>();
        meeting.Subject = "Besprechung";
        meeting.StartOn = start.AddHours(2);
        meeting.EndOn = start.AddHours(3);
        meeting.User = user;
        os.CommitChanges();
        // The list editor the list view of all appointments names, set up for the view's collection.
        var list = app.CreateListView(os, typeof(DevExpress.Persistent.BaseImpl.Event), true);
        // The editor is built and wired to the list view by hand, with the list's model,
        // collection source and data.
        var editor = new Elledex.Module.Win.Editors.SchedulerListEditorRessourcesAllAppointments(list.Model);
        editor.Setup(list.CollectionSource, app);
        list.Editor = editor;
        editor.DataSource = list.CollectionSource.List;
        var window = Open(list);
        // Creating the controls here builds the scheduler control that the checks below read.
        list.CreateControls();
        var scheduler = editor.SchedulerControl;
        Assert.Contains(scheduler.Storage.Resources.Items, r => r.SourceObject is Elledex.Module.BusinessObjects.MasterData.ApplicationUser u && u.Oid == user.Oid);
        // The scheduler's visible day starts at 7:00 today.
        Assert.Equal(DateTime.Today.AddHours(7), scheduler.Start);
        scheduler.RefreshView(); // painted
        // An exact type check, so controls derived from ListBox are skipped.
        var listBox = scheduler.Controls.OfType<System.Windows.Forms.ListBox>().Single(l => l.GetType() == typeof(System.Windows.Forms.ListBox));
        var shown = listBox.Items.Cast<string>().ToList();
        // Each caption ends with a kind marker in brackets and then the subject.
        Assert.Contains(shown, t => t.EndsWith("[V]: Planung"));
        Assert.Contains(shown, t => t.EndsWith("[ZN]: Besprechung"));

        var switchView = Action<SingleChoiceAction>(window, "Ansicht wechseln");
        switchView.DoExecute(switchView.Items.Single(i => i.Caption == "Monat"));
        Assert.Equal(DevExpress.XtraScheduler.SchedulerViewType.Month, scheduler.ActiveViewType);
        // A right click keeps only the "Ansicht" submenu of the menu; its "Woche" switches the view.
        DevExpress.XtraScheduler.SchedulerPopupMenu menu = null;
        // The handler keeps the menu and sets e.Menu to null, so no menu is actually shown.
        scheduler.PopupMenuShowing += (_, e) => { menu = e.Menu; e.Menu = null; };
        // OnMouseUp is protected, so it is invoked by reflection with a right-button event at 5,5
        // on the list box.
        typeof(System.Windows.Forms.Control).GetMethod("OnMouseUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(listBox, new object[] { new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Right, 1, 5, 5, 0) });
        // The menu must hold a single item, and that item must be a submenu.
        var views = Assert.IsType<DevExpress.XtraScheduler.SchedulerPopupMenu>(Assert.Single(menu.Items.Cast<DevExpress.Utils.Menu.DXMenuItem>()));
        views.Items.Cast<DevExpress.Utils.Menu.DXMenuItem>().Single(i => i.Caption == "Woche").GenerateClickEvent();
        Assert.Equal(DevExpress.XtraScheduler.SchedulerViewType.Week, scheduler.ActiveViewType);

        // A moved appointment is refused; a moved task is saved.
        var moved = (Appointment)os.GetObject(meeting);
        moved.StartOn = start.AddDays(1);
        // Saving a moved foreign appointment throws a UserFriendlyException.
        Assert.Throws<DevExpress.ExpressApp.UserFriendlyException>(() => os.CommitChanges());
        // After the refused save the object space is no longer modified.
        Assert.False(os.IsModified);
        ((Task)os.GetObject(task)).StartDate = start.AddDays(1);
        os.CommitChanges();
        // The task's new start date is read back from a new object space.
        Assert.Equal(start.AddDays(1), app.CreateObjectSpace(typeof(Task)).GetObjectByKey<Task>(task.Oid).StartDate);
        window.Close();
    }
    [Fact]
    public void ReleaseBuildShowsNoBuildChannelInTheStatusBar()
    {
        // The build carries file version 1.0.0.0 and no dev metadata: the release channel, no status item.
        var controller = app.MainWindow.GetController<BuildChannelStatusMessageController>();
        Assert.True(controller.Active);
        Assert.Equal(Elledex.Module.Win.Helpers.BuildChannel.Release, Elledex.Module.Win.Helpers.BuildChannelInfo.Channel);
        var statusBar = ((DevExpress.XtraBars.Ribbon.RibbonForm)((WinWindow)app.MainWindow).Form).Ribbon.StatusBar;
        // In a release build no item named "BuildChannelStatusItem" is on the ribbon's status bar.
        Assert.DoesNotContain(statusBar.ItemLinks.Cast<DevExpress.XtraBars.BarItemLink>(), l => l.Item.Name == "BuildChannelStatusItem");
    }
    [Fact]
    public void F7InTheContactsNotesMarksAMisspeltWordButNotInflectedOnes()
    {
        // The program's folder is the tests' output folder (the build puts the German dictionary there), not xunit's.
        var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(AppDomain.CurrentDomain);
        var runnerFolder = setup.ApplicationBase;
        setup.ApplicationBase = Path.GetDirectoryName(typeof(WinModuleTests).Assembly.Location) + Path.DirectorySeparatorChar;
        var os = app.CreateObjectSpace(typeof(Contact));
        // A window with the spell check only: the contact's dock panels would join the main window from this test's thread.
        var window = app.CreateWindow(TemplateContext.View, new Controller[] { app.CreateController<SpellCheckController>() }, false, false);
        var view = app.CreateDetailView(os, os.CreateObject<Contact>());
        window.SetView(view);
        view.CreateControls();
        var notes = (System.Windows.Forms.Control)((DevExpress.ExpressApp.Editors.PropertyEditor)view.FindItem(nameof(Contact.Notes))).Control;
        // The controller's private spellChecker field is read by reflection, so the test can
        // listen for spelling errors.
        var checker = (DevExpress.XtraSpellChecker.SpellChecker)typeof(SpellCheckController).GetField("spellChecker", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(window.GetController<SpellCheckController>());
        var marked = new List<string>();
        checker.SpellingErrorFound += (_, e) => marked.Add(e.Word);
        // The user writes the notes and presses F7.
        notes.Text = "Die Rechnungen und Vorgänge zum Angeboot";
        // OnKeyDown is protected, so F7 is sent by reflection.
        typeof(System.Windows.Forms.Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(notes, new object[] { new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.F7) });
        setup.ApplicationBase = runnerFolder;
        // Distinct, because one word can be reported more than once; the inflected words must not
        // be reported at all.
        Assert.Equal(new[] { "Angeboot" }, marked.Distinct());
        window.Close();
    }
    [Fact]
    public void SeriendruckOfTasksShowsTheSendersInitialsAndFirmInTheLetter()
    {
        // Rich-text mail merge is switched on with its template class; the signed-on sender has initials and a firm.
        app.Modules.FindModule<DevExpress.ExpressApp.Office.Win.OfficeWindowsFormsModule>().RichTextMailMergeDataType = typeof(DevExpress.Persistent.BaseImpl.RichTextMailMergeData);
        // The signed-on sender gets initials and a firm; both are set back to null after the
        // letter has been read.
        var sender = (Elledex.Module.BusinessObjects.MasterData.ApplicationUser)app.Security.User;
        (sender.ShortName, sender.CompanyName) = ("AB", "Muster GmbH");
        var os = app.CreateObjectSpace(typeof(Task));
        var template = os.CreateObject<DevExpress.Persistent.BaseImpl.RichTextMailMergeData>();
        (template.Name, template.DataType) = ("Serienbrief", typeof(Task));
        // The template has a merge field for the subject and two document properties for the
        // sender. It is saved as OpenXml bytes in the template record.
        using (var server = new DevExpress.XtraRichEdit.RichEditDocumentServer { Text = "Betreff: {MERGEFIELD Subject}\nUnser Zeichen: {DOCPROPERTY AbsKurzzeichen}, {DOCPROPERTY AbsFirma}" })
        using (var docx = new MemoryStream())
        {
            server.SaveDocument(docx, DevExpress.XtraRichEdit.DocumentFormat.OpenXml);
            template.Template = docx.ToArray();
        }
        var tasks = new[] { NewTask(os, "Brief A"), NewTask(os, "Brief B") };
        os.CommitChanges();
        // The document cache is cleared so the merge reads the new template.
        DevExpress.ExpressApp.Office.InplaceDocumentCache.ClearCache();
        var list = app.CreateListView(os, typeof(Task), true);
        var window = f.OnUi(() => Open(list));
        list.SetSelection(tasks);
        // The user reads the merged letter in its preview and closes it.
        string letter = null;
        // The Windows Forms timer fires on the message loop of the modal preview. It reads the
        // preview's text and closes the preview by setting DialogResult.
        using var reader = new System.Windows.Forms.Timer { Interval = 50 };
        reader.Tick += (_, _) =>
        {
            var preview = System.Windows.Forms.Application.OpenForms.OfType<DevExpress.ExpressApp.Office.Win.RichTextRibbonForm>().FirstOrDefault();
            // Until the preview form is open, the tick does nothing.
            if (preview == null) return;
            letter = preview.RichEditControl.Text;
            preview.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        };
        reader.Start();
        var merge = Action<SingleChoiceAction>(window, "Seriendruck");
        // Executed inside OnUi, so what the merge posts goes to the test queue that WaitFor runs.
        f.OnUi(() => { merge.DoExecute(merge.Items.Single(i => i.Caption == "Serienbrief")); return 0; });
        WaitFor(() => letter);
        (sender.ShortName, sender.CompanyName) = (null, null);
        // Two letters, one per task, separated by a form feed. Each names one of the subjects and
        // the sender's initials and firm.
        Assert.Matches(@"^Betreff: Brief [AB]\s+Unser Zeichen: AB, Muster GmbH\s+\f\s*Betreff: Brief [AB]\s+Unser Zeichen: AB, Muster GmbH$", letter);
        window.Close();
    }

    /// <summary>An enum editor of a detail view takes a value's image from the model (Localization | Enums) before the
    /// value's ImageName attribute.</summary>
    [Fact]
    public void EnumEditorsTakeAValuesImageFromTheModelBeforeItsAttribute()
    {
        // The localization group that holds the enum values of EntryDirection.
        var values = (DevExpress.ExpressApp.Model.IModelLocalizationGroup)app.Model.Localization["Enums"][typeof(EntryDirection).FullName];
        var incoming = (IModelEnumValueImage)values[nameof(EntryDirection.Incoming)];
        incoming.ImageName = "Model_Incoming";
        // Both names are registered as blank 16x16 images, so the editor's image list can hold
        // them by name.
        foreach (var name in new[] { "Model_Incoming", "Arrow1UpGreen" })
            DevExpress.ExpressApp.Utils.ImageLoader.Instance.RegisterImage(name, DevExpress.Drawing.DXImage.FromImage(new System.Drawing.Bitmap(16, 16)));
        try
        {
            var os = app.CreateObjectSpace(typeof(GlobalConfig));
            var view = app.CreateDetailView(os, os.GetObjects<GlobalConfig>().First());
            view.CreateControls();
            var edit = view.GetItems<DevExpress.ExpressApp.Win.Editors.EnumPropertyEditor>().Single(e => e.PropertyName == nameof(GlobalConfig.FiledropEntryDirection)).Control;
            // Maps a value to its item's ImageIndex and then to the key of that image in the
            // editor's small image list.
            string Image(EntryDirection value) => ((System.Windows.Forms.ImageList)edit.Properties.SmallImages).Images.Keys[edit.Properties.Items.GetItem(value).ImageIndex];
            Assert.Equal("Model_Incoming", Image(EntryDirection.Incoming));
            // Outgoing has no image in the model, so the name in its attribute is used.
            Assert.Equal("Arrow1UpGreen", Image(EntryDirection.Outgoing));
            view.Dispose();
        }
        finally
        {
            // The model image is cleared even if an assertion fails, because the model is shared
            // with later tests.
            incoming.ImageName = null;
        }
    }
}
