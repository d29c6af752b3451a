/*
 * Drives the application's Outlook features end to end and checks their results in Outlook itself.
 * Covered are new mails for contacts and tasks, replies to filed .msg entries, draft mails, status
 * mails, contact import and export, and filing and syncing appointments. OutlookAppFixture starts
 * the app once for the whole class, adds a document root and replaces the show-view strategy with
 * a formless one. It also builds a main window holding only the contact export and calendar sync
 * worker controllers, which other controllers look up. Each test creates its own contact and task
 * with NewTask, opens windows, executes actions directly and reads Outlook through a new
 * Application: the active inspector's current item, Sent Mail and the Contacts folders. Because
 * the app is shared, global config switches and event handlers are always undone in finally
 * blocks.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Win.Controllers;
using Elledex.Module.Win.Controllers.Exports;
using Elledex.Module.Win.Controllers.Sync;
using Elledex.Module.Win.Services;
using Microsoft.Extensions.DependencyInjection;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using Xunit;
using OlApp = NetOffice.OutlookApi.Application;
using MailItem = NetOffice.OutlookApi.MailItem;
using TaskObject = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

/// <summary>The application as Program.Main builds it, on a machine where Outlook (the in-memory stand-in) is registered.</summary>
public sealed class OutlookAppFixture : IDisposable
{
    /// <summary>Outlook's class registration, as its setup leaves it (Mono keeps the registry per user); the e-mail actions look for it once per process.</summary>
    [ModuleInitializer]
    internal static void RegisterOutlook() => Microsoft.Win32.Registry.ClassesRoot.CreateSubKey("Outlook.Application")?.Dispose();

    public XafApplication App { get; }
    public string Root { get; }

    /// <summary>
    /// The order matters: the app must exist before a document root can be added, and the formless
    /// strategy must be in place before any window is created, so that no window needs a real form.
    /// </summary>
    public OutlookAppFixture()
    {
        App = ElledexStart.Start("OutlookTests");
        Root = ElledexStart.AddDocumentRoot(App, "outlook");
        App.ShowViewStrategy = new FormlessShowViewStrategy(App);
        // A main window with the contact export and calendar sync workers (only): the views' controllers ask for it.
        ElledexStart.WithoutContext(() =>
        {
            // In CreateWindow, false means only the three listed controllers are added, and true
            // makes the window the application's main window, which App.MainWindow returns later.
            var main = (DevExpress.ExpressApp.Win.WinWindow)App.CreateWindow(TemplateContext.ApplicationWindow, new Controller[] { App.CreateController<ExportContactToOutlookWorkerController>(),
                App.CreateController<SyncAppointmentMasterController>(), App.CreateController<OutlookSyncWorkerController>() }, false, true);
            // A bare Form is attached so the WinWindow has a WinForms host; the form is never
            // shown.
            main.SetForm(new System.Windows.Forms.Form());
        });
    }

    /// <summary>
    /// The main window is closed before the app is disposed. The document root is then deleted
    /// recursively, which also removes the .msg files tests save under it.
    /// </summary>
    public void Dispose()
    {
        App.MainWindow.Close();
        App.Dispose();
        System.IO.Directory.Delete(Root, true);
    }
}

public class OutlookTests : IClassFixture<OutlookAppFixture>
{
    readonly XafApplication app;
    readonly string root;
    public OutlookTests(OutlookAppFixture fixture) => (app, root) = (fixture.App, fixture.Root);

    /// <summary>
    /// Each access creates a new Outlook Application and returns its Session; the tests use it only
    /// to reach default folders.
    /// </summary>
    static NameSpace Outlook => new OlApp().Session;

    /// <summary>
    /// The object passed in comes from another object space, so it is loaded into a new one with
    /// GetObject before the detail view is built. Callers get that object space through the out
    /// parameter so they can commit edits made in the view. The window gets all controllers (null
    /// list, true) and is not the main window.
    /// </summary>
    Window Show(object obj, out IObjectSpace os)
    {
        os = app.CreateObjectSpace(obj.GetType());
        var window = app.CreateWindow(TemplateContext.View, null, true, false);
        window.SetView(app.CreateDetailView(os, os.GetObject(obj)));
        return window;
    }

    (Contact, TaskObject) NewTask(string lastName)
    {
        // The object space is disposed after the commit, so the returned contact and task are only
        // used for their keys and values; any view reloads them into its own object space.
        using var os = app.CreateObjectSpace(typeof(TaskObject));
        var contact = os.CreateObject<Contact>();
        contact.FirstName = "Erika";
        contact.LastName = lastName;
        // The address is the last name in lower case plus a fixed domain, so each test's contact
        // can be told apart by address.
        contact.Email1Address = lastName.ToLower() + "@example.org";
        // The mail assertions later expect this greeting at the very start of a generated body.
        contact.LetterTitle = "Sehr geehrte Frau " + lastName;
        var task = os.CreateObject<TaskObject>();
        task.Subject = "Anfrage " + lastName;
        task.Contact = contact;
        os.CommitChanges();
        return (contact, task);
    }

    [Fact]
    public void NewEmailToContactAndTaskIsShownInOutlookAndQueuedOnSend()
    {
        var (contact, task) = NewTask("Muster");
        var window = Show(contact, out _);
        // The contact's e-mail action is checked to be both active and enabled before its first
        // item is executed.
        var action = window.GetController<ContactNewEmailController>().NewEmailParent;
        Assert.True(action.Active && action.Enabled);
        action.DoExecute(action.Items[0]);
        // The generated mail is read back from the inspector Outlook currently has open.
        var mail = (MailItem)new OlApp().ActiveInspector().CurrentItem;
        Assert.Equal("muster@example.org", mail.To);
        Assert.StartsWith("Sehr geehrte Frau Muster", mail.Body);
        // Discarding closes the mail without saving, so it leaves no item behind.
        mail.Close(OlInspectorClose.olDiscard);
        window.Close();

        // "E-Mail (direkt)" on the task: the contact's address, the greeting, the task tag; Send queues it for filing.
        window = Show(task, out _);
        var reply = window.GetController<TaskNewEmailReplyControllerWin>();
        // The parent action is executed with its direct item, which goes straight to an Outlook
        // mail.
        reply.NewEmailParent.DoExecute(reply.NewEmailDirect);
        mail = (MailItem)new OlApp().ActiveInspector().CurrentItem;
        Assert.Equal("muster@example.org", mail.To);
        Assert.StartsWith("Sehr geehrte Frau Muster", mail.Body);
        // The body carries a task tag built from the task's OITaskID; the sent-mail check in the
        // draft test relies on the same tag.
        Assert.Contains($"<VorgangID:{task.OITaskID}>", mail.Body);
        mail.Send();
        window.Close();
        // After Send, the mail must show up in Outlook's Sent Mail folder.
        Assert.Contains(mail, Outlook.GetDefaultFolder(OlDefaultFolders.olFolderSentMail).Items);
        var store = app.ServiceProvider.GetRequiredService<IMailWorkerItemStore>();
        // The store is looked up by the task's Oid to find the mail queued for filing against the
        // task.
        var queued = ElledexStart.QueuedMail(store, task.Oid);
        Assert.NotNull(queued);
        // The queued item is deleted so later tests using the shared store start without it.
        store.DeleteAsync(queued).Wait();
    }

    [Fact]
    public void ReplyAddAddressesAndVcfFillTheOpenOutlookMail()
    {
        var (contact, task) = NewTask("Reply");
        // The original mail is sent first and its sender address is set afterwards; the reply
        // built from the saved .msg is expected to go to that sender.
        var original = (MailItem)new OlApp().CreateItem(OlItemType.olMailItem);
        original.Subject = "Frage";
        original.Body = "Wann kommt die Lieferung?";
        original.SendUsingAccount = null;
        original.To = "service@example.org";
        original.Send();
        original.SenderEmailAddress = "reply@example.org";
        var msg = System.IO.Path.Combine(root, "Frage.msg");
        // The .msg is saved under the document root, so the fixture's Dispose removes it.
        original.SaveAs(msg, OlSaveAsType.olMSG);

        // "Antworten" on the mail entry selected in the task's entries list: the dialog, accepted, opens the reply.
        using (var eos = app.CreateObjectSpace(typeof(TaskEntry)))
        {
            // The entry points its Email file at the saved .msg and is added to the task's entries
            // in a separate committed object space, so the task view loads it from storage.
            var entry = eos.CreateObject<TaskEntry>();
            entry.File = eos.CreateObject<Email>();
            entry.File.FullName = msg;
            eos.GetObject(task).Entries.Add(entry);
            eos.CommitChanges();
        }
        var window = Show(task, out _);
        // Controls are created so the detail view's task-entries list property editor exists and
        // can be fetched.
        window.View.CreateControls();
        var entries = window.View.GetTaskEntriesListPropertyEditorFromDetailView();
        // The task view's MasterFrameController finds no editors when activated (the stand-in makes them with the controls): the master frame as it would pass it.
        entries.Frame.GetController<Elledex.Module.Controllers.BaseControllers.MasterFrameController>().MasterFrame = window;
        // The selection is made from the view's own current task, so the entry belongs to the list
        // view's object space.
        entries.ListView.SetSelection(new[] { ((TaskObject)window.View.CurrentObject).Entries.Single(x => x.File is Email) });
        var answer = (SingleChoiceAction)entries.Frame.GetController<TaskEntryNewEmailReplyControllerWin>().Actions.Single();
        answer.DoExecute(answer.Items.Single(i => i.Caption == "Antworten"));
        // The options dialog is taken as the most recent window whose current object is an
        // EmailDialogOptions; accepting it opens the reply.
        app.ShowViewStrategy.Windows.Last(w => w.View?.CurrentObject is EmailDialogOptions).GetController<DialogController>().AcceptAction.DoExecute();
        window.Close();
        var reply = (MailItem)new OlApp().ActiveInspector().CurrentItem;
        // The reply gets Outlook's "RE: " prefix on the original subject, is addressed to the
        // original sender, starts with the contact's greeting and quotes the original text.
        Assert.Equal("RE: Frage", reply.Subject);
        Assert.Equal("reply@example.org", reply.To);
        Assert.StartsWith("Sehr geehrte Frau Reply", reply.Body);
        Assert.Contains("Wann kommt die Lieferung?", reply.Body);

        // "Mail-Adressen hinzufügen" -> Cc from the contact list: into the open mail.
        var listWindow = app.CreateWindow(TemplateContext.View, new Controller[] { app.CreateController<Elledex.Module.Controllers.ContactEMailAddChoiceController>(), app.CreateController<ContactVCFController>() }, false, false);
        var listOs = app.CreateObjectSpace(typeof(Contact));
        var list = app.CreateListView(listOs, typeof(Contact), true);
        listWindow.SetView(list);
        list.SetSelection(new[] { listOs.GetObject(contact) });
        var add = (SingleChoiceAction)listWindow.GetController<Elledex.Module.Controllers.ContactEMailAddChoiceController>().Actions.Single();
        // The Cc choice writes the selected contact's address into the open reply. That address
        // equals the original sender's, because the contact was created with the same last name.
        add.DoExecute(add.Items.Single(i => i.Caption == "Cc"));
        Assert.Equal("reply@example.org", reply.CC);

        // "Als VCF weiterleiten": a new mail with the contact's vCard.
        var vcf = (SimpleAction)listWindow.GetController<ContactVCFController>().Actions.Single();
        vcf.DoExecute();
        MailItem forward = null;
        // Polls up to 50 times at 100 ms (about 5 s) until the active inspector holds a mail other
        // than the reply; the loop's iterator sleeps after each failed attempt.
        for (var i = 0; i < 50 && (forward == null || forward == reply); i++, System.Threading.Thread.Sleep(100))
            forward = new OlApp().ActiveInspector()?.CurrentItem as MailItem;
        listWindow.Close();
        // Outlook collections are 1-based, so index 1 is the first attachment; its name is built
        // from the contact's first and last name.
        Assert.Equal("Erika Reply.vcf", forward.Attachments[1].FileName);
        // Producing the vCard must leave no item in Outlook's default Contacts folder.
        Assert.Empty(Outlook.GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items);
        // Both open mails are discarded so nothing stays open in Outlook.
        reply.Close(OlInspectorClose.olDiscard);
        forward.Close(OlInspectorClose.olDiscard);
    }

    [Fact]
    public void DraftMailIsCreatedFiledEditedAndSentThroughOutlook()
    {
        var (contact, task) = NewTask("Entwurf");
        var os = app.CreateObjectSpace(typeof(TaskObject));
        // A detail view of the task is created in the same object space as the entries list but is
        // never shown.
        app.CreateDetailView(os, os.GetObject(task));
        // The entries list is made with isRoot false and is hosted in a window with only the
        // draft-creation and draft-edit controllers.
        var entries = app.CreateListView(os, typeof(TaskEntry), false);
        var window = app.CreateWindow(TemplateContext.View, new Controller[] { app.CreateController<TaskEmailDraftDocumentControllerWin>(), app.CreateController<TaskEntryEMailDraftDocumentEditControllerWin>() }, false, false);
        window.SetView(entries);
        View shown = null;
        // The handler records the view of each window the strategy shows, so the dialog and later
        // the reopened draft can be found by their view.
        EventHandler<ShowViewEventArgs> onShown = (_, e) => shown = e.ShowViewParameters.CreatedView;
        app.ShowViewStrategy.ViewShown += onShown;
        try
        {
            // "Entwurfs-E-Mail erstellen": the options dialog, accepted, opens the new draft.
            window.GetController<TaskEmailDraftDocumentControllerWin>().CreateEmailDraft.DoExecute();
            // Accepting the options dialog opens the new draft's detail view.
            app.ShowViewStrategy.Windows.Single(w => w.View == shown).GetController<DialogController>().AcceptAction.DoExecute();
            shown = app.ShowViewStrategy.Windows.Last(w => w.View?.CurrentObject is EmailDraftDocument).View;
            var draft = (EmailDraftDocument)shown.CurrentObject;
            shown.CreateControls(); // as the host does when it shows the window
            draft.ToAddress = "entwurf@example.org";
            draft.Text = "Hier ist der Entwurf.";
            // Committing the draft's own object space saves the draft; the entry lookup below
            // shows that a task entry referring to it is also created.
            shown.ObjectSpace.CommitChanges();
            var draftWindow = app.ShowViewStrategy.Windows.Single(w => w.View == shown);
            draftWindow.Close();
            // A new object space reads the entries from storage, and the one pointing at this
            // draft must belong to the test's task.
            var entry = app.CreateObjectSpace(typeof(TaskEntry)).GetObjects<TaskEntry>().Single(x => x.EmailDraftDocument?.Oid == draft.Oid);
            Assert.Equal(task.Oid, entry.Task.Oid);

            // "Entwurf editieren" on the entry opens the draft again; "E-Mail senden" sends it (the draft is the full body).
            entries.SetSelection(new[] { os.GetObject(entry) });
            var edit = (SimpleAction)window.GetController<TaskEntryEMailDraftDocumentEditControllerWin>().Actions.Single();
            edit.DoExecute();
            // The ViewShown handler has just replaced shown with the reopened view, which must
            // hold the same draft.
            var editView = shown;
            Assert.Equal(draft.Oid, ((EmailDraftDocument)editView.CurrentObject).Oid);
            ((EmailDraftDocument)editView.CurrentObject).FullBody = true;
            var send = app.ShowViewStrategy.Windows.Single(w => w.View == editView).GetController<Elledex.Module.Controllers.EmailDraftDocumentSendMailDetailViewControllerWin>().SendMailAction;
            Assert.True(send.Enabled);
            send.DoExecute();
        }
        finally
        {
            // The handler is removed in finally so it does not keep firing on the shared app after
            // a failure.
            app.ShowViewStrategy.ViewShown -= onShown;
            window.Close();
        }
        // The sent draft is found by its recipient and must contain both the draft text and the
        // task tag.
        var sent = Outlook.GetDefaultFolder(OlDefaultFolders.olFolderSentMail).Items.Cast<MailItem>().Single(m => m.To == "entwurf@example.org");
        Assert.Contains("Hier ist der Entwurf.", sent.Body);
        Assert.Contains($"<VorgangID:{task.OITaskID}>", sent.Body);
    }

    [Fact]
    public void StatusMailIsRenderedIntoOutlookAndSentWhenTheViewClosesAfterTheAssigneeChanged()
    {
        var (_, task) = NewTask("Status");
        var users = new System.Collections.Generic.List<Elledex.Module.BusinessObjects.MasterData.ApplicationUser>();
        using (var os = app.CreateObjectSpace(typeof(TaskObject)))
        {
            foreach (var name in new[] { "Berta", "Carl" })
            {
                var user = os.CreateObject<Elledex.Module.BusinessObjects.MasterData.ApplicationUser>();
                user.UserName = name;
                user.EmailAddress = name.ToLower() + "@example.org";
                users.Add(user);
            }
            // The first of the two new users becomes the task's assignee, so the status mail goes
            // to that user's address.
            os.GetObject(task).User = users[0];
            // The status mail uses the report named "Statusmail": here the predefined one (copies keep no layout in the stand-in).
            os.GetObjects<DevExpress.Persistent.BaseImpl.ReportDataV2>().Single(r => r.DisplayName == "Statusmail (Standard)").DisplayName = "Statusmail";
            os.CommitChanges();
        }

        // "StatusMail erstellen" -> "Zuständig": the rendered report in a new Outlook mail to the assignee, shown.
        var window = Show(task, out var taskOs);
        var action = (SingleChoiceAction)window.GetController<TaskStatusMailControllerWin>().Actions.Single();
        // The "Zuständig" item renders the status report into a new Outlook mail to the current
        // assignee.
        action.DoExecute(action.Items.Single(i => i.Caption == "Zuständig"));
        var mail = (MailItem)new OlApp().ActiveInspector().CurrentItem;
        Assert.Equal("berta@example.org", mail.To);
        // The subject is "Info: " followed by the task's subject.
        Assert.Equal("Info: Anfrage Status", mail.Subject);
        Assert.Contains("Statusmail", mail.Body); // the rendered report (the reports stand-in renders its title)
        mail.Close(OlInspectorClose.olDiscard);

        // Status mails on: a new assignee is told when the view closes.
        GlobalConfig.Instance.SendStatusMails = true;
        try
        {
            // The first window is closed and the task is reopened, so the status-mail handling
            // sees the assignee change made in this new view.
            window.Close();
            window = Show(task, out taskOs);
            ((TaskObject)window.View.CurrentObject).User = taskOs.GetObject(users[1]);
            // The new assignee is committed before the view is closed; closing the view is what
            // triggers the mail to the second user.
            taskOs.CommitChanges();
            window.Close();
        }
        finally { GlobalConfig.Instance.SendStatusMails = false; }
        var sent = Outlook.GetDefaultFolder(OlDefaultFolders.olFolderSentMail).Items.Cast<MailItem>().Single(m => m.To == "carl@example.org");
        // A mail sent on reassignment has the subject "Zuständig: " followed by the task's
        // subject.
        Assert.Equal("Zuständig: Anfrage Status", sent.Subject);
    }

    [Fact]
    public void ContactsSelectedInOutlookAreImportedAndTheFilteredContactsExportedToOutlook()
    {
        // "Aus Outlook importieren": the contact selected in Outlook becomes a contact.
        var olContact = (ContactItem)Outlook.GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items.Add(OlItemType.olContactItem);
        olContact.FirstName = "Olga";
        olContact.LastName = "Outlook";
        olContact.Email1Address = "olga@example.org";
        olContact.CompanyName = "Import AG";
        olContact.Save();
        new OlApp().ActiveExplorer().Selection.Add(olContact);
        var os = app.CreateObjectSpace(typeof(Contact));
        var window = app.CreateWindow(TemplateContext.View, new Controller[] { app.CreateController<ContactImportListViewController>(), app.CreateController<ExportContactToOutlookController>() }, false, false);
        window.SetView(app.CreateListView(os, typeof(Contact), true));
        var messages = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Every message is captured and marked handled, so no message box appears and the wait
        // below can check the text.
        EventHandler<ShowMessageEventArgs> onMessage = (_, e) => { messages.Enqueue(e.MessageOptions.Message); e.Handled = true; };
        app.ShowViewStrategy.CustomShowMessage += onMessage;
        try
        {
            ElledexStart.WithoutContext(() => window.GetController<ContactImportListViewController>().Actions.OfType<SimpleAction>().Single(a => a.Caption == "Aus Outlook importieren").DoExecute());
            // The wait ends when the import reports a count of exactly one contact.
            ElledexStart.WaitFor(() => messages.Contains("Es wurden 1 Kontakte aus Outlook importiert."));
        }
        finally { app.ShowViewStrategy.CustomShowMessage -= onMessage; }
        // The imported contact is read from a fresh object space by its address and checked
        // against the Outlook contact's fields.
        var imported = app.CreateObjectSpace(typeof(Contact)).GetObjects<Contact>(CriteriaOperator.Parse("Email1Address = 'olga@example.org'")).Single();
        Assert.Equal(("Olga", "Outlook", "Import AG"), (imported.FirstName, imported.LastName, imported.CompanyName));

        // "Kontakte Export" -> "Filter speichern" (asked: "Ja") keeps the grid's filter; "Ordner festlegen" picks a contacts folder;
        // "Export starten": the matching contact goes into that folder; "Keine Kontakte" (asked: OK) removes it again.
        var (exported, _) = NewTask("Exportiert");
        // A subfolder is created under Contacts so the folder picker has a distinct target whose
        // name can be matched.
        var folder = Outlook.GetDefaultFolder(OlDefaultFolders.olFolderContacts).Folders.Add("Elledex Kontakte", OlDefaultFolders.olFolderContacts);
        window.View.CreateControls();
        // Controls are created first so the grid exists; its filter restricts the list to the
        // contact just created, which is what "Filter speichern" stores.
        window.View.TryGetGridView().ActiveFilterCriteria = CriteriaOperator.Parse("[LastName] = 'Exportiert'");
        // The timer acts for the user: every 50 ms it takes the first modal form. In the folder
        // picker it selects the item ending with the new folder's name and confirms with OK, and
        // any message box gets Yes. Its ticks still run while a modal dialog pumps its own message
        // loop.
        using var user = new System.Windows.Forms.Timer { Interval = 50 };
        user.Tick += (_, _) =>
        {
            var form = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(x => x.Modal);
            if (form?.Text == "Select Folder")
            {
                var list = form.Controls.OfType<System.Windows.Forms.ListBox>().Single();
                list.SelectedItem = list.Items.Cast<object>().Single(x => x.ToString().EndsWith("Elledex Kontakte"));
                form.DialogResult = System.Windows.Forms.DialogResult.OK;
            }
            else if (form?.GetType().Name.Contains("MessageBox") == true) form.DialogResult = System.Windows.Forms.DialogResult.Yes;
        };
        user.Start();
        var export = (SingleChoiceAction)window.GetController<ExportContactToOutlookController>().Actions.Single();
        // The steps must run in this order: the saved filter and the chosen folder are the
        // settings the export uses.
        export.DoExecute(export.Items.Single(i => i.Caption == "Filter speichern"));
        export.DoExecute(export.Items.Single(i => i.Caption == "Outlook Kontakte-Ordner").Items.Single(i => i.Caption == "Ordner festlegen"));
        ElledexStart.WithoutContext(() => export.DoExecute(export.Items.Single(i => i.Caption == "Export starten")));
        // Looks the exported contact up in the chosen folder by its address; it returns null once
        // the contact has been removed.
        ContactItem InOutlook() => folder.Items.OfType<ContactItem>().FirstOrDefault(c => c.Email1Address == "exportiert@example.org");
        // The export waits up to 5 s for a CPU counter of Outlook first.
        ElledexStart.WaitFor(() => InOutlook()?.UserProperties.Find("ElledexOid") != null && !ExportContactToOutlookWorkerController.IsRunning, 30);
        // The Outlook contact records the app contact's Oid in a user property and carries a
        // category starting with "ElledexSync".
        Assert.Equal(exported.Oid.ToString(), InOutlook().UserProperties.Find("ElledexOid").Value);
        Assert.StartsWith("ElledexSync", InOutlook().Categories);
        ElledexStart.WithoutContext(() => export.DoExecute(export.Items.Single(i => i.Caption == "Keine Kontakte")));
        // The timer is stopped only after "Keine Kontakte", whose confirmation it must still
        // answer.
        user.Stop();
        ElledexStart.WaitFor(() => InOutlook() == null && !ExportContactToOutlookWorkerController.IsRunning, 30);
        // After "Keine Kontakte", the current user's export settings are gone.
        Assert.Null(app.CreateObjectSpace(typeof(Contact)).GetCurrentUserContactExportToOutlookSettings());
        window.Close();
    }

    [Fact]
    public void OutlookMeetingIsFiledOnSaveAndTheCalendarSyncsWithoutEntraId()
    {
        // "Outlook Termin" -> "Meeting": the Outlook item with the contact invited and the iopen: link; saved, it becomes a task entry.
        var (_, task) = NewTask("Termin");
        var window = Show(task, out _);
        var action = (SingleChoiceAction)window.GetController<TaskNewOLAppointmentController>().Actions.Single();
        // The "Meeting" item opens a new Outlook appointment for the task.
        action.DoExecute(action.Items.Single(i => i.Caption == "Meeting"));
        var meeting = (AppointmentItem)new OlApp().ActiveInspector().CurrentItem;
        Assert.Equal("Anfrage Termin", meeting.Subject);
        // Recipients is 1-based; the first recipient is the task contact's address.
        Assert.Equal("termin@example.org", meeting.Recipients[1].Address);
        // The link to the task is read from the Word editor's only hyperlink and contains iopen:
        // followed by the task's Oid.
        Assert.Contains($"iopen:{task.Oid}", ((NetOffice.WordApi.Document)meeting.GetInspector.WordEditor).Hyperlinks.Single().Address);
        // Start is tomorrow at 10:00 and End one hour later; the sync check below compares StartOn
        // with this Start.
        meeting.Start = DateTime.Today.AddDays(1).AddHours(10);
        meeting.End = meeting.Start.AddHours(1);
        // Closing with save is what files the appointment as a task entry of type Appointment.
        meeting.Close(OlInspectorClose.olSave);
        window.Close();
        var entry = app.CreateObjectSpace(typeof(TaskEntry)).GetObjects<TaskEntry>().Single(x => x.Task?.Oid == task.Oid && x.Type == EntryType.Appointment);
        Assert.Equal("Anfrage Termin", entry.Subject);

        // "Kalender synchronisieren" (Outlook sync on, no Entra ID): the calendar's appointments become Appointment365 records.
        var messages = new System.Collections.Concurrent.ConcurrentQueue<string>();
        EventHandler<ShowMessageEventArgs> onMessage = (_, e) => { messages.Enqueue(e.MessageOptions.Message); e.Handled = true; };
        app.ShowViewStrategy.CustomShowMessage += onMessage;
        // Calendar sync is enabled only for this step and switched off again in finally.
        GlobalConfig.Instance.EnableOutlookCalendarSync = true;
        try
        {
            // The sync controller comes from the fixture's main window, where it was created.
            var master = app.MainWindow.GetController<SyncAppointmentMasterController>();
            ElledexStart.WithoutContext(() => ((SimpleAction)master.Actions.Single(a => a.Caption == "Kalender synchronisieren")).DoExecute());
            // The wait needs both the completion message and an Appointment365 whose ForeignID
            // equals the meeting's EntryID, so the synced record can be read afterwards.
            ElledexStart.WaitFor(() => messages.Contains("Outlook Sync abgeschlossen.") && app.CreateObjectSpace(typeof(Appointment365)).GetObjects<Appointment365>().Any(a => a.ForeignID == meeting.EntryID));
        }
        finally
        {
            GlobalConfig.Instance.EnableOutlookCalendarSync = false;
            app.ShowViewStrategy.CustomShowMessage -= onMessage;
        }
        var synced = app.CreateObjectSpace(typeof(Appointment365)).GetObjects<Appointment365>().Single(a => a.ForeignID == meeting.EntryID);
        // The synced record keeps the meeting's subject and start.
        Assert.Equal(("Anfrage Termin", meeting.Start), (synced.Subject, synced.StartOn));
    }
}
