/*
 * Offers a menu action on a task detail view that creates an Outlook appointment, meeting or
 * online meeting from the task, optionally in a chosen Outlook calendar folder. Once the user
 * saves and closes the Outlook window, it records the appointment as a task entry. The constructor
 * builds the three top-level choices, and OnViewControlsCreated fills each with one sub-item per
 * calendar folder. NewOlAppointment_Execute builds the subject, body, attendees and location,
 * shows the item and attaches a close handler. On close, AddAppointmentToTask writes an
 * appointment-type TaskEntry through a fresh object space, so the entry can be saved even after
 * the task view is gone.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BugFixes;
using Elledex.Mapi;
using Elledex.Xpo.Persistent;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using NetOffice.WordApi;

namespace Elledex.Module.Win.Controllers;

public class TaskNewOLAppointmentController : BusinessObjectDetailViewController<Task>
{
    /// <summary>
    /// Root action. With ItemIsOperation, each of its items, including the folder sub-items, runs
    /// the Execute handler directly.
    /// </summary>
    private SingleChoiceAction NewOlAppointmentParent;
    public ChoiceActionItem NewOlAppointment;
    public ChoiceActionItem NewOLMeeting;
    public ChoiceActionItem NewOLMeetingOnline;
    private Inspector _olInsp;
    /// <summary>
    /// Last appointment created by this controller. Each execution overwrites it, while the local
    /// close handler keeps its own reference.
    /// </summary>
    private AppointmentItem olAppointmentItemController;

    public TaskNewOLAppointmentController()
    {
        NewOlAppointmentParent = new SingleChoiceAction(this, this.GetActionID(nameof(NewOlAppointmentParent)), PredefinedCategory.Reports)
        {
            Caption = "Outlook Termin", ImageName = "BO_Appointment", ItemType = SingleChoiceActionItemType.ItemIsOperation
        };
        NewOlAppointmentParent.Execute += NewOlAppointment_Execute;
        NewOlAppointment = new ChoiceActionItem(NewOlAppointmentParent.Caption, null)
        {
            ImageName = "BO_Appointment"
        };
        NewOlAppointmentParent.Items.Add(NewOlAppointment);

        NewOLMeeting = new ChoiceActionItem("Meeting", null)
        {
            ImageName = "Meeting", BeginGroup = true
        };
        NewOlAppointmentParent.Items.Add(NewOLMeeting);
        
        NewOLMeetingOnline = new ChoiceActionItem("Meeting (Online)", null)
        {
            ImageName = "Meeting"
        };
        NewOlAppointmentParent.Items.Add(NewOLMeetingOnline);
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        if (!OutlookExtensions.CheckIsCorrectOutlookInstalled())
        {
            // Deactivates the whole controller under the NoOutlook key when the Outlook check
            // fails, so none of its menu appears.
            Active.SetItemValue("NoOutlook", false);
        }
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }

    /// <summary>
    /// Because this is async void, the folder sub-items are added only after the awaited lookup
    /// completes, possibly after the view is already shown. Any failure is swallowed, leaving the
    /// three root choices without sub-items.
    /// </summary>
    protected override async void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();

        try
        {
            foreach (var olFolder in await OutlookExtensions.GetAllAppointmentFoldersAsync())
            {
                var mainEntry = new ChoiceActionItem(olFolder.Name, olFolder)
                {
                    ImageName = NewOlAppointment.ImageName
                };
                NewOlAppointment.Items.Add(mainEntry);
                
                // Each folder appears under all three roots with the same caption. The meeting
                // variants get Ids prefixed by their parent's caption and a dot, so they differ
                // from the plain appointment entry's Id.
                var mainMeetingEntry = new ChoiceActionItem(olFolder.Name, olFolder)
                {
                    Id = $"{NewOLMeeting.Caption}.{mainEntry}", ImageName = NewOlAppointment.ImageName
                };
                NewOLMeeting.Items.Add(mainMeetingEntry);
                
                var mainOnlineMeetingEntry = new ChoiceActionItem(olFolder.Name, olFolder)
                {
                    Id = $"{NewOLMeetingOnline.Caption}.{mainEntry}", ImageName = NewOlAppointment.ImageName
                };
                NewOLMeetingOnline.Items.Add(mainOnlineMeetingEntry);
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// The getter and setter are synchronized. The setter moves the CloseEvent subscription from
    /// the previous inspector to the new one, so through this setter only one inspector at a time
    /// is wired to olInsp_Close.
    /// </summary>
    private Inspector olInsp
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        get { return _olInsp; }
        [MethodImpl(MethodImplOptions.Synchronized)]
        set
        {
            if (_olInsp is not null)
            {
                _olInsp.CloseEvent -= olInsp_Close;
            }

            _olInsp = value;

            if (_olInsp is not null)
            {
                _olInsp.CloseEvent += olInsp_Close;
            }
        }
    }

    private void NewOlAppointment_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
    {
        // Saves the task first, so the key read later refers to a stored object that the separate
        // object space in AddAppointmentToTask can load.
        View.ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, Frame);

        var topLevelItem = e.SelectedChoiceActionItem;

        try
        {
            // A folder sub-item is replaced by its parent, so topLevelItem is one of the three
            // root choices and decides below between appointment and meeting.
            if (e.SelectedChoiceActionItem?.ParentItem is not null)
            {
                topLevelItem = e.SelectedChoiceActionItem.ParentItem;
            }
        }
        catch
        {
            // ignored
        }

        var user = (ApplicationUser) SecuritySystem.CurrentUser;

        var olApp = new NetOffice.OutlookApi.Application();

        OutlookFolder olFolder = null;

        try
        {
            // Root items carry null Data, so olFolder stays null and the item is created with
            // CreateItem in Outlook's default calendar.
            olFolder = e.SelectedChoiceActionItem.Data as OutlookFolder;
        }
        catch
        {
        }

        if (olFolder is not null)
        {
            olAppointmentItemController = olApp.Session.GetFolderFromID(olFolder.EntryID, olFolder.StoreID).Items.Add() as AppointmentItem;
        }
        else
        {
            olAppointmentItemController = olApp.CreateItem(OlItemType.olAppointmentItem) as AppointmentItem;
        }

        // Meetings use only the task subject. Plain appointments prefix the contact name and, if
        // the user has a short name, a tag: contact "Alpha", subject "Review" and short name "MK"
        // give "[MK]: Alpha - Review".
        if (topLevelItem.EqualsAny(NewOLMeetingOnline, NewOLMeeting))
        {
            olAppointmentItemController.Subject = CurrentObject.Subject;
        }
        else
        {
            if (CurrentObject.Contact.IsNull())
            {
                olAppointmentItemController.Subject = CurrentObject.Subject;
            }
            else
            {
                olAppointmentItemController.Subject = CurrentObject.Contact.DisplayName + @" - " + CurrentObject.Subject;
                if (user.ShortName.IsNotEmptyOrWhiteSpace())
                {
                    olAppointmentItemController.Subject = @"[" + user.ShortName + @"]: " + olAppointmentItemController.Subject;
                }
            }
        }

        var lTitle = "Sehr geehrte Damen und Herren";
        if (CurrentObject.Contact.IsNotNull())
        {
            lTitle = CurrentObject.Contact.GetLetterTitle();
        }

        var regards = "Mit freundlichen Grüßen";

        // Default start of the body: the greeting, a comma, Repeat(5) line breaks, then the
        // closing.
        var single = lTitle + @"," + Environment.NewLine.Repeat(5) + regards;

        var nameLink = $"<a href=\"iopen:{CurrentObject.Oid}\">{CurrentObject.Subject}</a>";

        // For plain appointments with a contact, a business number replaces the greeting text
        // entirely, and a mobile number is appended on a new line. With only a mobile number, the
        // greeting stays and "Mobil: ..." follows it.
        if (topLevelItem != NewOLMeeting && topLevelItem != NewOLMeetingOnline && CurrentObject.Contact is not null)
        {
            if (CurrentObject.Contact.BusinessPhoneNumber.IsNotEmptyOrWhiteSpace())
            {
                single = "Geschäftlich: " + CurrentObject.Contact.BusinessPhoneNumber;
            }

            if (CurrentObject.Contact.MobilePhoneNumber.IsNotEmptyOrWhiteSpace())
            {
                single += Environment.NewLine + "Mobil: " + CurrentObject.Contact.MobilePhoneNumber;
            }
        }

        // The body then gets a note with the current date and time in short general format and the
        // user's display name.
        var body = $"{single}{Environment.NewLine.Repeat(2)}Termin erstellt aus Elledex - {DateTime.Now:g} von {user.DisplayName}{Environment.NewLine.Repeat(2)}";

        olAppointmentItemController.Body = body;

        if (topLevelItem == NewOLMeeting || topLevelItem == NewOLMeetingOnline)
        {
            // The task's main contact becomes a recipient. Every further contact with an address
            // is appended to OptionalAttendees, each prefixed by a semicolon.
            if (CurrentObject.Contact.IsNotNull() && CurrentObject.Contact.Email1Address.IsNotEmpty())
            {
                olAppointmentItemController.Recipients.Add(CurrentObject.Contact.Email1Address);
            }

            if (CurrentObject.Contacts.IsNotNull())
            {
                foreach (var cObj in CurrentObject.Contacts)
                {
                    if (cObj.Email1Address.IsNotEmpty())
                    {
                        olAppointmentItemController.OptionalAttendees += ";" + cObj.Email1Address;
                    }
                }
            }

            // Setting olMeeting turns the item into a meeting request rather than a plain
            // appointment.
            olAppointmentItemController.MeetingStatus = OlMeetingStatus.olMeeting;
        }

        if (topLevelItem == NewOLMeetingOnline)
        {
            olAppointmentItemController.Location = "Online";
        }
        else
        {
            // Other choices use the contact's mailing address text, or an empty string when the
            // contact or address is missing.
            olAppointmentItemController.Location = CurrentObject.Contact?.MailingAddress?.ToString() ?? "";
        }

        try
        {
            // Display errors are ignored so that the inspector and close handler are still set up.
            olAppointmentItemController.Display();
        }
        catch
        {
            // ignored
        }

        WinFormExtensions.TrySetOutlookApplicationFocus(false);
        // These locals are captured so the closure below keeps working with this appointment, its
        // task key and the application even after later executions overwrite the fields or the
        // view closes.
        var appointmentItem = olAppointmentItemController;
        var application = Application;
        var taskKey = View.ObjectSpace.GetKeyValue(CurrentObject);
        _olInsp = appointmentItem.GetInspector;
        var inspector = _olInsp;

        // Each appointment window keeps its own close handler, so several can be open at once and
        // each is recorded on its task even after the task view has been closed.
        void OnInspectorClose()
        {
            inspector.CloseEvent -= OnInspectorClose;
            // The item is recorded only when Outlook reports it as saved; closing without that
            // adds no task entry.
            if (appointmentItem.Saved)
            {
                AddAppointmentToTask(application, taskKey, new AppointmentInfo(appointmentItem));
            }

            try
            {
                OutlookExtensions.ReleaseCom(appointmentItem);
                OutlookExtensions.ReleaseCom(inspector);
            }
            catch
            {
                // ignored
            }
        }

        inspector.CloseEvent += OnInspectorClose;

        NetOffice.WordApi.Document olDoc = null;

        try
        {
            // When a Word editor is available, the caret moves to the end of the body and a
            // hyperlink is inserted, with the iopen address for the task's Oid and the task
            // subject as its text, followed by a new paragraph. If any step fails, the HTML anchor
            // text is appended to the plain body instead.
            olDoc = olInsp.WordEditor as NetOffice.WordApi.Document;
            olDoc.Select();
            olDoc.Application.Selection.Start = olDoc.Application.Selection.End;
            olDoc.Hyperlinks.Add(olDoc.Application.Selection.Range, $"iopen:{CurrentObject.Oid}", null, null, CurrentObject.Subject);
            olDoc.Application.Selection.InsertParagraphAfter();
        }
        catch
        {
            olAppointmentItemController.Body += nameLink;
        }
        finally
        {
            // Once obtained, the Word document COM object is released whether or not the insertion
            // succeeded.
            if (olDoc is not null)
            {
                OutlookExtensions.ReleaseCom(olDoc);
            }
        }

        try
        {
            // For plain appointments, Outlook is focused again. When a location is set, Ctrl+Home
            // is also sent to the focused window, moving the cursor to the start.
            if (topLevelItem != NewOLMeeting && topLevelItem != NewOLMeetingOnline)
            {
                WinFormExtensions.TrySetOutlookApplicationFocus(false);
                if (olAppointmentItemController.Location.IsNotEmptyOrWhiteSpace())
                {
                    SendKeys.Send("^{HOME}");
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Close handler wired through the olInsp setter. Unlike the local handler, it reads the
    /// controller's current fields and View, so it relies on them still referring to this
    /// appointment.
    /// </summary>
    private void olInsp_Close()
    {
        if (olAppointmentItemController.Saved)
        {
            AddAppointmentToTask(Application, View.ObjectSpace.GetKeyValue(CurrentObject), new AppointmentInfo(olAppointmentItemController));
        }

        try
        {
            _olInsp.CloseEvent -= olInsp_Close;
            OutlookExtensions.ReleaseCom(olAppointmentItemController);
            OutlookExtensions.ReleaseCom(olInsp);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Works in its own object space, disposed at the end of the using scope, so it does not touch
    /// the view's unsaved changes. It loads the task by key, adds an internal appointment entry
    /// with the task's contact and the appointment's subject and start time, and commits.
    /// </summary>
    public void AddAppointmentToTask(XafApplication application, object taskKey, AppointmentInfo olAppointmentItem)
    {
        using var objectSpace = application.CreateObjectSpace(typeof(Task));
        var obj = objectSpace.GetObjectByKey<Task>(taskKey);
        var tEntry = objectSpace.CreateObject<TaskEntry>();
        tEntry.Contact = obj.Contact;
        tEntry.Direction = EntryDirection.Intern;
        tEntry.Type = EntryType.Appointment;
        tEntry.Subject = olAppointmentItem.Subject;
        tEntry.EntryDate = olAppointmentItem.Start;

        // The entry text is built by a shared helper from the Outlook EntryID, subject and
        // location.
        tEntry.Text = MiscellaneousExtensions.GetTaskEntryTextWithOutlookLink(olAppointmentItem.EntryID, olAppointmentItem.Subject, olAppointmentItem.Location);

        obj.Entries.Add(tEntry);
        objectSpace.CommitChanges();

        // The task view may have been closed before the appointment window.
        var trc = Frame?.GetController<TaskDetailViewRefreshController>();
        trc?.RequestRefresh();
    }
}
