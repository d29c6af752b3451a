/*
 * Persists one entry of a task. Most visible fields are PersistentAlias properties. When a field
 * is read, a linked phone call, appointment, linked task, email draft or file takes precedence
 * over the value stored in the entry's own column. Setters write only the stored column, so a
 * value just set may stay hidden behind a linked object. Assigning an appointment or an email
 * draft copies its data into the stored fields. Any change made outside loading, saving or import
 * marks both the current and the previous owning task as updated. ResetOldFilePath must run before
 * the entry's file is moved, and SetFilePath after it.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Module.BusinessObjects.MasterData;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using DevExpress.ExpressApp.ConditionalAppearance;
using Document = Elledex.Module.BusinessObjects.Document;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// Both rules disable the To and Sender editors whenever the evaluated Type equals Email, since
/// those values then come from the file.
/// </summary>
[AppearanceAttribute("ToAllowEdit", Enabled = false, Criteria = "[Type] = ##Enum#Elledex.Module.BusinessObjects.EntryType,Email#", TargetItems = "To")]
[AppearanceAttribute("SenderAllowEdit", Enabled = false, Criteria = "[Type] = ##Enum#Elledex.Module.BusinessObjects.EntryType,Email#", TargetItems = "Sender")]
[XafDisplayName("Vorgangseintrag"), ImageName("TextBox"), FileAttachment(nameof(File))]
public class TaskEntry : CUBaseObject
{
    private Appointment _appointment;
    private Task _taskLink;
    private EmailDraftDocument _emailDraftDocument;
    private PhoneCall _phoneCall;
    
    /// <summary>
    /// The stored direction sits in a private field mapped to the "Direction" column. The public
    /// property reads through the alias, so a linked phone call's direction overrides whatever was
    /// set.
    /// </summary>
    [Persistent("Direction")]
    private EntryDirection _direction;
    [PersistentAlias("Iif(Not IsNull(PhoneCall), PhoneCall.Direction, _direction)")]
    [XafDisplayName("Richtung")]
    public EntryDirection Direction
    {
        get { return (EntryDirection)EvaluateAlias(nameof(Direction)); }
        set { SetPropertyValue(nameof(Direction), ref _direction, value); }
    }

    [Persistent("Type")]
    private EntryType _type;
    /// <summary>
    /// Precedence: a linked Appointment, TaskLink, EmailDraftDocument or PhoneCall each forces a
    /// fixed type code, checked in that order. Otherwise the stored _type is used, unless a File
    /// exists and _type is not 3; then the file's type wins. Example: there are no links, a File is
    /// attached and _type is 0, so File.Type is returned.
    /// </summary>
    [PersistentAlias("Iif(Not IsNull(Appointment), 6, Iif(Not IsNull(TaskLink), 5, Iif(Not IsNull(EmailDraftDocument), 1, Iif(Not IsNull(PhoneCall), 4, Iif(IsNull(File) || _type == 3, _type, File.Type)))))")]
    [XafDisplayName("Typ")]
    public EntryType Type
    {
        get { return (EntryType)EvaluateAlias(nameof(Type)); }
        set { SetPropertyValue(nameof(Type), ref _type, value); }
    }

    /// <summary>
    /// Stored in an unlimited column as HTML, because the rich text editor's storage format is set
    /// to Html.
    /// </summary>
    [Size(SizeAttribute.Unlimited), EditorAlias("RichTextPropertyEditor")]
    [Attributes.SpellCheck(Attributes.SpellCheckViews.All)]
    [ModelDefault("DocumentStorageFormat", "Html")]
    public string Text
    {
        get => _text;
        set => SetPropertyValue(nameof(Text), ref _text, value);
    }
    [Browsable(false)]
    public int TemplateIdTextTemplate
    {
        get => _templateIdTextTemplate;
        set => SetPropertyValue(nameof(TemplateIdTextTemplate), ref _templateIdTextTemplate, value);
    }

    [Persistent("Subject"), Size(1000)]
    private string _subject;
    /// <summary>
    /// Reads the stored subject if it is non-empty. If not, it tries the file's subject, then the
    /// linked task's, then the phone call's. If all are empty, it falls back to the stored value
    /// again.
    /// </summary>
    [PersistentAlias("Iif(Not IsNullOrEmpty(_subject), _subject, Iif(Not IsNullOrEmpty(File.Subject), File.Subject, Iif(Not IsNullOrEmpty(TaskLink.Subject), TaskLink.Subject, Iif(Not IsNullOrEmpty(PhoneCall.Subject), PhoneCall.Subject, _subject))))")]
    [XafDisplayName("Betreff"), ImmediatePostData]
    public string Subject
    {
        get { return EvaluateAlias(nameof(Subject)) as string; }
        set { SetPropertyValue(nameof(Subject), ref _subject, value); }
    }

    [Persistent("Contact")]
    private Contact _contact;
    /// <summary>
    /// The phone call's contact comes first, then the linked task's contact, and only then the
    /// stored contact. Each linked contact is used only when both the link and its contact are
    /// non-null.
    /// </summary>
    [PersistentAlias("Iif(Not IsNull(PhoneCall) And Not IsNull(PhoneCall.Contact), PhoneCall.Contact, Iif(Not IsNull(TaskLink) And Not IsNull(TaskLink.Contact), TaskLink.Contact, _contact))")]
    [XafDisplayName("Kontakt"), LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
    public Contact Contact
    {
        get { return EvaluateAlias(nameof(Contact)) as Contact; }
        set { SetPropertyValue(nameof(Contact), ref _contact, value); }
    }

    [Persistent("To"), Size(500)]
    private string _to;
    /// <summary>
    /// The &lt;Email&gt; cast reads File as an Email. Type and Direction here are the alias
    /// properties, so their own precedence applies. If there is no stored text and no match, the
    /// result is an empty string.
    /// </summary>
    [PersistentAlias("Iif(Not IsNullOrEmpty(_to), _to, Iif(Type == 1, File.<Email>To, Iif(Type == 4 And Direction == 2, Contact.DisplayName, '')))")]
    [XafDisplayName("An"), ImmediatePostData, ModelDefault("AllowEdit", "True")]
    public string To
    {
        get { return EvaluateAlias("To") as string; }
        set { SetPropertyValue(nameof(To), ref _to, value); }
    }

    [Persistent("Sender"), Size(255)]
    private string _sender;
    /// <summary>
    /// This mirrors To: for type code 1 it returns the email's sender address, and for type 4 with
    /// direction 1 it returns the contact's display name.
    /// </summary>
    [PersistentAlias("Iif(Not IsNullOrEmpty(_sender), _sender, Iif(Type == 1, File.<Email>SenderAddress, Iif(Type == 4 And Direction == 1, Contact.DisplayName, '')))")]
    [XafDisplayName("Von"), ImmediatePostData, ModelDefault("AllowEdit", "True")]
    public string Sender
    {
        get { return EvaluateAlias(nameof(Sender)) as string; }
        set { SetPropertyValue(nameof(Sender), ref _sender, value); }
    }

    /// <summary>
    /// Read-only; it gives an empty string when no file is attached, which ResetOldFilePath treats
    /// as "no linked entries".
    /// </summary>
    [PersistentAlias("Iif(Not IsNull(File), File.FullName, '')")]
    [XafDisplayName("Pfad")]
    public string FilePath
    {
        get { return EvaluateAlias(nameof(FilePath)) as string; }
    }

    private string _dataContent;
    [Size(500), EditorBrowsable(EditorBrowsableState.Never)]
    public string DataContent
    {
        get { return _dataContent; }
        set { SetPropertyValue(nameof(DataContent), ref _dataContent, value); }
    }

    private string _elledexID;
    [Size(100), EditorBrowsable(EditorBrowsableState.Never)]
    public string ElledexID {
        get { return _elledexID; }
        set { SetPropertyValue(nameof(ElledexID), ref _elledexID, value); }
    }

    /// <summary>
    /// Fallback chain: the stored date, then the email's entry date, then the phone call's date,
    /// then CreatedOn.
    /// </summary>
    [PersistentAlias("Iif(Not IsNull(_entryDate), _entryDate, Iif(Not IsNull(File.<Email>EntryDate), File.<Email>EntryDate, Iif(Not IsNull(PhoneCall.Date), PhoneCall.Date, CreatedOn)))")]
    [XafDisplayName("Datum"), ModelDefault("DisplayFormat", "G")]
    public DateTime? EntryDate
    {
        get { return (DateTime)EvaluateAlias(nameof(EntryDate)); }
        set { SetPropertyValue(nameof(EntryDate), ref _entryDate, value); }
    }
    /// <summary>
    /// Returns only the stored date, which is null when the displayed date comes from a fallback,
    /// so callers can tell an explicit date from a derived one.
    /// </summary>
    public DateTime? GetStoredEntryDate() => _entryDate;

    [EditorBrowsable(EditorBrowsableState.Never), Size(100)]
    public string VersionID {
        get { return _versionID; }
        set { SetPropertyValue(nameof(VersionID), ref _versionID, value); }
    }

    private bool _isMarked;
    [XafDisplayName("Markiert")]
    public bool IsMarked
    {
        get { return _isMarked; }
        set { SetPropertyValue(nameof(IsMarked), ref _isMarked, value); }
    }

    /// <summary>Datei-Importdaten</summary>
    [XafDisplayName("Datei")]
    [Aggregated, ExpandObjectMembers(ExpandObjectMembers.Never), ImmediatePostData]
    public Document File
    {
        get { return GetPropertyValue<Document>(nameof(File)); }
        set { SetPropertyValue(nameof(File), value); }
    }

    [XafDisplayName("Verlinkter Vorgang"), LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
    public Task TaskLink
    {
        get => _taskLink;
        set => SetPropertyValue(nameof(TaskLink), ref _taskLink, value);
    }

    private Task _task;
    /// <summary>
    /// The association keeps the Task.TaskEntries collection in step with this reference.
    /// NonCloneable leaves the task out when an entry is cloned.
    /// </summary>
    [XafDisplayName("Vorgang"), Association("Task-TaskEntries"), NonCloneable]
    public Task Task
    {
        get => _task;
        set {
            // The previous task is captured before the assignment, because SetPropertyValue raises
            // OnChanged. Example: moving the entry from task A to task B sets _oldTask to A, and
            // OnChanged then marks both B and A as updated.
            _oldTask = _task;
            SetPropertyValue(nameof(Task), ref _task, value);
        }
    }
    private Task _oldTask = null;

    [XafDisplayName("Termin / Timer"), EditorBrowsable(EditorBrowsableState.Never)]
    public Appointment Appointment
    {
        get => _appointment;
        set
        {
            SetPropertyValue(nameof(Appointment), ref _appointment, value);
            // The data is copied only on changes made by code or the user, not while loading or
            // saving, so stored values are not overwritten when the object is read. Clearing the
            // appointment leaves the copied values in place.
            if ((value != null) && !IsLoading && !IsSaving)
            {
                Type = EntryType.Appointment;
                EntryDate = value.StartOn;
                Subject = value.Subject;
                Contact = value.Contact;
                // The timer text is converted to HTML to match Text's storage format.
                Text = value.GetTimerText().ToHtml();
            }
        }
    }
    [EditorBrowsable(EditorBrowsableState.Never), NonCloneable]
    public EmailDraftDocument EmailDraftDocument
    {
        get => _emailDraftDocument;
        set
        {
            SetPropertyValue(nameof(EmailDraftDocument), ref _emailDraftDocument, value);
            if (IsLoading || IsSaving)
                return;
            // Removing the draft deletes only the draft marker block from Text and keeps the rest
            // of the text.
            if (value == null)
            {
                if (Text != null && Text.Contains(MiscellaneousExtensions.TxTBlockEMailDraft))
                {
                    Text = Text.Replace(MiscellaneousExtensions.TxTBlockEMailDraft, "").ToHtml();
                }
                return;
            }

            // Assigning a draft makes this an email entry dated now and replaces any existing
            // Text. The new text is the marker block, followed by the attachment names when there
            // are any.
            Type = EntryType.Email;
            EntryDate = DateTime.Now;
            Subject = value.Subject;
            if (_emailDraftDocument.AttachmentNames.IsNotEmptyOrWhiteSpace())
                Text = (MiscellaneousExtensions.TxTBlockEMailDraft + " Anhänge: " + _emailDraftDocument.AttachmentNames).ToHtml();
            else
                Text = MiscellaneousExtensions.TxTBlockEMailDraft.ToHtml();
        }
    }

    /// <summary>
    /// The phone call is hidden from every view and is set only in code. Its presence drives the
    /// Direction, Type, Subject, Contact and EntryDate aliases.
    /// </summary>
    [XafDisplayName("Anruf"), EditorBrowsable(EditorBrowsableState.Never)]
    [VisibleInDashboards(false), VisibleInDetailView(false), VisibleInListView(false)]
    [VisibleInLookupListView(false), VisibleInReports(false)]
    public PhoneCall PhoneCall
    {
        get => _phoneCall;
        set => SetPropertyValue(nameof(PhoneCall), ref _phoneCall, value);
    }


    public TaskEntry(Session session) : base(session)
    {
    }

    public override void AfterConstruction()
    {
        base.AfterConstruction();
    }

    protected override void OnSaving()
    {
        base.OnSaving();
    }

    protected override void OnSaved()
    {
        base.OnSaved();
    }

    protected override void OnChanged(string propertyName, object oldValue, object newValue)
    {
        base.OnChanged(propertyName, oldValue, newValue);
        // During an import the task update marking is skipped entirely.
        if (IsImportActive)
            return;

        if (!IsLoading && !IsSaving)
        {
            // _oldTask is not cleared afterwards, so later changes to this entry also mark the
            // task it was last moved from.
            Task?.SetUpdatedProperties();
            _oldTask?.SetUpdatedProperties();
        }
    }

    /// <summary>
    /// Takes the entry's current file path as its old path, and the other entries of
    /// <paramref name="entries"/> that point to the same file (linked entries), before the file is
    /// moved. SetFilePath afterwards gives them the entry's new path.
    /// </summary>
    public void ResetOldFilePath(IQueryable<TaskEntry> entries)
    {
        // An empty or whitespace path captures no entries. Otherwise the match compares full paths
        // exactly and excludes this entry. ToList runs the query at once, so the captured set does
        // not change when the file is moved. Example: entries A and B share one path.
        // A.ResetOldFilePath captures B, A's file is then moved, and A.SetFilePath copies A's new
        // FullName and FileName to B.
        var oldFilePath = FilePath;
        _entriesOnOldFilePath = oldFilePath.IsEmptyOrWhiteSpace()
            ? []
            : entries.Where(x => x != this && x.File != null && x.File.FullName == oldFilePath).ToList();
    }

    /// <summary>
    /// Gives the entries found by ResetOldFilePath the entry's current (new) file path.
    /// </summary>
    public void SetFilePath()
    {
        // Without a prior ResetOldFilePath the list is empty and nothing changes. Clearing the
        // list afterwards makes a second call do nothing.
        foreach (var linked in _entriesOnOldFilePath)
        {
            linked.File.FullName = File.FullName;
            linked.File.FileName = File.FileName;
        }
        _entriesOnOldFilePath = [];
    }

    /// <summary>
    /// A private field without a Persistent attribute, so the captured entries live only in memory
    /// between the two calls.
    /// </summary>
    private System.Collections.Generic.List<TaskEntry> _entriesOnOldFilePath = [];
    private string _text;
    [Persistent("EntryDate")]
    private DateTime? _entryDate;
    private string _versionID;
    private int _templateIdTextTemplate;
}
