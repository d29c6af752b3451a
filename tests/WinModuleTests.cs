using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Win;
using Elledex.Module.BusinessObjects;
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
    public WinApplication App { get; }
    public WinModuleStrategy Strategy { get; }
    internal TestThreadContext Ui { get; } = new TestThreadContext();
    public WinModuleApp()
    {
        App = ElledexStart.Start("WinModuleTests");
        App.ShowViewStrategy = Strategy = new WinModuleStrategy(App);
        var context = SynchronizationContext.Current;
        var autoInstall = System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall;
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(Ui);
        Strategy.ShowStartupWindow();
        SynchronizationContext.SetSynchronizationContext(context);
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = autoInstall;
    }

    /// <summary>The window knows it is the main window only after its controllers were added: activates one now.</summary>
    public T Activate<T>() where T : Controller
    {
        var c = App.MainWindow.GetController<T>();
        if (!c.Active)
        {
            c.Active["main window"] = false;
            c.Active.RemoveItem("main window");
        }
        return c;
    }

    public void Dispose()
    {
        App.MainWindow.GetController<IOpenProtocolController>().Active["closed"] = false;
        foreach (var w in Strategy.Shown) w.Dispose();
        Strategy.MainForm?.Dispose();
        App.Dispose();
    }
}

/// <summary>The product's strategy; windows are recorded, not shown (no forms, no modal dialogs).</summary>
public sealed class WinModuleStrategy : Elledex.Module.Win.MdiShowViewStrategyElledex
{
    public WinModuleStrategy(XafApplication application) : base(application) { }
    public List<Window> Shown { get; } = new List<Window>();
    protected override void ShowViewInWindow(Window window, bool isModal) => Shown.Add(window);
    public void Load() => OnStartupWindowLoad();
}

public class WinModuleTests : IClassFixture<WinModuleApp>
{
    readonly WinModuleApp f;
    readonly WinApplication app;
    public WinModuleTests(WinModuleApp fixture) { f = fixture; app = fixture.App; }

    T WaitFor<T>(Func<T> get, int seconds = 30) where T : class
    {
        var end = DateTime.Now.AddSeconds(seconds);
        T result;
        while ((result = get()) == null)
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(50);
            f.Ui.Run();
        }
        return result;
    }

    Task NewTask(IObjectSpace os, string subject)
    {
        var t = os.CreateObject<Task>();
        t.Subject = subject;
        return t;
    }

    [Fact]
    public void IOpenLinkOfASecondStartOpensTheTaskInTheRunningProgram()
    {
        f.Activate<IOpenProtocolController>();
        Guid oid;
        using (var os = app.CreateObjectSpace(typeof(Task)))
        {
            oid = NewTask(os, "Link-Vorgang").Oid;
            os.CommitChanges();
        }
        // The link starts the program a second time: it hands the id to the watched folder and exits with 0.
        var exe = Path.Combine(Path.GetDirectoryName(typeof(WinModuleTests).Assembly.Location), "Elledex.Win.exe");
        WaitFor(() => IOpenProtocolController.GetIOpenFolderPath());
        using (var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" iopen:{oid}") { UseShellExecute = false }))
        {
            Assert.True(p.WaitForExit(30000));
            Assert.Equal(0, p.ExitCode);
        }
        var shown = WaitFor(() => f.Strategy.Shown.FirstOrDefault(w => (w.View?.CurrentObject as Task)?.Oid == oid));
        Assert.Equal(ViewEditMode.View, ((DetailView)shown.View).ViewEditMode);
    }
}
