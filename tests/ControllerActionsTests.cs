using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;
using DevExpress.XtraEditors;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers;
using Elledex.Module.Model;
using Xunit;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

/// <summary>A WinForms strategy (the product's controllers expect one) whose windows get no forms and whose messages are
/// not shown: the tests read what was shown from ViewShown and CustomShowMessage.</summary>
public sealed class RecordingStrategy : WinShowViewStrategyBase
{
    public RecordingStrategy(XafApplication application) : base(application) { }
    protected override bool CanShowWindows => false;
    protected override void ShowViewInWindow(Window window, bool isModal) { }
    protected override void ShowMessageCore(MessageOptions options) { }
}

/// <summary>The application as Program.Main builds it (in-memory store, updaters, logon as Admin); views shown by
/// actions go to the recording strategy (windows without forms), popups are answered through their dialog controller.</summary>
public sealed class ControllerActionsFixture : IDisposable
{
    public XafApplication App { get; }
    public List<ShowViewParameters> Shown { get; } = new();

    public ControllerActionsFixture()
    {
        App = ElledexStart.Start("ElledexControllerActionsTests");
        App.ShowViewStrategy = new RecordingStrategy(App);
        App.ShowViewStrategy.ViewShown += (_, e) => Shown.Add(e.ShowViewParameters);
        // Task lists default to the product's scheduler (which hides the task filters); the task list here is the grid.
        ((IModelListView)App.FindModelView("Task_ListView")).EditorType = typeof(GridListEditor);
        // The main window and its form (not shown): controllers of the views look for them.
        var main = (WinWindow)App.CreateWindow(TemplateContext.ApplicationWindow, null, true, true);
        mainForm = new XafWindowForm(main, true);
    }

    readonly XafWindowForm mainForm;

    public void Dispose()
    {
        App.MainWindow.Close();
        mainForm.Dispose();
        App.Dispose();
    }
}

public class ControllerActionsTests : IClassFixture<ControllerActionsFixture>
{
    readonly XafApplication app;
    readonly ControllerActionsFixture fixture;
    public ControllerActionsTests(ControllerActionsFixture fixture) => (this.fixture, app) = (fixture, fixture.App);

    View LastShown => fixture.Shown.Last().CreatedView;

    Window Open(View view)
    {
        var window = app.CreateWindow(TemplateContext.View, null, true, false);
        window.SetView(view);
        return window;
    }

    /// <summary>A list of the master's collection in a nested frame, as the host nests it in the master's detail view.</summary>
    Frame OpenNested(DetailView master, string member)
    {
        var frame = app.CreateNestedFrame(null, TemplateContext.NestedFrame);
        var id = $"{master.ObjectTypeInfo.Type.Name}_{member}_ListView";
        frame.SetView(app.CreateListView(id, app.CreatePropertyCollectionSource(master.ObjectSpace, master.ObjectTypeInfo.Type, master.CurrentObject, master.ObjectTypeInfo.FindMember(member), id), false));
        return frame;
    }

    static T Action<T>(Frame frame, string caption) where T : ActionBase
        => frame.Controllers.Values.SelectMany(c => c.Actions).OfType<T>().First(a => a.Caption == caption && a.Active.ResultValue);

    void Accept(View popup) => app.ShowViewStrategy.Windows.Single(w => w.View == popup).GetController<DialogController>().AcceptAction.DoExecute();

    [Fact]
    public void ContactActionsCopyFindShowHistoryOpenLinksAndWorkOnTheTaskContacts()
    {
        var os = app.CreateObjectSpace(typeof(Contact));
        var company = os.CreateObject<Contact>();
        company.CompanyName = "Kontakt AG";
        company.LastName = "Meier";
        company.BusinessAddress = os.CreateObject<Address>();
        company.BusinessAddress.City = "Köln";
        company.SelectedMailingAddress = MailingAddress.Home;
        foreach (var (type, number) in new[] { (PhoneType.Business, "030 1234"), (PhoneType.Mobile, "0171 999") })
        {
            var n = os.CreateObject<PhoneNumber>();
            n.PhoneType = type;
            n.Number = number;
            company.PhoneNumbers.Add(n);
        }
        var other = os.CreateObject<Contact>();
        other.LastName = "Schulz";
        var link = os.CreateObject<ContactLink>();
        link.Contact = other;
        company.ContactLinks.Add(link);
        var gone = os.CreateObject<Contact>();
        var category = os.CreateObject<Category>();
        foreach (var c in new[] { company, gone })
        {
            var cl = os.CreateObject<CategoryToContactLink>();
            cl.Category = category;
            cl.Contact = c;
        }
        os.CommitChanges();
        os.Delete(gone);
        os.CommitChanges();

        // "Neuer Ansprechpartner": a new contact of the company with its business number (the mobile one is personal),
        // mailing to the business address instead of the home one.
        var detail = Open(app.CreateDetailView(os, company));
        detail.GetController<ContactNewContactPersonController>().NewContactPerson.DoExecute();
        var person = (Contact)LastShown.CurrentObject;
        Assert.Equal("Kontakt AG", person.CompanyName);
        Assert.Null(person.LastName);
        Assert.Equal(new[] { "030 1234" }, person.PhoneNumbers.Select(p => p.Number));
        Assert.Equal(MailingAddress.Business, person.SelectedMailingAddress);
        LastShown.ObjectSpace.CommitChanges();
        Assert.Equal(2, company.PhoneNumbers.Count);

        // "Historie": the audit entries of the contact in a popup list.
        Action<SimpleAction>(detail, "Historie").DoExecute();
        Assert.Equal(typeof(AuditDataItemPersistent), ((ListView)LastShown).ObjectTypeInfo.Type);
        Assert.Equal(TemplateContext.PopupWindow, fixture.Shown.Last().Context);
        // A contact that was never saved has no history yet: nothing opens.
        var fresh = app.CreateObjectSpace(typeof(Contact));
        var freshDetail = Open(app.CreateDetailView(fresh, fresh.CreateObject<Contact>()));
        var shownBefore = fixture.Shown.Count;
        Action<SimpleAction>(freshDetail, "Historie").DoExecute();
        Assert.Equal(shownBefore, fixture.Shown.Count);

        // "Kontakt per Nummer finden": the number from the input popup filters the list that is shown.
        var list = Open(app.CreateListView(app.CreateObjectSpace(typeof(Contact)), typeof(Contact), true));
        Action<SimpleAction>(list, "Kontakt per Nummer finden").DoExecute();
        var input = LastShown;
        ((StringInputObject)input.CurrentObject).InputText = "030 1234";
        Accept(input);
        var found = (ListView)LastShown;
        Assert.Equal("Contact_ListView_ContactFindByPhoneNumber", found.Id);
        Assert.Equal(new[] { company.Oid, person.Oid }.OrderBy(x => x), found.CollectionSource.List.Cast<Contact>().Select(c => c.Oid).OrderBy(x => x));

        // A double click on a contact link opens the linked contact in a new window.
        var links = OpenNested((DetailView)detail.View, nameof(Contact.ContactLinks));
        ((ListView)links.View).SetSelection(new[] { link });
        links.GetController<ListViewProcessCurrentObjectController>().ProcessCurrentObjectAction.DoExecute();
        Assert.Equal(other.Oid, ((Contact)LastShown.CurrentObject).Oid);
        Assert.Equal(TargetWindow.NewWindow, fixture.Shown.Last().TargetWindow);

        // The category links leave out a link left pointing at a deleted contact.
        category.CategoryToContactLinks.Single(l => l.Contact == null).Contact = gone;
        os.CommitChanges();
        var categoryLinks = Open(app.CreateListView(app.CreateObjectSpace(typeof(CategoryToContactLink)), typeof(CategoryToContactLink), true));
        Assert.Equal(new[] { company.Oid }, ((ListView)categoryLinks.View).CollectionSource.List.Cast<CategoryToContactLink>().Select(l => l.Contact.Oid));

        // In a task's external contacts: "Als Vorgangskontakt" swaps with the task contact, "Neuer Eintrag" records a call with the linked contact.
        var tos = app.CreateObjectSpace(typeof(Task));
        var task = tos.CreateObject<Task>();
        task.Subject = "Vorgang mit Verteiler";
        task.Contact = tos.GetObject(company);
        task.Contacts.Add(tos.GetObject(other));
        tos.CommitChanges();
        var taskView = app.CreateDetailView(tos, task);
        Open(taskView);
        var contacts = OpenNested(taskView, nameof(Task.Contacts));
        ((ListView)contacts.View).SetSelection(new[] { tos.GetObject(other) });
        var newEntry = Action<SingleChoiceAction>(contacts, "Neuer Eintrag");
        newEntry.DoExecute(newEntry.Items.Single(i => i.Caption == "Ausgehender Anruf"));
        var call = Assert.Single(task.Entries);
        Assert.Equal(tos.GetObject(other), call.Contact);
        Assert.Equal(EntryDirection.Outgoing, call.Direction);
        Action<SimpleAction>(contacts, "Als Vorgangskontakt").DoExecute();
        Assert.Equal(tos.GetObject(other), task.Contact);
        Assert.Equal(new[] { tos.GetObject(company) }, task.Contacts);
    }

    [Fact]
    public void CancelledEditOfAContactIsGone()
    {
        var os = app.CreateObjectSpace(typeof(Contact));
        var anna = os.CreateObject<Contact>();
        (anna.FirstName, anna.LastName) = ("Anna", "Alt");
        os.CommitChanges();

        var edit = app.CreateObjectSpace(typeof(Contact));
        var window = app.CreateWindow(TemplateContext.View, new Controller[] { app.CreateController<ModificationsController>() }, false, false);
        window.SetView(app.CreateDetailView(edit, edit.GetObject(anna)));
        ((Contact)window.View.CurrentObject).LastName = "Neu";
        Assert.Equal("Alt", app.CreateObjectSpace(typeof(Contact)).GetObjectByKey<Contact>(anna.Oid).LastName);
        window.GetController<ModificationsController>().CancelAction.DoExecute();
        Assert.Equal("Alt", ((Contact)window.View.CurrentObject).LastName);
        Assert.Equal("Alt", app.CreateObjectSpace(typeof(Contact)).GetObjectByKey<Contact>(anna.Oid).LastName);
    }

    [Fact]
    public void TheLastAdministratorKeepsTheAdministratorsRoleAndANewUserGetsTheDefaultRoleOnce()
    {
        var os = app.CreateObjectSpace(typeof(ApplicationUser));
        var admin = os.FindObject<ApplicationUser>(CriteriaOperator.Parse("UserName = 'Admin'"));
        Open(app.CreateDetailView(os, admin));
        admin.Roles.Remove(admin.Roles.Single(r => r.IsAdministrative));
        Assert.Throws<UserFriendlySecurityException>(() => os.CommitChanges());
        Assert.Contains(app.CreateObjectSpace(typeof(ApplicationUser)).GetObject(admin).Roles, r => r.IsAdministrative);
        os.Rollback();

        var uos = app.CreateObjectSpace(typeof(ApplicationUser));
        var user = uos.CreateObject<ApplicationUser>();
        user.UserName = "Neu ohne Rolle";
        Open(app.CreateDetailView(uos, user));
        uos.CommitChanges();
        Assert.Equal(new[] { "Default" }, app.CreateObjectSpace(typeof(ApplicationUser)).GetObject(user).Roles.Select(r => r.Name));
    }

    [Fact]
    public void HistoryOfAContactAndATaskListsTheirCreationAndChanges()
    {
        var os = app.CreateObjectSpace(typeof(Task));
        var contact = os.CreateObject<Contact>();
        contact.LastName = "Alt";
        var task = NewTask(os, "Historie", contact);
        os.CommitChanges();
        (contact.LastName, task.Subject) = ("Neu", "Historie geändert");
        os.CommitChanges();
        foreach (var (shown, member, oldValue) in new (object, string, string)[] { (contact, "LastName", "Alt"), (task, "Subject", "Historie") })
        {
            var window = app.CreateWindow(TemplateContext.View, new Controller[] { app.CreateController<ContactHistoryController>(), app.CreateController<TaskHistoryController>() }, false, false);
            window.SetView(app.CreateDetailView(os, shown));
            Action<SimpleAction>(window, "Historie").DoExecute();
            var rows = ((ListView)LastShown).CollectionSource.List.Cast<AuditDataItemPersistent>().ToList();
            Assert.Contains(rows, r => r.OperationType == "ObjectCreated" && r.UserName == "Admin");
            Assert.Contains(rows, r => r.OperationType == "ObjectChanged" && r.PropertyName == member && r.OldValue == oldValue);
        }
    }

    [Fact]
    public void ABranchWithPresetsChosenOnANewTaskFillsItsIndexes()
    {
        var os = app.CreateObjectSpace(typeof(BranchPresets));
        var branch = os.CreateObject<Branch>();
        branch.Name = "Vorgaben";
        var offer = os.CreateObject<Index2>();
        offer.Name = "Angebot";
        var presets = os.CreateObject<BranchPresets>();
        (presets.Branch, presets.Index2Default) = (branch, offer);
        os.CommitChanges();
        var tos = app.CreateObjectSpace(typeof(Task));
        var task = tos.CreateObject<Task>();
        Open(app.CreateDetailView(tos, task));
        task.Branch = tos.GetObject(branch);
        Assert.Equal("Angebot", task.Index2?.Name);
    }

    static Task NewTask(IObjectSpace os, string subject, Contact contact)
    {
        var task = os.CreateObject<Task>();
        task.Subject = subject;
        task.Contact = contact;
        return task;
    }

    static void Run(SingleChoiceAction action, string item) => action.DoExecute(action.Items.Single(i => i.Caption == item));

    [Fact]
    public void TaskActionsAddEntriesFollowUpsTemplatesFiltersAndRecordLockAndDeadline()
    {
        var os = app.CreateObjectSpace(typeof(Task));
        var vogel = os.CreateObject<Contact>();
        vogel.LastName = "Vogel";
        vogel.CompanyName = "Vogel GmbH";
        var fink = os.CreateObject<Contact>();
        fink.LastName = "Fink";
        fink.CompanyName = "Vogel GmbH";
        var template = os.CreateObject<TextTemplate>();
        template.Name = "Gruß";
        template.Text = "Mit freundlichen Grüßen";
        var bernd = os.CreateObject<ApplicationUser>();
        bernd.UserName = "Bernd";
        var task = NewTask(os, "Hauptvorgang", vogel);
        var done = NewTask(os, "Erledigt", fink);
        done.Status = TaskStatus.Completed;
        var foreign = NewTask(os, "Fremd", os.CreateObject<Contact>());
        os.CommitChanges();

        // Another user has the task open: opening it names him.
        task.Lock(bernd, ((XPObjectSpace)os).Session.DataLayer).Wait();
        var messages = new List<string>();
        app.ShowViewStrategy.CustomShowMessage += (_, e) => { messages.Add(e.MessageOptions.Message + e.MessageOptions.Win.Caption); e.Handled = true; };
        var tos = app.CreateObjectSpace(typeof(Task));
        // The task is loaded into the open view, as a detail view with asynchronous object load gets it.
        var window = Open(app.CreateDetailView(tos, app.FindDetailViewId(typeof(Task)), true));
        var current = tos.GetObject(task);
        window.View.CurrentObject = current;
        Assert.Contains(messages, m => m.Contains("Bernd"));

        // "Neuer Eintrag": a note, the two calls and a post (in its own window).
        var newEntry = window.GetController<TaskNewEntryController>().NewTaskEntry;
        foreach (var item in new[] { "Neuer Eintrag", "Eingehender Anruf", "Ausgehender Anruf" }) Run(newEntry, item);
        Run(newEntry, "Post");
        Assert.Equal(TargetWindow.NewModalWindow, fixture.Shown.Last().TargetWindow);
        var post = (TaskEntry)LastShown.CurrentObject;
        LastShown.ObjectSpace.CommitChanges();
        // Saving the post changed the task: the open view reads it again.
        tos.ReloadObject(current);
        Assert.Equal(EntryType.Post, post.Type);
        Assert.Equal(new[] { EntryType.Text, EntryType.PhoneCall, EntryType.PhoneCall, EntryType.Post }.OrderBy(x => x), current.Entries.Select(x => x.Type).OrderBy(x => x));

        // "Textbausteine": the template becomes an entry; a changed deadline records who changed it.
        current.Deadline = DateTime.Today.AddDays(3);
        Run(Action<SingleChoiceAction>(window, "Textbausteine"), "Gruß");
        Assert.Contains(current.Entries, x => x.TemplateIdTextTemplate == template.Oid && x.Text.Contains("Mit freundlichen"));
        Assert.Equal(SecuritySystem.CurrentUserId, current.DeadlineCompositor?.Oid);

        // "Folgevorgang": a new task with the staple of this one and a copy of the entry marked in the entries' list; saving it notes the follow-up in this one.
        window.View.CreateControls();
        window.View.GetTaskEntriesListPropertyEditorFromDetailView().ListView.SetSelection(new[] { current.Entries.First(x => x.Type == EntryType.Post) });
        XtraMessageBox.Answer = (_, _) => System.Windows.Forms.DialogResult.No;
        // The question whether to copy the marked entry comes as a message box: "Ja".
        using var user = ElledexStart.AnswerMessageBoxes(System.Windows.Forms.DialogResult.Yes);
        try { Run(Action<SingleChoiceAction>(window, "Folgevorgang"), "Folgevorgang"); }
        finally { XtraMessageBox.Answer = null; user.Stop(); }
        var followUp = (Task)LastShown.CurrentObject;
        Assert.NotNull(current.StapleID);
        Assert.Equal(current.StapleID, followUp.StapleID);
        Assert.Contains(followUp.Entries, x => x.Type == EntryType.Task && x.TaskLink?.Oid == current.Oid);
        Assert.Single(followUp.Entries, x => x.Type == EntryType.Post);
        // The note is written after a delay on the saving thread's context: here the test thread's own queue (Mono's
        // WinForms context may belong to the thread of another test class).
        var ui = new TestThreadContext();
        var previous = System.Threading.SynchronizationContext.Current;
        System.Threading.SynchronizationContext.SetSynchronizationContext(ui);
        LastShown.ObjectSpace.CommitChanges();
        System.Threading.SynchronizationContext.SetSynchronizationContext(previous);
        for (int i = 0; i < 100 && !current.Entries.Any(x => x.TaskLink?.Oid == followUp.Oid); i++) { ui.Run(); System.Threading.Thread.Sleep(20); }
        Assert.Contains(current.Entries, x => x.Type == EntryType.Task && x.TaskLink?.Oid == followUp.Oid);

        // "Folgevorgang zuordnen": the task picked in the lookup list joins the staple.
        Run(Action<SingleChoiceAction>(window, "Folgevorgang"), "Folgevorgang zuordnen");
        var lookup = (ListView)LastShown;
        lookup.SetSelection(new[] { lookup.ObjectSpace.GetObject(foreign) });
        Accept(lookup);
        Assert.Equal(current.StapleID, app.CreateObjectSpace(typeof(Task)).GetObjectByKey<Task>(foreign.Oid).StapleID);

        // The task list: active tasks only, then all; "Vorgänge zur Firma" of the preview's contact; all filters off.
        var list = Open(app.CreateListView(app.CreateObjectSpace(typeof(Task)), typeof(Task), true));
        list.View.CreateControls();
        var listed = () => ((ListView)list.View).CollectionSource.List.Cast<Task>().Select(t => t.Subject).ToList();
        Assert.DoesNotContain("Erledigt", listed());
        Action<SimpleAction>(list, "Alle Vorgänge").DoExecute();
        Assert.Contains("Erledigt", listed());
        list.GetController<TaskFilterController>().EnableContactScope(() => vogel);
        Action<SimpleAction>(list, "Vorgänge zum Kontakt").DoExecute();
        Assert.Equal(new[] { "Hauptvorgang", "Hauptvorgang" }, listed());
        Action<SimpleAction>(list, "Vorgänge zur Firma").DoExecute();
        Assert.Equal(new[] { "Erledigt", "Hauptvorgang", "Hauptvorgang" }, listed().OrderBy(x => x));
        Action<SimpleAction>(list, "Alle Filter deaktivieren").DoExecute();
        Assert.Contains("Fremd", listed());
        // "Fällig ab": the grid's due date column is filtered from that day on.
        Action<ParametrizedAction>(list, "Fällig ab").DoExecute(DateTime.Today.AddHours(12));
        var dueFilter = ((GridListEditor)((ListView)list.View).Editor).GridView.Columns["DueDate"].FilterInfo.FilterCriteria;
        Assert.Equal(CriteriaOperator.Parse("[DueDate] >= ?", DateTime.Today).ToString(), dueFilter.ToString());

        // "Historie" of the task.
        Action<SimpleAction>(window, "Historie").DoExecute();
        Assert.Equal(typeof(AuditDataItemPersistent), ((ListView)LastShown).ObjectTypeInfo.Type);

        // Deleting a task with more than text entries offers them for deletion too; the task is deleted.
        var dos = app.CreateObjectSpace(typeof(Task));
        var doomed = NewTask(dos, "Zu löschen", null);
        doomed.Entries.Add(dos.CreateObject<TaskEntry>());
        doomed.AddTaskEntryPost(dos, EntryDirection.Incoming);
        dos.CommitChanges();
        var deleting = Open(app.CreateDetailView(dos, doomed));
        deleting.View.CreateControls();
        // The offer is answered while the delete waits (a modal dialog in the program): its list is read when shown.
        List<TaskEntry> offered = null;
        // Answered with OK, the entries' list in the task's view deletes the offered entries.
        app.ShowViewStrategy.ViewShown += (_, e) =>
        {
            if (offered != null) return;
            offered = ((ListView)e.ShowViewParameters.CreatedView).CollectionSource.List.Cast<TaskEntry>().ToList();
            Accept(e.ShowViewParameters.CreatedView);
        };
        deleting.GetController<DeleteObjectsViewController>().DeleteAction.DoExecute();
        Assert.StartsWith("Sollen ALLE Dateien", LastShown.Caption);
        Assert.Equal(EntryType.Post, Assert.Single(offered).Type);
        Assert.True(doomed.IsDeleted);
        Assert.True(app.CreateObjectSpace(typeof(TaskEntry)).GetObjectByKey<TaskEntry>(offered[0].Oid)?.IsDeleted ?? true);
    }

    [Fact]
    public void TaskEntryActionsOpenLinksMarkResetTextAndDeleteWithTheFollowUpLinks()
    {
        var os = app.CreateObjectSpace(typeof(Task));
        var task = NewTask(os, "Eintragsvorgang", null);
        var next = NewTask(os, "Nachfolger", null);
        task.StapleID = next.StapleID = "S-1";
        TaskEntry Entry(Task owner, EntryType type)
        {
            var entry = os.CreateObject<TaskEntry>();
            entry.Type = type;
            owner.Entries.Add(entry);
            return entry;
        }
        var toNext = Entry(task, EntryType.Task);
        toNext.TaskLink = next;
        Entry(next, EntryType.Task).TaskLink = task;
        var note = Entry(task, EntryType.Text);
        note.Text = "<p><b>fett</b> gesetzt</p>";
        var meeting = Entry(task, EntryType.Appointment);
        meeting.Appointment = os.CreateObject<Appointment>();
        meeting.Appointment.Subject = "Termin";
        os.CommitChanges();

        // The root entry list: "Vorgang öffnen" opens the entry's task, a double click the linked task or the appointment.
        var list = Open(app.CreateListView(app.CreateObjectSpace(typeof(TaskEntry)), typeof(TaskEntry), true));
        void Select(Frame frame, params TaskEntry[] entries) => ((ListView)frame.View).SetSelection(entries.Select(frame.View.ObjectSpace.GetObject).ToList());
        Select(list, toNext);
        Action<SimpleAction>(list, "Vorgang öffnen").DoExecute();
        Assert.Equal(task.Oid, ((Task)LastShown.CurrentObject).Oid);
        var open = list.GetController<ListViewProcessCurrentObjectController>().ProcessCurrentObjectAction;
        open.DoExecute();
        Assert.Equal(next.Oid, ((Task)LastShown.CurrentObject).Oid);
        Select(list, meeting);
        open.DoExecute();
        Assert.Equal("Termin", ((Appointment)LastShown.CurrentObject).Subject);
        Assert.Equal(TargetWindow.NewModalWindow, fixture.Shown.Last().TargetWindow);
        // A text entry has no link to follow: the double click opens the entry itself.
        Select(list, note);
        open.DoExecute();
        Assert.Equal(note.Oid, ((TaskEntry)LastShown.CurrentObject).Oid);

        // In the task's entries: mark, reset the text format, delete the follow-up link and the appointment.
        var tos = app.CreateObjectSpace(typeof(Task));
        var taskView = app.CreateDetailView(tos, tos.GetObject(task));
        Open(taskView);
        var entries = OpenNested(taskView, nameof(Task.Entries));
        Select(entries, note, toNext);
        Run(Action<SingleChoiceAction>(entries, "Einträge markieren"), "Einträge markieren");
        Assert.True(tos.GetObject(note).IsMarked && tos.GetObject(toNext).IsMarked);
        Action<SimpleAction>(entries, "Textformatierung zurücksetzen").DoExecute();
        Assert.DoesNotContain("<b>", tos.GetObject(note).Text);
        Assert.Contains("fett gesetzt", tos.GetObject(note).Text);
        Select(entries, toNext, meeting);
        entries.GetController<DeleteObjectsViewController>().DeleteAction.DoExecute();
        var check = app.CreateObjectSpace(typeof(Task));
        Assert.Empty(check.GetObjectByKey<Task>(next.Oid).Entries);
        Assert.Null(check.GetObjectByKey<Task>(next.Oid).StapleID);
        Assert.Null(check.GetObjectByKey<Task>(task.Oid).StapleID);
        Assert.True(check.GetObject(meeting.Appointment).IsDeleted);
    }

    [Fact]
    public void ChangingATextTemplateRewritesTheEntriesOfOpenTasksThatUseIt()
    {
        var os = app.CreateObjectSpace(typeof(TextTemplate));
        var template = os.CreateObject<TextTemplate>();
        template.Name = "Mahnung";
        const string original = "<p>Guten Tag,</p><p>bitte zahlen Sie bis Freitag.</p><p>Gruß</p>";
        template.Text = original;
        os.CommitChanges();
        TaskEntry Use(string subject, TaskStatus status)
        {
            var task = NewTask(os, subject, null);
            task.Status = status;
            var entry = os.CreateObject<TaskEntry>();
            entry.Text = original;
            entry.TemplateIdTextTemplate = template.Oid;
            task.Entries.Add(entry);
            return entry;
        }
        var open = Use("Offen", TaskStatus.NotStarted);
        var closed = Use("Erledigt", TaskStatus.Completed);
        os.CommitChanges();

        // Changing a line, dropping one and adding one: saving asks, OK rewrites the open task's entry with the history.
        var tos = app.CreateObjectSpace(typeof(TextTemplate));
        var window = Open(app.CreateDetailView(tos, app.FindDetailViewId(typeof(TextTemplate)), true));
        var edited = tos.GetObject(template);
        window.View.CurrentObject = edited;
        edited.Text = "<p>Neu: Hinweis</p><p>Guten Tag,</p><p>bitte zahlen Sie bis Montag.</p>";
        tos.CommitChanges();
        Assert.StartsWith("1 verknüpfte Vorgangseinträge", LastShown.Caption);
        Accept(LastShown);
        var check = app.CreateObjectSpace(typeof(TaskEntry));
        Assert.Equal(edited.Text, check.GetObjectByKey<TextTemplate>(template.Oid).Text);
        Assert.Equal("<p>Neu: Hinweis</p><p>Guten Tag,</p><p><span class=\"template-history\"><s>bitte zahlen Sie bis Freitag.</s></span><br>bitte zahlen Sie bis Montag.</p><p><span class=\"template-history\"><s>Gru&szlig;</s></span></p>",
            check.GetObjectByKey<TaskEntry>(open.Oid).Text);
        Assert.Equal(original, check.GetObjectByKey<TaskEntry>(closed.Oid).Text);

        // A line added at the end of the template goes after the entry's line that precedes it in the template.
        edited.Text += "<p>Danke.</p>";
        tos.CommitChanges();
        Accept(LastShown);
        Assert.Contains("bis Montag.</p><p>Danke.</p><p>", app.CreateObjectSpace(typeof(TaskEntry)).GetObjectByKey<TaskEntry>(open.Oid).Text);
    }

    [Fact]
    public void ViewActionsToggleUserSettingsSaveTheLayoutAndPublishAViewWithABackup()
    {
        var os = app.CreateObjectSpace(typeof(Task));
        NewTask(os, "Längst erledigt", null).Status = TaskStatus.Completed;
        // The global model differences (the shared store made them at logon) with a view published before, and an older backup.
        os.GetObjects<ModelDifference>().Single(d => d.UserId == null).Aspects.Single().Xml = "<Application><Views><ListView Id=\"Contact_ListView\" IsFooterVisible=\"True\" /></Views></Application>";
        var backup = os.CreateObject<ModelDifference>();
        backup.UserId = "Backup-alt-20250101_000000";
        backup.Aspects.Add(os.CreateObject<ModelDifferenceAspect>());
        backup.Aspects[0].Xml = "<Application />";
        os.CommitChanges();

        // "Erledigte Vorgänge in Listen anzeigen": the next task list opens with the completed tasks.
        Frame OpenTasks() => Open(app.CreateListView(app.CreateObjectSpace(typeof(Task)), typeof(Task), true));
        var list = OpenTasks();
        Assert.Equal(new[] { "alt-20250101_000000" }, Action<SingleChoiceAction>(list, "Globales Modell wiederherstellen").Items.Select(i => i.Caption));
        var settings = app.GetUserSettings().Task;
        var toggle = list.Controllers.Values.SelectMany(c => c.Actions).OfType<SimpleAction>().First(a => a.Caption.StartsWith("Erledigte Vorgänge in Listen anzeigen"));
        toggle.DoExecute();
        if (!settings.ShowTasksCompleted) toggle.DoExecute();
        Assert.Equal("Erledigte Vorgänge in Listen anzeigen", toggle.Caption);
        Assert.Contains(((ListView)OpenTasks().View).CollectionSource.List.Cast<Task>(), t => t.Subject == "Längst erledigt");

        // "Persönliche Ansichten" > "Als neue Ansicht speichern": the named variant is offered in "Auswahl Ansichten" and can be chosen.
        Run(Action<SingleChoiceAction>(list, "Persönliche Ansichten"), "Als neue Ansicht speichern");
        ((ViewSettingsStore)LastShown.CurrentObject).Name = "Meine Vorgänge";
        Accept(LastShown);
        var variants = Action<SingleChoiceAction>(list, "Auswahl Ansichten");
        Assert.Equal(new[] { "Standard", "Meine Vorgänge" }, variants.Items.Select(i => i.Caption));
        Assert.Equal("Meine Vorgänge", variants.SelectedItem.Caption);
        Run(variants, "Standard");
        Assert.Equal("Standard", variants.SelectedItem.Caption);

        // Copying the predefined status mail report gives an editable copy without the "(Standard)" suffix.
        var reports = Open(app.CreateListView(app.CreateObjectSpace(typeof(ReportDataV2)), typeof(ReportDataV2), true));
        ((ListView)reports.View).SetSelection(reports.View.ObjectSpace.GetObjects<ReportDataV2>().Where(r => r.DisplayName == "Statusmail (Standard)").ToList());
        reports.GetController<ReportsCopyPredefinedReportsController>().CopyPredefinedReportAction.DoExecute();
        var copy = app.CreateObjectSpace(typeof(ReportDataV2)).GetObjects<ReportDataV2>().Single(r => r.DisplayName == "Statusmail_Copy");
        Assert.Null(copy.PredefinedReportType);
        Assert.Equal(typeof(Task), copy.DataType);

        // "Layout speichern" and "Ansicht veröffentlichen" after the user showed the group panel: the user's model differences
        // are saved, the user's layout of the view goes into the global model, the global model before it into a backup named
        // from the input, and the user's own copy is dropped.
        ((DevExpress.ExpressApp.Model.IModelListView)list.View.Model).IsGroupPanelVisible = true;
        Action<SimpleAction>(list, "Layout speichern").DoExecute();
        Action<SimpleAction>(list, "Ansicht veröffentlichen (BETA!)").DoExecute();
        ((StringInputObject)LastShown.CurrentObject).InputText = "vor Test";
        Accept(LastShown);
        var diffs = app.CreateObjectSpace(typeof(ModelDifference)).GetObjects<ModelDifference>().ToDictionary(d => d.UserId ?? "", d => d.Aspects.Single().Xml);
        Assert.Contains("<ListView Id=\"Contact_ListView\" IsFooterVisible=\"True\" />", diffs[""]);
        Assert.Matches("<ListView Id=\"Task_ListView\"[^>]* IsGroupPanelVisible=\"True\"", diffs[""]);
        // (The task list's dock panels keep their own view, Task_ListView_DP, in the user's model.)
        Assert.DoesNotContain("Id=\"Task_ListView\"", diffs.Single(d => d.Key.StartsWith("Backup-vor-Test-")).Value);
        Assert.DoesNotContain("Id=\"Task_ListView\"", diffs[SecuritySystem.CurrentUserId.ToString()]);
        // Publishing and restoring stay disabled until the program restarts.
        Assert.False(Action<SingleChoiceAction>(OpenTasks(), "Globales Modell wiederherstellen").Enabled.ResultValue);
    }

    [Fact]
    public void KlonenOfARoleSavesACopyWithTheRolesPermissions()
    {
        // "Klonen" in the role list: a copy of the role opens to be saved beside it, with copies of its permissions.
        var roles = Open(app.CreateListView(app.CreateObjectSpace(typeof(PermissionPolicyRole)), typeof(PermissionPolicyRole), true));
        var role = roles.View.ObjectSpace.GetObjects<PermissionPolicyRole>().First(r => !r.IsAdministrative);
        ((ListView)roles.View).SetSelection(new[] { role });
        Action<SimpleAction>(roles, "Klonen").DoExecute();
        var clone = (PermissionPolicyRole)LastShown.CurrentObject;
        Assert.Equal(role.Name + "_Copy", clone.Name);
        LastShown.ObjectSpace.CommitChanges();
        var os = app.CreateObjectSpace(typeof(PermissionPolicyRole));
        var (original, saved) = (os.FindObject<PermissionPolicyRole>(CriteriaOperator.Parse("Name = ?", role.Name)), os.FindObject<PermissionPolicyRole>(CriteriaOperator.Parse("Name = ?", clone.Name)));
        static string Permissions(PermissionPolicyRole r) => string.Join("; ", r.TypePermissions
            .Select(p => $"{p.TargetType?.Name} {p.ReadState} {p.WriteState} {p.CreateState} {p.DeleteState} {p.NavigateState} {p.MemberPermissions.Count} {p.ObjectPermissions.Count}")
            .Concat(r.NavigationPermissions.Select(p => $"{p.ItemPath} {p.NavigateState}")).OrderBy(x => x));
        Assert.NotEmpty(original.TypePermissions);
        Assert.Equal(Permissions(original), Permissions(saved));
        Assert.Equal(original.PermissionPolicy, saved.PermissionPolicy);
    }
}
