using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Module;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers;
using Elledex.Module.Services;
using Elledex.Module.Services.BranchMoveLog;
using Elledex.Module.Win.Controllers;
using Xunit;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

/// <summary>
/// The application as Program.Main builds it (in-memory store, updaters, logon as Admin), with two branch root paths
/// in a temporary folder. The message boxes and the wait form are answered by <see cref="UserStandIn"/>, and windows
/// are not shown (the dialogs are driven through their actions).
/// </summary>
public sealed class BranchMoveFixture : IDisposable
{
    public XafApplication App { get; }
    /// <summary>
    /// Eight hex characters of a new GUID keep each fixture's folder apart from leftovers of
    /// earlier runs; Dispose deletes the whole tree.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "elledex-branchmove-" + Guid.NewGuid().ToString("N")[..8]);
    public string DefaultRoot => Path.Combine(Root, "A");
    public string BranchRoot => Path.Combine(Root, "B");
    public UserStandIn User { get; }
    public TaskBranchMoveService MoveService { get; }
    /// <summary>
    /// Read after the commit, so it is the saved key by which the tests and the move find "Nord"
    /// again.
    /// </summary>
    public int BranchOid { get; }

    public BranchMoveFixture()
    {
        // Captured before Start, because the logon inside Start replaces the process-wide
        // instance.
        previousSecurity = SecuritySystem.Instance;
        App = ElledexStart.Start("ElledexBranchMoveTests");
        Directory.CreateDirectory(DefaultRoot);
        Directory.CreateDirectory(BranchRoot);
        // One commit saves a config with no branch for the default root, the branch, and the
        // branch's own config pointing at BranchRoot.
        using (var os = App.CreateObjectSpace(typeof(DocumentPathConfig)))
        {
            var defaultPath = os.CreateObject<DocumentPathConfig>();
            defaultPath.RootPath = DefaultRoot;
            var branch = os.CreateObject<Branch>();
            branch.Name = "Nord";
            var branchPath = os.CreateObject<DocumentPathConfig>();
            branchPath.Branch = branch;
            branchPath.RootPath = BranchRoot;
            os.CommitChanges();
            BranchOid = branch.Oid;
        }
        User = new UserStandIn();
        // "logs" is the local folder and "trace" the central one; the first test reads the run's
        // jsonl file from trace, the log-view test writes into logs.
        var folders = new TempLogFolders(Path.Combine(Root, "logs"), Path.Combine(Root, "trace"));
        MoveService = new TaskBranchMoveService((IApplicationProvider)App.ServiceProvider.GetService(typeof(IApplicationProvider)), User, User, folders);
        // From here on, controllers that ask the application for the move service get this very
        // instance, so IsRunning as polled by Settle is the state the UI code sees.
        App.ServiceProvider = new ServicesWithUser(App.ServiceProvider, User, folders, MoveService);
        // RunBranchMoveItem relies on this strategy's Windows list and ViewShown event to find the
        // dialog an action opens.
        App.ShowViewStrategy = new ShowViewStrategyBase(App);
    }

    /// <summary>A task of the default branch with one file per name under the default root ("missing:" names get no file on disk).</summary>
    public Guid CreateTask(string subject, params string[] fileNames)
    {
        using var os = App.CreateObjectSpace(typeof(Task));
        var task = os.CreateObject<Task>();
        task.Subject = subject;
        foreach (var name in fileNames)
        {
            // A "missing:" name still gets an entry with a path but no file, e.g. ("Angebot",
            // "missing:fehlt.pdf") records {DefaultRoot}\Angebot\fehlt.pdf and writes nothing,
            // which the move must report as a file it could not move.
            bool missing = name.StartsWith("missing:");
            // The program builds the paths with backslashes ("{RootPath}\\{Index1}\\..."); MONO_IOMAP maps them.
            var path = $"{DefaultRoot}\\{subject}\\{name.Replace("missing:", "")}";
            if (!missing)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, name);
            }
            // Every name gets its own entry with a new Document; all are saved in one commit, and
            // the returned key lets tests reload the task in any object space.
            var entry = os.CreateObject<TaskEntry>();
            entry.File = os.CreateObject<Document>();
            entry.File.FullName = path;
            task.Entries.Add(entry);
        }
        os.CommitChanges();
        return task.Oid;
    }

    /// <summary>Opens a root list view of the type in a window with the given controllers (created as the module
    /// registers them), the rows selected.</summary>
    public (Window window, ListView view) OpenList<T>(Guid[] selected, params Type[] controllers)
    {
        // The object space is not disposed here: it belongs to the view, and the tests end by
        // closing the window.
        var os = App.CreateObjectSpace(typeof(T));
        var view = App.CreateListView(os, typeof(T), true);
        var window = App.CreateWindow(TemplateContext.View, controllers.Select(c => App.CreateController(c)).ToList(), false, false);
        window.SetView(view);
        // The keys are resolved in the view's own object space, so the selection holds the view's
        // objects.
        view.SetSelection(selected.Select(x => os.GetObjectByKey(typeof(T), x)).ToList());
        return (window, view);
    }

    /// <summary>Runs an item of the "Bereich ändern" action and returns the dialog it opens (if any).</summary>
    public Window RunBranchMoveItem(Frame frame, string itemId)
    {
        Window dialog = null;
        // The dialog is the last window at the moment a view is shown; if the item shows no view
        // in a new window, as with ShowHelp's form, the result stays null.
        EventHandler<ShowViewEventArgs> shown = (s, e) => dialog = App.ShowViewStrategy.Windows.LastOrDefault();
        App.ShowViewStrategy.ViewShown += shown;
        try
        {
            // Matching on the Id suffix over all controllers finds the action in the task and the
            // contact controller alike; First throws if no controller in the frame has it.
            var action = (SingleChoiceAction)frame.Controllers.Values.SelectMany(c => c.Actions).First(a => a.Id.EndsWith("BranchMoveAction"));
            // Executes the chosen item as a click would; the dialog is shown during this call, so
            // the handler has caught it by the time the call returns.
            action.DoExecute(action.Items.First(i => i.Id == itemId));
        }
        finally
        {
            // Removed in finally, so a failing execute does not leave a handler that writes into
            // this call's local.
            App.ShowViewStrategy.ViewShown -= shown;
        }
        return dialog;
    }

    /// <summary>Lets a run of the previous test end: the summary comes before the run is released, and a run started
    /// from the UI thread finishes through that thread's message loop.</summary>
    public void Settle()
    {
        // Up to 1000 rounds of 10 ms plus a message pump, about ten seconds; DoEvents lets a run
        // that finishes through the UI thread's loop get there.
        for (int i = 0; i < 1000 && MoveService.IsRunning; i++)
        {
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(10);
        }
        // Cleared after the wait so the summary of a run still ending lands before the clear, and
        // each test starts with no texts.
        User.Messages.Clear();
    }

    // The logon sets the process-wide security instance; the other tests' application gets its own back.
    readonly ISecurityStrategyBase previousSecurity;

    public void Dispose()
    {
        // Restored only when a previous instance existed, so another test class's application
        // keeps its own logon.
        if (previousSecurity != null) SecuritySystem.SetInstance(previousSecurity);
        App.Dispose();
        // An IOException, e.g. from a file still open, leaves the temporary folder behind instead
        // of failing the fixture's disposal.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>The user at the message boxes (answers yes, remembers the texts) and the wait form.</summary>
public sealed class UserStandIn : IMessagingService, IProgressViewFactory, IProgressView
{
    /// <summary>
    /// Filled from the run's worker as well as the test thread; every access inside this class
    /// locks the list.
    /// </summary>
    public List<string> Messages { get; } = new();
    /// <summary>
    /// The yes/no answer to every question; tests can set it to false to decline.
    /// </summary>
    public bool Answer { get; set; } = true;
    /// <summary>Set to hold the first progress report of a task (made in the run's worker) until released: a run that
    /// is still going.</summary>
    public ManualResetEventSlim Hold { get; set; }
    /// <summary>
    /// Set by the worker once it is parked in Report, so a test knows the run is under way before
    /// it starts a second one.
    /// </summary>
    public ManualResetEventSlim Holding { get; } = new(false);

    public System.Threading.Tasks.Task<bool> GetUserChoiceAsync(string message, string caption = "Elledex")
    {
        // Questions are recorded like info boxes, so WaitForMessage can also match the text of a
        // question.
        lock (Messages) Messages.Add(message);
        return System.Threading.Tasks.Task.FromResult(Answer);
    }

    /// <summary>
    /// A choice among options always picks the first one and is not recorded.
    /// </summary>
    public System.Threading.Tasks.Task<string> GetUserChoiceAsync(string message, string caption, IReadOnlyList<string> options)
        => System.Threading.Tasks.Task.FromResult(options[0]);

    public void ShowInfoBox(string message, string caption = "Elledex")
    {
        lock (Messages) Messages.Add(message);
    }

    /// <summary>
    /// Polls 400 times every 25 ms, about ten seconds, for the latest text containing the part, and
    /// fails with all collected texts in the message.
    /// </summary>
    public string WaitForMessage(string part)
    {
        for (int i = 0; i < 400; i++)
        {
            lock (Messages)
            {
                var m = Messages.LastOrDefault(x => x.Contains(part));
                if (m != null) return m;
            }
            Thread.Sleep(25);
        }
        // The lock is held while the texts are joined, so the list cannot change under the join.
        lock (Messages) throw new TimeoutException($"No message with '{part}'. Messages: {string.Join(" | ", Messages)}");
    }

    /// <summary>
    /// Every progress view is this object, so all reports of a run reach Report below.
    /// </summary>
    public IProgressView Create() => this;

    public void Report(ProgressInfo value)
    {
        // Read once: the test sets Hold to null after releasing it, and the local keeps Wait from
        // running on null.
        var hold = Hold;
        // A report with Current 0 passes; the first report past it parks the worker, with a
        // ten-second bound so a forgotten release cannot hang the run.
        if (hold == null || value.Current == 0) return;
        Holding.Set();
        hold.Wait(10000);
    }

    public void Dispose() { }
}

/// <summary>A test thread's loop for the posts of the code under test: <see cref="Run"/> runs them on that thread.</summary>
sealed class TestThreadContext : SynchronizationContext
{
    /// <summary>
    /// Concurrent, because posts can arrive from worker threads while Run drains the queue on the
    /// test thread.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)> posts = new();
    /// <summary>
    /// Post only queues; nothing runs until Run is called on the test thread, which is where the
    /// callbacks then execute.
    /// </summary>
    public override void Post(SendOrPostCallback d, object state) => posts.Enqueue((d, state));
    public void Run()
    {
        while (posts.TryDequeue(out var post)) post.Item1(post.Item2);
    }
}

/// <summary>
/// Supplies fixed local and central log folders under the fixture's root.
/// </summary>
sealed class TempLogFolders : IBranchMoveLogFolders
{
    public TempLogFolders(string local, string central) { LocalFolder = local; CentralFolder = central; }
    public string LocalFolder { get; }
    public string CentralFolder { get; }
}

/// <summary>The application's services, with the user stand-in in place of the message boxes and wait form.</summary>
sealed class ServicesWithUser : IServiceProvider
{
    readonly IServiceProvider inner;
    readonly UserStandIn user;
    readonly IBranchMoveLogFolders folders;
    readonly ITaskBranchMoveService moveService;

    public ServicesWithUser(IServiceProvider inner, UserStandIn user, IBranchMoveLogFolders folders, ITaskBranchMoveService moveService)
    {
        this.inner = inner; this.user = user; this.folders = folders; this.moveService = moveService;
    }

    public object GetService(Type serviceType)
    {
        if (serviceType == typeof(IMessagingService) || serviceType == typeof(IProgressViewFactory)) return user;
        if (serviceType == typeof(IBranchMoveLogFolders)) return folders;
        if (serviceType == typeof(ITaskBranchMoveService)) return moveService;
        return inner.GetService(serviceType);
    }
}

/// <summary>Runs alone: the application's logon and root paths are process-wide.</summary>
[CollectionDefinition(nameof(BranchMoveTests), DisableParallelization = true)]
public class BranchMoveCollection { }

/// <summary>
/// Binds the class to the collection defined above, whose parallelization is disabled; the class
/// fixture is created once and shared by every test here, so tasks, files and log files accumulate
/// across tests.
/// </summary>
[Collection(nameof(BranchMoveTests))]
public class BranchMoveTests : IClassFixture<BranchMoveFixture>
{
    readonly BranchMoveFixture f;
    public BranchMoveTests(BranchMoveFixture fixture)
    {
        f = fixture;
        // xunit builds a new instance for every test, so each test starts only after a run left by
        // the previous one has ended and with no collected texts.
        f.Settle();
    }

    static T Load<T>(IObjectSpace os, object key) => os.GetObjectByKey<T>(key);

    [Fact]
    public void TaskListMovesSelectedTasksWithTheirFilesAndLogsWhatStays()
    {
        // t1 has two files on disk; t2 has one entry whose file is missing.
        var t1 = f.CreateTask("Vertrag", "a.pdf", "b.txt");
        var t2 = f.CreateTask("Angebot", "missing:fehlt.pdf");
        var (window, view) = f.OpenList<Task>(new[] { t1, t2 }, typeof(TaskBranchMoveControllerWin));

        var dialog = f.RunBranchMoveItem(window, "MoveToBranch");
        // The target is picked from the dialog's own object space, as the config whose branch is
        // "Nord".
        var options = (TaskBranchMoveOptions)dialog.View.CurrentObject;
        options.Target = dialog.View.ObjectSpace.GetObjects<DocumentPathConfig>().Single(x => x.Branch?.Oid == f.BranchOid);
        var accept = dialog.GetController<DialogController>().AcceptAction;
        accept.DoExecute();
        // Accepting starts the run, which ends elsewhere; the summary is awaited by polling
        // instead of being read at once.
        var summary = f.User.WaitForMessage("Bereichsänderung");

        // Both tasks count as changed, t2 too although its file is missing; the two moved files
        // are t1's, and the missing one is counted apart.
        Assert.True(summary.Contains("2 Vorgänge geändert, 2 Dateien verschoben"), string.Join(" | ", f.User.Messages));
        Assert.Contains("1 Datei konnte nicht verschoben werden", summary);
        using var os = f.App.CreateObjectSpace(typeof(Task));
        var task = Load<Task>(os, t1);
        Assert.Equal("Nord", task.Branch?.Name);
        Assert.All(task.Entries, e => Assert.StartsWith(f.BranchRoot, e.File.FullName));
        Assert.Equal("a.pdf", File.ReadAllText(Path.Combine(f.BranchRoot, "Vertrag", "a.pdf")));
        // Content read at the new place and the old path gone: the file was moved, not copied.
        Assert.False(File.Exists(Path.Combine(f.DefaultRoot, "Vertrag", "a.pdf")));
        // Single picks the trace file that mentions t2, whose key is new in this test, and that
        // file must record the missing file.
        var log = Directory.GetFiles(Path.Combine(f.Root, "trace"), "BranchMove_*.jsonl").Select(File.ReadAllText).Single(x => x.Contains(t2.ToString()));
        Assert.Contains("FileMissing", log);
        window.Close();
    }

    [Fact]
    public void ContactListMovesTheContactsAndTheirTasksWithFiles()
    {
        Guid c1, c2;
        using (var os = f.App.CreateObjectSpace(typeof(Contact)))
        {
            var a = os.CreateObject<Contact>(); a.LastName = "Meier";
            var b = os.CreateObject<Contact>(); b.LastName = "Huber";
            os.CommitChanges();
            c1 = a.Oid; c2 = b.Oid;
        }
        var t = f.CreateTask("Kaufvertrag", "k.pdf");
        using (var os = f.App.CreateObjectSpace(typeof(Task)))
        {
            Load<Task>(os, t).Contact = Load<Contact>(os, c1);
            // The move finds its target branch by key: every branch gets a key of its own when first saved.
            var south = os.CreateObject<Branch>();
            south.Name = "Süd";
            os.CommitChanges();
            // Distinct keys make sure the move cannot take "Süd" for "Nord".
            Assert.True(south.Oid > 0 && f.BranchOid > 0 && south.Oid != f.BranchOid);
        }
        var (window, _) = f.OpenList<Contact>(new[] { c1, c2 }, typeof(ContactBranchMoveControllerWin));

        var dialog = f.RunBranchMoveItem(window, "MoveToBranch");
        var options = (ContactBranchMoveOptions)dialog.View.CurrentObject;
        options.Target = dialog.View.ObjectSpace.GetObjects<DocumentPathConfig>().Single(x => x.Branch?.Oid == f.BranchOid);
        // AllTasks takes in t, which belongs to c1; c2 has no task and only its branch changes.
        options.TaskScope = ContactTaskScope.AllTasks;
        dialog.GetController<DialogController>().AcceptAction.DoExecute();
        var summary = f.User.WaitForMessage("Der Vorgang wurde");

        Assert.Equal("Der Vorgang wurde in den Bereich 'Nord' verschoben (1 Datei).", summary);
        using var check = f.App.CreateObjectSpace(typeof(Contact));
        Assert.All(new[] { c1, c2 }, c => Assert.Equal("Nord", Load<Contact>(check, c).Branch?.Name));
        // The expected path uses backslashes, as the program builds paths.
        Assert.Equal($"{f.BranchRoot}\\Kaufvertrag\\k.pdf", Load<Task>(check, t).Entries.Single().File.FullName);
        Assert.True(File.Exists(Path.Combine(f.BranchRoot, "Kaufvertrag", "k.pdf")));
        window.Close();
    }

    [Fact]
    public void MoveIsRefusedWithoutTargetRootPathAndWhileAnotherRuns()
    {
        var t = f.CreateTask("Miete", "m.pdf");
        var original = Path.Combine(f.DefaultRoot, "Miete", "m.pdf");
        using var os = f.App.CreateObjectSpace(typeof(Branch));
        var branch = Load<Branch>(os, f.BranchOid);

        // A target root that does not exist must abort the run before anything changes: the file
        // stays and the branch stays unset.
        var refused = f.MoveService.MoveAsync(new[] { t }, branch, Path.Combine(f.Root, "gibt-es-nicht")).Result;

        Assert.True(refused.Aborted);
        Assert.Contains("gibt-es-nicht' ist nicht verfügbar. Es wurde nichts geändert.", f.User.Messages.Last());
        Assert.True(File.Exists(original));
        using (var check = f.App.CreateObjectSpace(typeof(Task)))
            Assert.Null(Load<Task>(check, t).Branch);

        // A run that is still going (held at its first progress report) refuses a second one and keeps the main
        // window open.
        f.User.Hold = new ManualResetEventSlim(false);
        // The first run is not awaited; waiting on Holding makes sure it is parked in Report
        // before the second call.
        var first = f.MoveService.MoveAsync(new[] { t }, branch, f.BranchRoot);
        Assert.True(f.User.Holding.Wait(10000));
        var second = f.MoveService.MoveAsync(new[] { t }, branch, f.BranchRoot).Result;
        // Cancel starts false, so only the window controller can set it.
        var closing = new System.Windows.Forms.FormClosingEventArgs(System.Windows.Forms.CloseReason.UserClosing, false);
        var windowController = f.App.CreateController<TaskBranchMoveWindowControllerWin>();
        f.App.CreateWindow(TemplateContext.ApplicationWindow, new Controller[] { windowController }, false, true);
        // OnWindowClosing is non-public and is called through reflection with no sender, on a
        // controller attached to an application window.
        typeof(TaskBranchMoveWindowControllerWin).GetMethod("OnWindowClosing", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(windowController, new object[] { null, closing });
        // Released and cleared, so runs in later tests are not held.
        f.User.Hold.Set();
        f.User.Hold = null;
        var done = first.Result;

        Assert.True(second.Aborted);
        Assert.Contains(f.User.Messages, m => m.StartsWith("Es läuft bereits ein Lauf von \"Bereich ändern\""));
        Assert.True(closing.Cancel);
        // Only the first run changed the task, and the service is idle again afterwards.
        Assert.Equal(1, done.Changed);
        Assert.False(f.MoveService.IsRunning);
    }

    [Fact]
    public void ShowLogListsTheFoldedEntriesAndOpensTheirTask()
    {
        var t = f.CreateTask("Pacht");
        var failedOid = Guid.NewGuid();
        var unclearOid = Guid.NewGuid();
        string logFile;
        // Two open entries for task t, then a later line for the first entry that marks it Done;
        // the loader must fold that line into the first entry, keeping its type and reason.
        using (var log = new BranchMoveLogWriter(Path.Combine(f.Root, "logs")))
        {
            var at = DateTime.Now;
            log.Write(new BranchMoveLogLine { Oid = failedOid, UpdatedAt = at, Type = BranchMoveLogType.TaskFailed, Status = BranchMoveLogStatus.Open, TaskOid = t, TaskSubject = "Pacht", ReasonMessage = "Zugriff verweigert" });
            log.Write(new BranchMoveLogLine { Oid = unclearOid, UpdatedAt = at, Type = BranchMoveLogType.SaveUnclear, Status = BranchMoveLogStatus.Open, TaskOid = t, SourcePath = "/a/p.pdf" });
            log.Write(new BranchMoveLogLine { Oid = failedOid, UpdatedAt = at.AddSeconds(1), Status = BranchMoveLogStatus.Done });
            logFile = log.FilePath;
        }
        // A broken line appended to the file must be skipped and reported to the user as one
        // unread line.
        File.AppendAllText(logFile, "{kaputt\n");
        var (window, _) = f.OpenList<Task>(new Guid[0], typeof(TaskBranchMoveControllerWin), typeof(ListViewProcessCurrentObjectController),
            typeof(BranchMoveLogEntryDoubleClickController), typeof(BranchMoveLogController), typeof(BranchMoveLogReadOnlyController));
        var showLog = ((SingleChoiceAction)window.GetController<TaskBranchMoveControllerWin>().BranchMoveAction).Items.First(i => i.Id == "ShowLog");
        // The ShowLog item becomes active later, so it is polled up to 200 times every 25 ms.
        for (int i = 0; i < 200 && !showLog.Active; i++) Thread.Sleep(25);
        Assert.True(showLog.Active);

        var hints = new List<string>();
        // Captures shown messages, so the hint about the unread line can be checked.
        f.App.ShowViewStrategy.CustomShowMessage += (s, e) => hints.Add(e.MessageOptions.Message);
        f.RunBranchMoveItem(window, "ShowLog");
        var logView = (ListView)window.View;
        // Filtered by t, because the log folders hold entries from other tests too.
        var entries = logView.CollectionSource.List.Cast<BranchMoveLogEntry>().Where(x => x.TaskOid == t).ToList();

        Assert.Equal(2, entries.Count);
        var failed = entries.Single(x => x.Oid == failedOid);
        Assert.Equal((BranchMoveLogType.TaskFailed, BranchMoveLogStatus.Done, "Zugriff verweigert"), (failed.Type, failed.Status, failed.ReasonMessage));
        Assert.Equal(BranchMoveLogType.SaveUnclear, entries.Single(x => x.Oid == unclearOid).Type);
        Assert.False(logView.AllowEdit);
        Assert.Contains(hints, m => m.Contains("1 Zeile nicht gelesen werden"));

        logView.SetSelection(new[] { failed });
        View opened = null;
        EventHandler<ShowViewEventArgs> shown = (s, e) => opened = e.ShowViewParameters.CreatedView;
        f.App.ShowViewStrategy.ViewShown += shown;
        // Opening the failed entry must show the detail view of the task it names, caught through
        // ViewShown.
        window.GetController<ListViewProcessCurrentObjectController>().ProcessCurrentObjectAction.DoExecute();
        f.App.ShowViewStrategy.ViewShown -= shown;
        Assert.Equal(t, ((Task)((DetailView)opened).CurrentObject).Oid);

        logView.SetSelection(entries);
        // Processing the selected entries must answer with the info text checked below.
        window.GetController<BranchMoveLogController>().ProcessEntriesAction.DoExecute();
        Assert.Equal("Die Nachbearbeitung wird nachgeliefert.", f.User.Messages.Last());
        window.Close();
    }

    [Fact]
    public void ShowHelpShowsTheGuideRenderedFromMarkdown()
    {
        var (window, _) = f.OpenList<Task>(new Guid[0], typeof(TaskBranchMoveControllerWin));

        f.RunBranchMoveItem(window, "ShowHelp");

        // The guide opens as a form rather than a view, found among the open forms by its title.
        var form = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Single(x => x.Text == "Bereich ändern – Anleitung");
        var html = form.Controls.OfType<DevExpress.XtraRichEdit.RichEditControl>().Single().HtmlText;
        // Both are closed before the assertions, so a failing check does not leave them open.
        form.Close();
        window.Close();
        Assert.Contains("<h1>Bereich ändern</h1>", html);
        Assert.Contains("<table border=\"1\" cellpadding=\"4\" cellspacing=\"0\">", html);
        Assert.Contains("<strong>Originale\ngelöscht</strong>", html);
    }

    [Fact]
    public void DetailViewMovesTheFilesWhenTheBranchIsChangedAndConfirmed()
    {
        // The controllers post the question to the synchronization context of the thread that creates them, and the
        // move goes on through the context of the thread that answers. Mono's WinForms context posts to the process's
        // first WinForms thread; xunit may run this test on another thread, where nothing pumps that one: then this
        // thread's loop below takes the posts, as the program's UI thread would.
        bool pumpedHere = false;
        // Probe: if a post to a fresh WinForms context runs during this thread's DoEvents, this
        // thread pumps WinForms posts; otherwise a TestThreadContext takes them.
        new System.Windows.Forms.WindowsFormsSynchronizationContext().Post(_ => pumpedHere = true, null);
        System.Windows.Forms.Application.DoEvents();
        var ui = pumpedHere ? null : new TestThreadContext();
        var autoInstall = System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall;
        if (ui != null)
        {
            SynchronizationContext.SetSynchronizationContext(ui);
            // With AutoInstall off, creating WinForms controls does not swap out the installed
            // context; the old value is restored after the loop.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        }
        var t = f.CreateTask("Gutachten", "g.pdf");
        // Not disposed: the detail view uses it, and the task read through it is checked at the
        // end.
        var os = f.App.CreateObjectSpace(typeof(Task));
        var task = Load<Task>(os, t);
        var window = f.App.CreateWindow(TemplateContext.View, new Controller[] {
            f.App.CreateController<TaskBranchMoveDetailControllerWin>(), f.App.CreateController<ModificationsController>() }, false, false);
        window.SetView(f.App.CreateDetailView(os, task, true));

        // The question comes as a message box on the UI thread: the user answers "Ja" (a timer of that thread's
        // message loop presses the button while the box is open).
        using var user = new System.Windows.Forms.Timer { Interval = 50 };
        // Each tick looks for an open modal message box; once one is found the timer stops and the
        // box is answered Yes, so it answers only once.
        user.Tick += (s, e) =>
        {
            var box = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(x => x.Modal && x.GetType().Name.Contains("MessageBox"));
            if (box == null) return;
            user.Stop();
            box.DialogResult = System.Windows.Forms.DialogResult.Yes;
        };
        user.Start();
        // Setting the branch in the detail view is what makes the controller ask the question.
        task.Branch = Load<Branch>(os, f.BranchOid);
        // Up to 1000 rounds of 10 ms, running queued posts and pumping messages (which fires the
        // timer), until the summary appears.
        for (int i = 0; i < 1000 && !f.User.Messages.Any(x => x.StartsWith("Der Vorgang wurde")); i++)
        {
            ui?.Run();
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(10);
        }
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = autoInstall;
        var summary = f.User.WaitForMessage("Der Vorgang wurde");

        Assert.Equal("Der Vorgang wurde in den Bereich 'Nord' verschoben (1 Datei).", summary);
        // The task read through the view's own object space carries the new path.
        Assert.Equal($"{f.BranchRoot}\\Gutachten\\g.pdf", task.Entries.Single().File.FullName);
        Assert.False(File.Exists(Path.Combine(f.DefaultRoot, "Gutachten", "g.pdf")));
        window.Close();
    }

    [Fact]
    public void TaskWhoseOldRootIsOfflineIsRolledBackAndLoggedAsFailed()
    {
        var t = f.CreateTask("Erbschaft", "e.pdf");
        using var os = f.App.CreateObjectSpace(typeof(Branch));
        var offline = f.DefaultRoot + "-offline";
        // Renaming the default root makes the task's source files unreachable; the finally block
        // moves it back for later tests and Dispose.
        Directory.Move(f.DefaultRoot, offline);
        TaskBranchMoveResult result;
        try
        {
            result = f.MoveService.MoveAsync(new[] { t }, Load<Branch>(os, f.BranchOid), f.BranchRoot).Result;
        }
        finally
        {
            Directory.Move(offline, f.DefaultRoot);
        }

        // No task changed and one failure: the task is rolled back to no branch and its old path.
        Assert.Equal((0, 1), (result.Changed, result.Failures.Count));
        Assert.Contains("1 Vorgang nicht geändert (unverändert geblieben)", f.User.Messages.Last());
        using (var check = f.App.CreateObjectSpace(typeof(Task)))
        {
            var task = Load<Task>(check, t);
            Assert.Null(task.Branch);
            Assert.StartsWith(f.DefaultRoot, task.Entries.Single().File.FullName);
        }
        // The loader reads both log folders; the entry of this task must record the failure with
        // the reason for the offline root.
        var entry = BranchMoveLogLoader.Load(new TempLogFolders(Path.Combine(f.Root, "logs"), Path.Combine(f.Root, "trace"))).Entries.Single(x => x.TaskOid == t);
        Assert.Equal(BranchMoveLogType.TaskFailed, entry.Type);
        Assert.Contains("ist nicht verfügbar. Der Vorgang wurde nicht geändert.", entry.ReasonMessage);
    }
}
