/*
 * Stores one phone call as a persistent record: who called, in which direction, the number, the
 * time, the duration and a text, optionally linked to a TaskEntry. Text, Task, PureNumber, Subject
 * and CompanyName are not stored values but PersistentAlias criteria that EvaluateAlias computes,
 * so the same expressions also work in filters and sorting. While a TaskEntry is linked, Text is
 * read from and written to that entry instead of the call's own field.
 */
using DevExpress.Data.Filtering;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base.General;
using DevExpress.Persistent.Validation;
using Elledex.Module.BusinessObjects.BaseObjects;
using System;
using System.ComponentModel;
using DisplayNameAttribute = System.ComponentModel.DisplayNameAttribute;


namespace Elledex.Module.BusinessObjects {
    [DisplayName("Anruf")]
    [ImageName("BO_Phone")]
    [DefaultProperty(nameof(PhoneCall.Subject))]
    public class PhoneCall : CUBaseObject {
        Contact _contact;
        EntryDirection _direction;
        String _number;
        DateTime _date;
        TaskEntry _taskEntry;

        /// <summary>
        /// The public Text property is an alias, so this private field is mapped explicitly and
        /// keeps the column name "Text".
        /// </summary>
        [Persistent("Text")]
        String _text;
        /// <summary>
        /// Null means no duration was recorded, which is different from a zero-length call.
        /// </summary>
        TimeSpan? _duration = null;

        public PhoneCall(Session session) : base(session) { }

        [DisplayName("Anrufer")]
        [LookupEditorMode(DevExpress.Persistent.Base.LookupEditorMode.AllItems)]
        public Contact Contact {
            get { return _contact; }
            set { SetPropertyValue(nameof(Contact), ref _contact, value); }
        }

        [DisplayName("Richtung")]
        public EntryDirection Direction {
            get { return _direction; }
            set { SetPropertyValue(nameof(Direction), ref _direction, value); }
        }

        [Size(40)]
        [DisplayName("Nummer")]
        public String Number {
            get { return _number; }
            set { SetPropertyValue(nameof(Number), ref _number, value); }
        }

        [EditorAlias("RichTextPropertyEditor")]
        [ModelDefault("DocumentStorageFormat", "Html")]
        [DisplayName("Text")]
        [Size(SizeAttribute.Unlimited)]
        [PersistentAlias("Iif(Not IsNull(TaskEntry) And Not IsNull(TaskEntry.Text), TaskEntry.Text, _text)")]
        public string Text {
            // The alias returns TaskEntry.Text only when both the entry and its text are non-null,
            // and otherwise falls back to the call's own stored _text.
            get { return (string)EvaluateAlias(nameof(Text)); }
            set {
                // The write goes to the linked entry and returns early, so _text keeps its old
                // content; if TaskEntry is cleared later, that older stored text shows again.
                if (TaskEntry != null) {
                    TaskEntry.Text = value;
                    return;
                };
                SetPropertyValue(nameof(Text), ref _text, value);
            }
        }

        [DisplayName("Anrufzeit")]
        [ModelDefault("DisplayFormat", "{0:dd.MM.yyyy HH:mm}")]
        [ModelDefault("EditMask", "dd.MM.yyyy HH:mm")]
        public DateTime Date {
            get { return _date; }
            set { SetPropertyValue(nameof(Date), ref _date, value); }
        }

        [DisplayName("Dauer")]
        [ModelDefault("DisplayFormat", "{0:hh\\:mm\\:ss}")]
        [ModelDefault("EditMask", "hh\\:mm\\:ss")]
        public TimeSpan? Duration {
            get { return _duration; }
            set { SetPropertyValue(nameof(Duration), ref _duration, value); }
        }

        // Der Standard DisplayName "Task" ist akzeptiert in der XAF Oberfläche und wird beim Delete-Button im Plural
        // mit "Tasks" angezeigt, was verwirrend ist. Daher kommt der Custom DisplayName "Eintrag".
        // Hat man nur eine Referenz im Detailview angelegt, wird die Caption daher automatisch auf "Eintrag" gesetzt.
        [XafDisplayName("Eintrag")]
        [ImmediatePostData]
        [LookupEditorMode(DevExpress.Persistent.Base.LookupEditorMode.AllItems)]
        public TaskEntry TaskEntry {
            // ImmediatePostData makes the UI post this value at once, so the Text and Task aliases
            // that depend on it are refreshed straight away.
            get {
                return _taskEntry;

            }
            set { SetPropertyValue(nameof(TaskEntry), ref _taskEntry, value); }
        }

        /// <summary>
        /// This property is read-only and comes from TaskEntry.Task; it is null when no entry is
        /// linked or the entry has no task.
        /// </summary>
        [XafDisplayName("Vorgang")]
        [PersistentAlias("Iif(Not IsNull(TaskEntry) And Not IsNull(TaskEntry.Task), TaskEntry.Task, Null)")]
        public Task Task {
            get {
                return (Task)EvaluateAlias(nameof(Task));
            }
        }

        /// <summary>
        /// This many-to-many list of candidate callers is separate from the single Contact, and
        /// CompanyName falls back to it.
        /// </summary>
        [XafDisplayName("Mögliche Anrufer")]
        [LookupEditorMode(DevExpress.Persistent.Base.LookupEditorMode.AllItems)]
        [Association("Contact-PhoneCalls")]
        public XPCollection<Contact> Contacts {
            get {
                return GetCollection<Contact>(nameof(Contacts));
            }
        }

        /// <summary>
        /// The alias removes parentheses, dashes and spaces and turns '+' into '00'. For example,
        /// "+49 (30) 123-45" becomes "00493012345". PhoneNumber uses the same expression, so the
        /// two can be compared.
        /// </summary>
        [Browsable(false)]
        [PersistentAlias("Replace(Replace(Replace(Replace(Replace(Number, ')', ''), '(', ''), '+', '00'), '-', ''), ' ', '')")]
        public string PureNumber {
            get => EvaluateAlias(nameof(PureNumber)) as string;
        }

        /// <summary>
        /// If no Contact is set, the normalized number replaces the full name, as in "Anruf
        /// 00493012345".
        /// </summary>
        [XafDisplayName("Anruf")]
        [PersistentAlias("'Anruf ' + IsNull(Contact.FullName, PureNumber)")]
        public string Subject {
            get => (string)EvaluateAlias(nameof(Subject));
        }

        /// <summary>
        /// Without a Contact, the alphabetically greatest company name among the candidate Contacts
        /// is shown, so one name is picked even when there are several candidates.
        /// </summary>
        [XafDisplayName("Firma")]
        [PersistentAlias("Iif(Not IsNull(Contact), Contact.CompanyName, Contacts.Max(CompanyName))")]
        public string CompanyName
        {
            get => (string)EvaluateAlias(nameof(CompanyName));
        }
    }
}
