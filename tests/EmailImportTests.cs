/*
 * Builds the application with the e-mail import module and drives the import through the same
 * entry points the UI uses: the profile list's actions, the import service, the worker controller
 * and the mails selected in Outlook. Import profiles map "Field: value" lines of a mail body onto
 * contact properties, and each test commits its profiles in one object space and checks the result
 * in a fresh one, so only committed data counts. Messages the application would show are caught
 * through CustomShowMessage and marked handled. Since imports run asynchronously, the tests poll
 * with short delays up to a fixed limit. Folders get a new Guid in their names because the fixture
 * and its document root are shared by every test in the class.
 */
using System;
using System.IO;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Win;
using Elledex.Module;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Services;
using Elledex.Module.Win.Controllers;
using Elledex.Module.Win.Services;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Xunit;
using TaskObject = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

/// <summary>The application built as Program.Main builds it, with the e-mail import module added as the licence branch of ApplicationBuilder adds it.</summary>
public sealed class EmailImportAppFixture : IDisposable
{
    /// <summary>
    /// One application shared by all tests of the class; disposed only when the fixture is.
    /// </summary>
    public WinApplication App { get; }
    /// <summary>
    /// Folder made by AddDocumentRoot; every test folder lives below it, so deleting it in Dispose
    /// removes everything the tests wrote.
    /// </summary>
    public string Root { get; }

    public EmailImportAppFixture()
    {
        // The callback adds the import module while the application is being built, so its
        // controllers and types exist when the tests ask for them.
        App = ElledexStart.Start("EmailImportTests", app => app.Modules.Add<EmailImport.Module.EmailImportModule>());
        Root = ElledexStart.AddDocumentRoot(App, "emailimport");
    }

    /// <summary>The service as the licence branch registers it (scoped, built from the application provider).</summary>
    public IEmailImportService Service()
    {
        // Prefers the provider registered in the application's services, but only when it already
        // holds an application; otherwise a WinApplicationProvider bound to App stands in, so the
        // service can always reach the application.
        var provider = App.ServiceProvider?.GetService<IApplicationProvider>();
        if (provider?.Application is null)
        {
            var win = new WinApplicationProvider();
            win.SetApplication(App);
            provider = win;
        }
        // A new service on each call, reading from the system file system and getting mail sources
        // from MailSourceFactory.
        return new EmailImportService(provider, Elledex.Mail.SystemMailFileSystem.Instance, new Elledex.Mapi.MailSourceFactory());
    }

    public void Dispose()
    {
        // The application is disposed before the root is deleted; the recursive delete also
        // removes mails the tests left behind.
        App.Dispose();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// xUnit creates the fixture once and hands the same instance to every test, so the store and the
/// folders are shared.
/// </summary>
public class EmailImportTests : IClassFixture<EmailImportAppFixture>
{
    readonly EmailImportAppFixture f;
    public EmailImportTests(EmailImportAppFixture fixture) => f = fixture;

    /// <summary>
    /// Writes a plain-text mail with a fixed sender, recipient and date and returns its path; the
    /// body lines take the "Field: value" form that the profile's ":" separator splits.
    /// </summary>
    static string WriteEml(string folder, string name, string subject, string body)
    {
        var message = new MimeMessage { Subject = subject, Date = new DateTimeOffset(2026, 3, 4, 10, 20, 30, TimeSpan.Zero) };
        message.From.Add(new MailboxAddress("Anna Absender", "anna@example.org"));
        message.To.Add(new MailboxAddress("Service", "service@example.org"));
        message.Body = new TextPart("plain") { Text = body };
        var path = Path.Combine(folder, name);
        message.WriteTo(path);
        return path;
    }

    /// <summary>
    /// Creates the profile and its two mappings in the given object space but does not commit;
    /// callers change what they need and then commit. "Firma" fills Contact.CompanyName and "Name"
    /// fills Contact.LastName.
    /// </summary>
    ImportProfile NewProfile(IObjectSpace os, string name, string subject, string folder)
    {
        var profile = os.CreateObject<ImportProfile>();
        profile.Name = name;
        profile.EmailSubject = subject;
        profile.Separator = ":";
        profile.MonitoredFolder = folder;
        // Priority 5. The Outlook test raises one profile to 9 to check that the higher one wins
        // when no profile is chosen.
        profile.Prioritaet = 5;
        var company = os.CreateObject<MappingtItem>();
        company.NameInEMail = "Firma";
        company.NameInElledex = "Contact.CompanyName";
        profile.Mappings.Add(company);
        var lastName = os.CreateObject<MappingtItem>();
        lastName.NameInEMail = "Name";
        lastName.NameInElledex = "Contact.LastName";
        profile.Mappings.Add(lastName);
        return profile;
    }

    [Fact]
    public void ImportProfileWithMappingsIsStoredAndListed()
    {
        // Committed and disposed before reading back, so the check below sees what the store
        // holds, not objects still in memory.
        using (var os = f.App.CreateObjectSpace(typeof(ImportProfile)))
        {
            NewProfile(os, "Formular", "Anfrage*", f.Root);
            os.CommitChanges();
        }
        using var os2 = f.App.CreateObjectSpace(typeof(ImportProfile));
        // Single fails if no profile with this name was stored, or if more than one was.
        var stored = os2.GetObjects<ImportProfile>(new BinaryOperator("Name", "Formular")).Single();
        Assert.Equal(new[] { "Firma", "Name" }, stored.Mappings.Select(m => m.NameInEMail).OrderBy(n => n).ToArray());
        // Adding a mapping to profile.Mappings must also set its ImportProfile back-reference, and
        // the reference must resolve to the same instance in the reading object space.
        Assert.All(stored.Mappings, m => Assert.Same(stored, m.ImportProfile));
    }

    [Fact]
    public async System.Threading.Tasks.Task FolderImportFilesMatchingMailsAsTaskEntriesAndToastsTheCount()
    {
        // A folder of its own, so the profile below sees only the two mails written here.
        var folder = Path.Combine(f.Root, "import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The subject matches the profile's pattern "Anfrage*", so only this mail is imported; the
        // "Newsletter" mail must stay in the folder.
        var matching = WriteEml(folder, "a.eml", "Anfrage Web", "Name: Ahrens\nFirma: Acme Import GmbH\n");
        var other = WriteEml(folder, "b.eml", "Newsletter", "Name: Nichts\n");
        Guid profileOid;
        using (var os = f.App.CreateObjectSpace(typeof(ImportProfile)))
        {
            // The Oid is taken before the commit and later used to find the same profile in other
            // object spaces.
            profileOid = NewProfile(os, "Web", "Anfrage*", folder).Oid;
            os.CommitChanges();
        }

        var toasts = new System.Collections.Generic.List<string>();
        // Setting Handled stops the message from being shown; its text is collected for the
        // assertions.
        EventHandler<DevExpress.ExpressApp.ShowMessageEventArgs> onMessage = (s, e) => { toasts.Add(e.MessageOptions.Message); e.Handled = true; };
        f.App.ShowViewStrategy.CustomShowMessage += onMessage;
        Window main = null, list = null;
        try
        {
            // The main window with the module's window controller, then the profile list with its list controller.
            main = f.App.CreateWindow(TemplateContext.ApplicationWindow, new Controller[] { f.App.CreateController<EMailImportMainWindowController>() }, false, true);
            // The list view gets an object space of its own, which it keeps while the window is
            // open.
            var pos = f.App.CreateObjectSpace(typeof(ImportProfile));
            var view = f.App.CreateListView(pos, typeof(ImportProfile), true);
            list = f.App.CreateWindow(TemplateContext.View, new Controller[] { f.App.CreateController<ImportProfileListViewController>() }, false, false);
            list.SetView(view);
            // The action works on the list's selection, so the committed profile is loaded into
            // the view's object space and selected.
            view.SetSelection(new[] { pos.GetObjectByKey<ImportProfile>(profileOid) }.ToList());
            // The action is found by its caption, so changing the caption breaks this lookup.
            var action = (SimpleAction)list.GetController<ImportProfileListViewController>().Actions.First(a => a.Caption == "Profil ausführen für 'Import-Ordner'");
            Assert.True(action.Active && action.Enabled);
            // Execution returns before the import has finished; the loop below waits up to 100 ×
            // 100 ms for the result toast.
            action.DoExecute();
            for (var i = 0; i < 100 && toasts.Count == 0; i++)
                await System.Threading.Tasks.Task.Delay(100);
        }
        finally
        {
            // Unhooked in finally so later tests do not collect these messages.
            f.App.ShowViewStrategy.CustomShowMessage -= onMessage;
            list?.Close();
            main?.Close();
            // Disposed as the host disposes a closed window, so its controller gives up the import.
            main?.Dispose();
        }

        // Exactly one toast with the count 1: a.eml matched and b.eml did not.
        Assert.Equal(new[] { "1 E-Mails wurden importiert." }, toasts);
        // The imported mail is gone from the folder, while the mail that did not match is left
        // alone.
        Assert.False(File.Exists(matching));
        Assert.True(File.Exists(other));
        using var check = f.App.CreateObjectSpace(typeof(TaskObject));
        // The task carries the mail's subject; its contact gets the two mapped body fields, and
        // the sender's address becomes Email1Address.
        var task = check.GetObjects<TaskObject>(new BinaryOperator("Subject", "Anfrage Web")).Single();
        Assert.Equal("Acme Import GmbH", task.Contact?.CompanyName);
        Assert.Equal("Ahrens", task.Contact?.LastName);
        Assert.Equal("anna@example.org", task.Contact?.Email1Address);
        Assert.Contains(task.Entries, x => x.Subject == "Anfrage Web");
    }
    [Fact]
    public async System.Threading.Tasks.Task MisconfiguredProfilesLeaveTheMailInTheFolderAndShowTheErrorFlyout()
    {
        // Two folders, one per profile, so each profile sees only its own mail.
        var unknownField = Path.Combine(f.Root, "unknown-" + Guid.NewGuid().ToString("N"));
        var noTarget = Path.Combine(f.Root, "notarget-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(unknownField);
        Directory.CreateDirectory(noTarget);
        // Besides a mapped field, the body carries a field that the error toast checked below
        // reports as not existing.
        var mail1 = WriteEml(unknownField, "a.eml", "Auftrag 1", "Name: Berg\nUPGibtsNicht: 1\n");
        var mail2 = WriteEml(noTarget, "a.eml", "Auftrag 2", "Name: Berg\n");
        Guid p1, p2;
        using (var os = f.App.CreateObjectSpace(typeof(ImportProfile)))
        {
            // The first profile has only the two usual mappings.
            p1 = NewProfile(os, "Unbekannt", "Auftrag*", unknownField).Oid;
            var profile2 = NewProfile(os, "OhneZiel", "Auftrag*", noTarget);
            // The second profile gets a mapping with a default value but no target property; that
            // alone must stop the import.
            var missing = os.CreateObject<MappingtItem>();
            missing.NameInEMail = "Kategorie";
            missing.DefaultValueString = "Web";
            profile2.Mappings.Add(missing);
            p2 = profile2.Oid;
            os.CommitChanges();
        }

        var toasts = new System.Collections.Generic.List<string>();
        EventHandler<DevExpress.ExpressApp.ShowMessageEventArgs> onMessage = (s, e) => { toasts.Add(e.MessageOptions.Message); e.Handled = true; };
        f.App.ShowViewStrategy.CustomShowMessage += onMessage;
        try
        {
            // The service is called directly rather than through an action; ShowImportResult then
            // turns each result into a toast, in profile order.
            using var pos = f.App.CreateObjectSpace(typeof(ImportProfile));
            foreach (var oid in new[] { p1, p2 })
            {
                var result = await f.Service().ImportFromMonitoredFolderAsync(pos.GetObjectByKey<ImportProfile>(oid));
                // Neither misconfiguration may import anything, so both counts are zero.
                Assert.Equal(0, result.ImportedEMailsCount);
                EMailImportMainWindowController.ShowImportResult(result, f.App);
            }
        }
        finally
        {
            f.App.ShowViewStrategy.CustomShowMessage -= onMessage;
        }

        // Two toasts in the order of the loop: the unknown field first, the mapping without a
        // target second.
        Assert.Equal(2, toasts.Count);
        Assert.StartsWith("Es wurden keine E-Mails importiert.", toasts[0]);
        Assert.Contains("UPGibtsNicht existiert / existieren nicht.", toasts[0]);
        Assert.Contains("Die Feldzuordnung 'Kategorie' hat den Standardwert 'Web', aber keinen 'Name in Elledex'.", toasts[1]);
        // A mail that was not imported stays in its folder.
        Assert.True(File.Exists(mail1));
        Assert.True(File.Exists(mail2));
        using var check = f.App.CreateObjectSpace(typeof(TaskObject));
        // No task was created for either mail.
        Assert.Empty(check.GetObjects<TaskObject>(CriteriaOperator.Parse("StartsWith(Subject, 'Auftrag')")));
    }

    [Fact]
    public async System.Threading.Tasks.Task WorkerImportsAllProfilesAndMovesFailedFilesIntoTheManualImportFolder()
    {
        // Both mails match the profile's pattern "Worker*"; only the second carries a field the
        // import rejects.
        var folder = Path.Combine(f.Root, "worker-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var good = WriteEml(folder, "gut.eml", "Worker Anfrage", "Name: Lang\n");
        var bad = WriteEml(folder, "fehler.eml", "Worker Fehler", "Name: Kurz\nUPFehlt: 1\n");
        using (var os = f.App.CreateObjectSpace(typeof(ImportProfile)))
        {
            NewProfile(os, "Worker", "Worker*", folder);
            os.CommitChanges();
        }
        // The manual import folder (Documents\ElledexFileImport), made by FileImportController when it starts.
        var manual = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElledexFileImport");
        // Created in case it does not exist yet, because the worker moves failed mails into it.
        Directory.CreateDirectory(manual);
        MessageOptions flyout = null;
        // The whole MessageOptions object is kept rather than its text, so that the flyout's
        // OkDelegate can be called like a click on OK.
        EventHandler<DevExpress.ExpressApp.ShowMessageEventArgs> onMessage = (s, e) => { flyout = e.MessageOptions; e.Handled = true; };
        f.App.ShowViewStrategy.CustomShowMessage += onMessage;
        // Any message box raised during the run is answered Yes, whatever its text and caption, so
        // no dialog waits for input.
        DevExpress.XtraEditors.XtraMessageBox.Answer = (text, caption) => System.Windows.Forms.DialogResult.Yes;
        // The worker controller runs together with the main window controller in one application
        // window.
        var main = f.App.CreateWindow(TemplateContext.ApplicationWindow, new Controller[] { f.App.CreateController<EMailImportMainWindowController>(), f.App.CreateController<EMailImportWorkerController>() }, false, true);
        try
        {
            // What the controller does 15 s after the start (and then hourly).
            main.GetController<EMailImportWorkerController>().StartWorker();
            // Waits up to ten seconds for the error flyout.
            for (var i = 0; i < 100 && flyout == null; i++)
                await System.Threading.Tasks.Task.Delay(100);
            Assert.Contains("UPFehlt existiert / existieren nicht.", flyout.Message);
            // When the flyout appears, the good mail has already been imported and removed from
            // the folder.
            Assert.False(File.Exists(good));
            // Confirming the flyout moves the failed mail into the manual import folder; the loop
            // waits up to five seconds for it to leave the watched folder.
            flyout.OkDelegate();
            for (var i = 0; i < 50 && File.Exists(bad); i++)
                await System.Threading.Tasks.Task.Delay(100);
            Assert.True(File.Exists(Path.Combine(manual, "fehler.eml")));
        }
        finally
        {
            f.App.ShowViewStrategy.CustomShowMessage -= onMessage;
            // Reset so later code that shows message boxes is not answered by this test.
            DevExpress.XtraEditors.XtraMessageBox.Answer = null;
            main.Close();
            main.Dispose();
            // The moved file is deleted because the manual import folder lies outside the
            // fixture's root and is not cleaned up with it.
            File.Delete(Path.Combine(manual, "fehler.eml"));
        }
        // With the main window closed no instance owns the import: a run started now stops at once.
        var late = WriteEml(folder, "spaet.eml", "Worker Spät", "Name: Spät\n");
        // Called after the main window has been disposed; because no instance owns the import, the
        // run must import nothing and leave the new mail in place.
        var after = await EMailImportMainWindowController.ImportFromMonitoredFolderAllProfilesAsync();
        Assert.Equal(0, after.ImportedEMailsCount);
        Assert.True(File.Exists(late));
    }

    /// <summary>
    /// Uses Outlook through NetOffice: creates a mail, moves it into the default Inbox and adds it
    /// to the active explorer's selection, which is what the "Markierte in Outlook" action reads.
    /// </summary>
    static NetOffice.OutlookApi.MailItem InOutlookInbox(string subject, string body, string sender)
    {
        var outlook = new NetOffice.OutlookApi.Application();
        var mail = (NetOffice.OutlookApi.MailItem)outlook.CreateItem(NetOffice.OutlookApi.Enums.OlItemType.olMailItem);
        mail.Subject = subject;
        mail.Body = body;
        mail.SenderEmailAddress = sender;
        mail.To = "service@example.org";
        mail.Move(outlook.Session.GetDefaultFolder(NetOffice.OutlookApi.Enums.OlDefaultFolders.olFolderInbox));
        outlook.ActiveExplorer().Selection.Add(mail);
        return mail;
    }

    [Fact]
    public async System.Threading.Tasks.Task MarkedOutlookMailsImportWithTheChosenOrHighestPriorityProfileAndAreFlaggedOrDeleted()
    {
        // Both profiles match "Outlook*". The high one (priority 9) maps "Name" to FirstName, so
        // the contact property that receives the name shows which profile did the import.
        Guid low;
        using (var os = f.App.CreateObjectSpace(typeof(ImportProfile)))
        {
            low = NewProfile(os, "Outlook niedrig", "Outlook*", f.Root).Oid;
            var high = NewProfile(os, "Outlook hoch", "Outlook*", f.Root);
            high.Prioritaet = 9;
            high.Mappings.Single(m => m.NameInEMail == "Name").NameInElledex = "Contact.FirstName";
            os.CommitChanges();
        }
        // A concurrent queue, because without a synchronization context the handler and the
        // polling loop may run on different threads.
        var toasts = new System.Collections.Concurrent.ConcurrentQueue<string>();
        EventHandler<DevExpress.ExpressApp.ShowMessageEventArgs> onMessage = (s, e) => { toasts.Enqueue(e.MessageOptions.Message); e.Handled = true; };
        f.App.ShowViewStrategy.CustomShowMessage += onMessage;
        Window main = null, list = null, tasks = null;
        // The current context is saved and cleared so that awaited continuations run on the thread
        // pool; it is restored in finally.
        var context = System.Threading.SynchronizationContext.Current;
        System.Threading.SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            main = f.App.CreateWindow(TemplateContext.ApplicationWindow, new Controller[] { f.App.CreateController<EMailImportMainWindowController>() }, false, true);

            // "E-Mail importieren (Markierte in Outlook)" with the chosen profile: filed, the Outlook mail flagged done.
            var first = InOutlookInbox("Outlook Anfrage 1", "Name: Kranz\nFirma: Olk GmbH\n", "kranz@example.org");
            var pos = f.App.CreateObjectSpace(typeof(ImportProfile));
            var view = f.App.CreateListView(pos, typeof(ImportProfile), true);
            list = f.App.CreateWindow(TemplateContext.View, new Controller[] { f.App.CreateController<ImportProfileListViewController>() }, false, false);
            list.SetView(view);
            // The low-priority profile is selected on purpose: a chosen profile must win over the
            // higher one, so the name is expected in LastName.
            view.SetSelection(new[] { pos.GetObjectByKey<ImportProfile>(low) }.ToList());
            ((SimpleAction)list.GetController<ImportProfileListViewController>().Actions.First(a => a.Caption == "E-Mail importieren (Markierte in Outlook)")).DoExecute();
            // Waits until the toast has arrived and Outlook marks the mail's flag as complete.
            for (var i = 0; i < 100 && (toasts.Count == 0 || first.FlagStatus != NetOffice.OutlookApi.Enums.OlFlagStatus.olFlagComplete); i++)
                await System.Threading.Tasks.Task.Delay(100);
            Assert.Equal(new[] { "1 E-Mails wurden importiert." }, toasts);
            Assert.Equal(NetOffice.OutlookApi.Enums.OlFlagStatus.olFlagComplete, first.FlagStatus);

            // "E-Mail importieren" in the task list: the highest-priority matching profile; with "move to Elledex" the mail is deleted.
            GlobalConfig.Instance.MoveToElledexEMail = true;
            var second = InOutlookInbox("Outlook Anfrage 2", "Name: Lind\nFirma: Olk GmbH\n", "lind@example.org");
            // The task list's controller has exactly one action. No profile is chosen here, so the
            // highest-priority matching profile is used and the name is expected in FirstName.
            tasks = f.App.CreateWindow(TemplateContext.View, new Controller[] { f.App.CreateController<TaskEmailImportController>() }, false, false);
            tasks.SetView(f.App.CreateListView(f.App.CreateObjectSpace(typeof(TaskObject)), typeof(TaskObject), true));
            ((SimpleAction)tasks.GetController<TaskEmailImportController>().Actions.Single()).DoExecute();
            var inbox = new NetOffice.OutlookApi.Application().Session.GetDefaultFolder(NetOffice.OutlookApi.Enums.OlDefaultFolders.olFolderInbox);
            // Waits for the second toast and for the mail to leave the Inbox.
            for (var i = 0; i < 100 && (toasts.Count < 2 || inbox.Items.Contains(second)); i++)
                await System.Threading.Tasks.Task.Delay(100);
            Assert.Equal("1 E-Mails wurden importiert.", toasts.Last());
            Assert.DoesNotContain(second, inbox.Items);
        }
        finally
        {
            GlobalConfig.Instance.MoveToElledexEMail = false;
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            f.App.ShowViewStrategy.CustomShowMessage -= onMessage;
            tasks?.Close();
            list?.Close();
            main?.Close();
            // Disposed as the host disposes a closed window, so its controller gives up the import.
            main?.Dispose();
        }
        using var check = f.App.CreateObjectSpace(typeof(TaskObject));
        // LastName shows that the chosen low-priority profile was used.
        Assert.Equal("Kranz", check.GetObjects<TaskObject>(new BinaryOperator("Subject", "Outlook Anfrage 1")).Single().Contact?.LastName);
        // FirstName shows that the highest-priority profile was used.
        Assert.Equal("Lind", check.GetObjects<TaskObject>(new BinaryOperator("Subject", "Outlook Anfrage 2")).Single().Contact?.FirstName);
    }
}
