/*
 * Exercises the business objects through one application that is started once and logged on as
 * Admin. Each test opens its own object spaces, creates contacts, tasks, entries or reminders,
 * commits them, and asserts the values the objects derive on save or when a property changes.
 * Reloading through a second object space checks what was actually stored rather than what is
 * cached in memory. Controller tests build a window that holds only the controller under test, set
 * a detail or list view on it, and execute the action directly.
 */
using System;
using System.Linq;
using System.Reflection;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Notifications;
using DevExpress.ExpressApp.Security;
using DevExpress.Persistent.Base.General;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Legacy;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers;
using Elledex.Module.Win.Controllers;
using Xunit;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

/// <summary>The application as Program.Main builds and starts it (in-memory store): set up, database updated, logged on as Admin,
/// with a main window (without controllers: the views' controllers look for it).</summary>
public sealed class ElledexAppFixture : IDisposable
{
    /// <summary>
    /// Shared by every test of the class through IClassFixture and disposed once, after the last of
    /// them has run.
    /// </summary>
    public XafApplication App { get; }

    public ElledexAppFixture()
    {
        App = ElledexStart.Start("ElledexBusinessObjectsTests");
        // The empty controller array means no controller runs on this main window. Its only role
        // is to be present for the controllers of views created in the tests.
        App.CreateWindow(TemplateContext.ApplicationWindow, new Controller[0], false, true);
    }

    public void Dispose() => App.Dispose();
}

public class BusinessObjectsTests : IClassFixture<ElledexAppFixture>
{
    readonly XafApplication app;
    /// <summary>
    /// xUnit creates a new instance for each test but always passes the same fixture, so all tests
    /// work against one application.
    /// </summary>
    public BusinessObjectsTests(ElledexAppFixture fixture) => app = fixture.App;

    /// <summary>
    /// Creates an unsaved object and sets its Name. It is stored only when the caller commits the
    /// object space. The names given to Index2 and Index3 are what the ticket number is built from.
    /// </summary>
    static T Named<T>(IObjectSpace os, string name) where T : Elledex.Xpo.Persistent.SimpleBaseObjectOid
    {
        var o = os.CreateObject<T>();
        o.Name = name;
        return o;
    }

    [Fact]
    public void ContactGetsIdStampsAliasesMailingAddressPhonesAndIsSoftDeleted()
    {
        using var os = app.CreateObjectSpace(typeof(Contact));
        var contact = os.CreateObject<Contact>();
        contact.Title = "Herr";
        contact.TitleAcademic = "Prof. Dr.";
        contact.FirstName = "Hans";
        contact.LastName = "Meier";
        // The surrounding spaces are expected to disappear: DisplayName and LetterHead below both
        // start with "Acme".
        contact.CompanyName = " Acme ";
        contact.Department = "Einkauf";
        // A business address is the only address set, and SelectedMailingAddress is expected to be
        // Business after the commit.
        contact.BusinessAddress = os.CreateObject<Address>();
        contact.BusinessAddress.Street = "Hauptstr. 1";
        var mobile = os.CreateObject<PhoneNumber>();
        mobile.PhoneType = PhoneType.Mobile;
        mobile.Number = "0170 1234";
        contact.PhoneNumbers.Add(mobile);
        os.CommitChanges();

        // Once committed, the contact ID is expected to be "A" followed by exactly 11 digits.
        Assert.Matches("^A[0-9]{11}$", contact.OIContactID);
        Assert.Equal("Admin", contact.CreatedBy?.UserName);
        Assert.Equal("Admin", contact.UpdatedBy?.UserName);
        Assert.Equal("Acme (Meier, Hans)", contact.DisplayName);
        // Only the first part of the academic title reaches the salutation: "Prof. Dr." gives
        // "Prof.". In the letterhead, "Herr" becomes "Herrn" and the full title is kept.
        Assert.Equal("Sehr geehrter Herr Prof. Meier", contact.LetterTitle);
        Assert.Equal("Acme\nEinkauf\nHerrn Prof. Dr. Hans Meier", contact.LetterHead);
        Assert.Equal(MailingAddress.Business, contact.SelectedMailingAddress);
        Assert.Same(mobile, contact.TryGetPhoneNumber(PhoneType.Mobile));
        Assert.Equal("0170 1234", contact.DialingPhoneNumber);

        var oid = contact.Oid;
        os.Delete(contact);
        os.CommitChanges();
        using var os2 = app.CreateObjectSpace(typeof(Contact));
        // Going through the object space, the deleted contact is no longer found.
        Assert.Null(os2.FindObject<Contact>(new BinaryOperator("Oid", oid)));
        // Passing true to Session.FindObject also selects deleted records, so DeletedBy can still
        // be read from the soft-deleted row.
        var deleted = ((DevExpress.ExpressApp.Xpo.XPObjectSpace)os2).Session.FindObject<Contact>(new BinaryOperator("Oid", oid), true);
        Assert.Equal("Admin", deleted?.DeletedBy?.UserName);
    }

    [Fact]
    public void ContactAliasTextsForPersonAndCompany()
    {
        using var os = app.CreateObjectSpace(typeof(Contact));
        var person = os.CreateObject<Contact>();
        person.Title = "Frau";
        person.TitleAcademic = "Dr. med.";
        person.FirstName = "Eva";
        person.LastName = "Meier";
        // With no company, DisplayName is "Last, First". With a company, as in the previous test,
        // it becomes "Company (Last, First)".
        Assert.Equal("Meier, Eva", person.DisplayName);
        Assert.Equal("Sehr geehrte Frau Dr. Meier", person.LetterTitle);
        Assert.Equal("Frau\nDr. med. Eva Meier", person.LetterHead);
        // DocumentPathName joins last and first name with a space and no comma.
        Assert.Equal("Meier Eva", person.DocumentPathName);
        // An assigned LetterTitle replaces the derived text, and the getter returns it from then
        // on.
        person.LetterTitle = "Liebe Eva";
        Assert.Equal("Liebe Eva", person.LetterTitle);

        var company = os.CreateObject<Contact>();
        company.CompanyName = "Acme GmbH";
        company.OfficeLocation = "Berlin";
        Assert.Equal("Acme GmbH", company.DisplayName);
        // With no person name, the salutation falls back to the general form. The letterhead is
        // the company name followed by the office location.
        Assert.Equal("Sehr geehrte Damen und Herren", company.LetterTitle);
        Assert.Equal("Acme GmbH\nBerlin", company.LetterHead);
        Assert.Equal("Acme GmbH", company.FileAs);
    }

    [Fact]
    public void TaskDefaultsTicketStatusLinksAndFollowUpStaple()
    {
        using var os = app.CreateObjectSpace(typeof(Task));
        var customer = os.CreateObject<Contact>();
        customer.CompanyName = "Kunde";
        customer.CustomerID = "K-4711";
        var partner = os.CreateObject<Contact>();
        partner.LastName = "Partner";
        var link = os.CreateObject<ContactLink>();
        link.Contact = partner;
        link.PassToTaskContacts = true;
        customer.ContactLinks.Add(link);
        var category = os.CreateObject<Category>();
        category.Name = "Wichtig";

        var task = os.CreateObject<Task>();
        // A newly created task already has these defaults and a "V" ID of 11 digits before
        // anything is committed.
        Assert.Equal(Importance.Normal, task.Importance);
        Assert.NotNull(task.StartDate);
        Assert.Equal("Admin", task.User?.UserName);
        Assert.Matches("^V[0-9]{11}$", task.OITaskID);

        task.Subject = "Jahresabschluss";
        task.Contact = customer;
        // Called after Contact is set. The partner linked with PassToTaskContacts is expected to
        // show up in task.Contacts.
        task.SetContactPresets(os);
        task.Index2 = Named<Index2>(os, "2024");
        task.Index3 = Named<Index3>(os, "Jahresakte");
        task.Categories.Add(category);
        // Setting 100 percent alone is expected to make the status Completed and fill
        // DateCompleted.
        task.PercentComplete = 100;
        os.CommitChanges();

        // Trace: the customer ID "K-4711" gives "4711", the Index2 name "2024" gives the year, and
        // 001 is the first number for this customer and year.
        Assert.Equal("4711-2024-001", task.TicketNumber);
        Assert.Contains(partner, task.Contacts);
        // The category added through Categories is expected to be stored as a CategoryToTaskLinks
        // entry.
        Assert.Equal(new[] { "Wichtig" }, task.CategoryToTaskLinks.Select(l => l.Category.Name));
        Assert.Equal(TaskStatus.Completed, task.Status);
        Assert.NotNull(task.DateCompleted);

        // The task's detail view in a frame with the module's follow-up controller; the follow-up view is taken
        // from the action's result instead of being shown in a form.
        var controller = app.CreateController<TaskNewSequenceTaskController>();
        var window = app.CreateWindow(TemplateContext.View, new Controller[] { controller }, false);
        window.SetView(app.CreateDetailView(os, task));
        View followUpView = null;
        // The handler must be attached before DoExecute. It keeps the created view and clears
        // CreatedView, so no window is shown.
        controller.SequenceTaskParent.Executed += (s, e) => { followUpView = e.ShowViewParameters.CreatedView; e.ShowViewParameters.CreatedView = null; };
        controller.SequenceTaskParent.DoExecute(controller.NewSequenceTaskAction);
        var followUp = (Task)followUpView.CurrentObject;
        // The follow-up task lives in the object space of its own view, so that space and the
        // task's space are each committed.
        followUpView.ObjectSpace.CommitChanges();
        os.CommitChanges();
        // After both commits, both tasks carry the same staple ID: "S" followed by 11 digits.
        Assert.Matches("^S[0-9]{11}$", task.StapleID);
        Assert.Equal(task.StapleID, followUp.StapleID);
        window.Close();
    }

    [Fact]
    public void TicketNumbersCountPerCustomerAndYear()
    {
        using var os = app.CreateObjectSpace(typeof(Task));
        var year2025 = Named<Index2>(os, "Jahr 2025");
        var year2026 = Named<Index2>(os, "2026");
        var old = Named<Index2>(os, "2014");
        var annual = Named<Index3>(os, "Jahresakte");
        var permanent = Named<Index3>(os, "Dauerakte");
        var other = Named<Index3>(os, "Sonstiges");
        Contact Customer(string id) { var c = os.CreateObject<Contact>(); c.CompanyName = id; c.CustomerID = id; return c; }
        var a = Customer("100");
        var b = Customer("200");
        // Each task is committed right away, so the next call sees the numbers already issued.
        string Ticket(Contact c, Index2 year, Index3 kind)
        {
            var t = os.CreateObject<Task>();
            t.Contact = c; t.Index2 = year; t.Index3 = kind;
            os.CommitChanges();
            return t.TicketNumber;
        }
        // Trace: "Jahr 2025" still gives the year 2025. The second task for customer 100 gets 002,
        // and customer 200 starts its own count at 001.
        Assert.Equal("100-2025-001", Ticket(a, year2025, annual));
        Assert.Equal("100-2025-002", Ticket(a, year2025, annual));
        Assert.Equal("200-2025-001", Ticket(b, year2025, annual));
        // A new year starts again at 001 for the same customer.
        Assert.Equal("100-2026-001", Ticket(a, year2026, annual));
        // For the "Dauerakte" kind, the expected ticket has 9999 where the year would be, even
        // though Index2 is 2026.
        Assert.Equal("100-9999-001", Ticket(a, year2026, permanent));
        // Both an Index2 of "2014" and an Index3 of "Sonstiges" are expected to leave the ticket
        // number null.
        Assert.Null(Ticket(a, old, annual));
        Assert.Null(Ticket(a, year2025, other));
    }

    [Fact]
    public void StatusPercentAndDateCompletedStayInStep()
    {
        using var os = app.CreateObjectSpace(typeof(Task));
        var task = os.CreateObject<Task>();
        task.Status = TaskStatus.Completed;
        Assert.Equal(100, task.PercentComplete);
        Assert.NotNull(task.DateCompleted);
        task.Status = TaskStatus.InProgress;
        // Moving away from Completed drops the percentage from 100 to 95 and clears DateCompleted.
        Assert.Equal(95, task.PercentComplete);
        Assert.Null(task.DateCompleted);
        // Setting a completion date alone brings the status back to Completed.
        task.DateCompleted = DateTime.Today;
        Assert.Equal(TaskStatus.Completed, task.Status);
        // A percentage below 100 turns Completed into InProgress and clears the date.
        task.PercentComplete = 50;
        Assert.Equal(TaskStatus.InProgress, task.Status);
        Assert.Null(task.DateCompleted);
        task.Status = TaskStatus.NotStarted;
        // Changing between statuses other than Completed leaves the percentage untouched.
        Assert.Equal(50, task.PercentComplete);
    }

    [Fact]
    public void TaskEntriesOfEachKindAreListedUnderTheirTask()
    {
        using var os = app.CreateObjectSpace(typeof(Task));
        var contact = os.CreateObject<Contact>();
        contact.LastName = "Anrufer";
        var task = os.CreateObject<Task>();
        task.Contact = contact;
        // Adds an entry of the given kind to task.Entries and uses the kind's name as its text.
        TaskEntry Entry(EntryType type, DateTime date)
        {
            var e = os.CreateObject<TaskEntry>();
            e.Type = type; e.EntryDate = date; e.Contact = contact; e.Text = type.ToString();
            task.Entries.Add(e);
            return e;
        }
        Entry(EntryType.Text, new DateTime(2025, 1, 1));
        Entry(EntryType.PhoneCall, new DateTime(2025, 1, 2));
        Entry(EntryType.Post, new DateTime(2025, 1, 3));
        Entry(EntryType.Document, new DateTime(2025, 1, 4));
        // A history entry is created on its own, and its EntryDate is expected to equal CreatedOn
        // after reloading.
        var history = os.CreateObject<TaskEntryHistory>();
        history.Text = "alt";
        history.CreatedOn = new DateTime(2019, 5, 1);
        os.CommitChanges();

        using var os2 = app.CreateObjectSpace(typeof(Task));
        var loaded = os2.GetObject(task);
        Assert.Equal(new[] { EntryType.Text, EntryType.PhoneCall, EntryType.Post, EntryType.Document },
            loaded.Entries.OrderBy(e => e.EntryDate).Select(e => e.Type).ToArray());
        // Trace: the latest phone call is on 2 January and the latest document on 4 January.
        Assert.Equal(new DateTime(2025, 1, 2), loaded.LastDatePhoneCall);
        Assert.Equal(new DateTime(2025, 1, 4), loaded.LastDateDocument);
        // Adding entries is expected to stamp the task as updated by Admin.
        Assert.Equal("Admin", loaded.UpdatedBy?.UserName);
        Assert.Equal(new DateTime(2019, 5, 1), os2.GetObject(history).EntryDate);
    }

    [Fact]
    public void RemindersRepeatDismissPostponeAndAreOfferedForDeletionOnCompletion()
    {
        using var os = app.CreateObjectSpace(typeof(Task));
        var task = os.CreateObject<Task>();
        task.Subject = "Rückruf";
        // The reminder is set to midnight. The commit creates one notification at 08:00 that day
        // and moves ReminderTime to 08:00 as well.
        task.ReminderTime = new DateTime(2030, 3, 4);
        os.CommitChanges();
        var notification = Assert.Single(task.Notifications);
        Assert.Equal(new DateTime(2030, 3, 4, 8, 0, 0), notification.AlarmTime);
        Assert.Equal("Admin", notification.User?.UserName);
        Assert.Equal(new DateTime(2030, 3, 4, 8, 0, 0), task.ReminderTime);

        var provider = (INotificationsProvider)app.Modules.FindModule<NotificationsModule>().DefaultNotificationsProvider;
        Assert.IsType<Elledex.Module.Services.TaskNotificationsProvider>(provider);
        // The interval is committed before Dismiss so the provider sees a repeating reminder.
        notification.Interval = ReminderInterval.Weekly;
        os.CommitChanges();
        // Dismissing a weekly reminder moves it on by one week: 4 March 08:00 becomes 11 March
        // 08:00.
        provider.Dismiss(new[] { new NotificationItem(notification) });
        Assert.Equal(new DateTime(2030, 3, 11, 8, 0, 0), notification.AlarmTime);
        provider.Postpone(new[] { new NotificationItem(notification) }, TimeSpan.FromMinutes(15));
        Assert.True(notification.IsPostponed);
        // The extra minute over the 15 postponed allows for the time the test itself takes to run.
        Assert.True(notification.AlarmTime < DateTime.Now.AddMinutes(16));

        var window = app.CreateWindow(TemplateContext.View, new Controller[] { app.CreateController<TaskCompletedNotificationsController>() }, false);
        window.SetView(app.CreateDetailView(os, task));
        string asked = null;
        // Replaces the message box with a hook that records the question and answers Yes. The
        // finally block resets the hook and closes the window even if the commit throws.
        DevExpress.XtraEditors.XtraMessageBox.Answer = (text, caption) => { asked = text; return System.Windows.Forms.DialogResult.Yes; };
        try
        {
            task.Status = TaskStatus.Completed;
            os.CommitChanges();
        }
        finally
        {
            DevExpress.XtraEditors.XtraMessageBox.Answer = null;
            window.Close();
        }
        Assert.StartsWith("Der Vorgang ist erledigt. Sie haben dazu noch eine eigene Erinnerung.", asked);
        using var os2 = app.CreateObjectSpace(typeof(TaskNotification));
        // After the Yes answer, no notification for this task remains; the count is taken in a
        // fresh object space.
        Assert.Equal(0, os2.GetObjectsCount(typeof(TaskNotification), CriteriaOperator.Parse("Task.Oid = ?", task.Oid)));
    }

    [Fact]
    public void EachReminderIntervalGivesTheNextOccurrence()
    {
        // Every case below starts from Friday 31 January at 09:00 and asks for the first
        // occurrence after Saturday noon.
        var start = new DateTime(2025, 1, 31, 9, 0, 0); // a Friday
        var after = new DateTime(2025, 2, 1, 12, 0, 0); // Saturday noon
        DateTime? Next(ReminderInterval i) => ReminderIntervalCalculator.GetNextOccurrence(start, i, after);
        Assert.Null(Next(ReminderInterval.None));
        // Daily: 1 February at 09:00 is before noon, so the next occurrence is 2 February.
        Assert.Equal(new DateTime(2025, 2, 2, 9, 0, 0), Next(ReminderInterval.Daily));
        // Workdays skip Sunday and land on Monday 3 February. Weekly and biweekly step 7 and 14
        // days from the Friday.
        Assert.Equal(new DateTime(2025, 2, 3, 9, 0, 0), Next(ReminderInterval.Workdays));
        Assert.Equal(new DateTime(2025, 2, 7, 9, 0, 0), Next(ReminderInterval.Weekly));
        Assert.Equal(new DateTime(2025, 2, 14, 9, 0, 0), Next(ReminderInterval.Biweekly));
        // Monthly from the 31st is clamped to 28 February. Quarterly is clamped to 30 April, since
        // April has 30 days.
        Assert.Equal(new DateTime(2025, 2, 28, 9, 0, 0), Next(ReminderInterval.Monthly));
        Assert.Equal(new DateTime(2025, 4, 30, 9, 0, 0), Next(ReminderInterval.Quarterly));
        Assert.Equal(new DateTime(2026, 1, 31, 9, 0, 0), Next(ReminderInterval.Yearly));
        // When the reference time lies before the start, the start itself is returned.
        Assert.Equal(start, ReminderIntervalCalculator.GetNextOccurrence(start, ReminderInterval.Daily, start.AddDays(-1)));
    }
}
