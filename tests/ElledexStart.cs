using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Win;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using Elledex.Module;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Tests;

/// <summary>Starts the program's application as Program.Main does (in-memory store), updated and logged on as Admin.
/// Modules that load only with a licence are added by <paramref name="addModules"/> as the licence branch of
/// ApplicationBuilder adds them: those tests start behind the check.</summary>
static class ElledexStart
{
    public static WinApplication Start(string cs, Action<WinApplication> addModules = null)
    {
        if (!cs.Contains("=")) cs = "XpoProvider=InMemoryDataStore;Database=" + cs;
        ElledexModule.CS = cs.ToSecureString(true);
        GlobalConfig.Reset();
        XafTypesInfo.HardReset();
        var app = Elledex.Win.ApplicationBuilder.BuildApplication(cs, true);
        addModules?.Invoke(app);
        app.Setup();
        typeof(XafApplication).GetMethod("CheckCompatibility", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(app, null);
        ((AuthenticationStandardLogonParameters)((SecurityStrategy)app.Security).Authentication.LogonParameters).UserName = "Admin";
        app.Logon();
        return app;
    }

    /// <summary>A temporary folder stored as the document root path (DocumentPathConfig) and loaded as the program loads it.</summary>
    public static string AddDocumentRoot(XafApplication app, string name)
    {
        var root = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        using (var os = app.CreateObjectSpace(typeof(DocumentPathConfig)))
        {
            os.CreateObject<DocumentPathConfig>().RootPath = root;
            os.CommitChanges();
        }
        FilePathOptions.LoadRootPathSettings(app);
        return root;
    }

    /// <summary>A new, empty PostgreSQL database of the tests' role (.ci/run makes the role); the connection string names
    /// the product's provider.</summary>
    public static string NewPostgresDatabase()
    {
        const string server = "Server=localhost;Port=5432;User ID=elledex;Password=elledex";
        var name = "elledex_test_" + Guid.NewGuid().ToString("N");
        using (var connection = new Npgsql.NpgsqlConnection(server + ";Database=postgres"))
        {
            connection.Open();
            using var command = new Npgsql.NpgsqlCommand($"CREATE DATABASE {name}", connection);
            command.ExecuteNonQuery();
        }
        return $"XpoProvider=PostgreSqlCitext;{server};Database={name}";
    }

    public static void Commit(string cs, Action<UnitOfWork> change)
    {
        using var uow = new UnitOfWork(XpoDefault.GetDataLayer(cs, AutoCreateOption.DatabaseAndSchema));
        change(uow);
        uow.CommitChanges();
    }

    /// <summary>Runs the views without a context on this thread (it has no message loop): what they start and post runs
    /// on the thread pool, and no WinForms context is installed here, not even by a dialog shown meanwhile.</summary>
    public static void WithoutContext(Action run)
    {
        var context = System.Threading.SynchronizationContext.Current;
        System.Threading.SynchronizationContext.SetSynchronizationContext(null);
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        try { run(); }
        finally
        {
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = true;
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    /// <summary>Waits up to <paramref name="seconds"/> for <paramref name="condition"/>, running <paramref name="pump"/>
    /// (if any) between the looks.</summary>
    public static void WaitFor(Func<bool> condition, int seconds = 10, Action pump = null)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Xunit.Assert.True(DateTime.Now < end, "timed out");
            pump?.Invoke();
            System.Threading.Thread.Sleep(50);
        }
    }

    /// <summary>The user answers each message box with <paramref name="answer"/> (a timer of this thread's message loop
    /// presses the button while a box is open) until the returned timer is stopped or disposed.</summary>
    public static System.Windows.Forms.Timer AnswerMessageBoxes(System.Windows.Forms.DialogResult answer)
    {
        var user = new System.Windows.Forms.Timer { Interval = 50 };
        user.Tick += (_, _) =>
        {
            var box = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(x => x.Modal && x.GetType().Name.Contains("MessageBox"));
            if (box != null) box.DialogResult = answer;
        };
        user.Start();
        return user;
    }

    /// <summary>The item the mail worker queued for the task's sent mail (looked for up to 5 s), or null.</summary>
    public static Elledex.Mapi.MailWorkerItem QueuedMail(Elledex.Module.Win.Services.IMailWorkerItemStore store, Guid taskOid)
    {
        Elledex.Mapi.MailWorkerItem queued = null;
        for (var i = 0; i < 50 && queued == null; i++, System.Threading.Thread.Sleep(100))
            queued = store.LoadAllAsync().Result.Items.FirstOrDefault(x => x.TaskOid == taskOid);
        return queued;
    }
}
