/*
 * Persistent XPO record for one history entry: who created it and when, its direction, subject,
 * memo text, a file path and data content. The contact and task it belongs to are kept as bare
 * Guid values rather than object references. EntryDate is the only computed member: its alias
 * reads the stored _entryDate when that is set and falls back to CreatedOn otherwise, while writes
 * go to _entryDate. Every setter uses SetPropertyValue, so the session tracks each change for
 * saving.
 */
using System;
using System.ComponentModel;
using DevExpress.ExpressApp;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Xpo.Persistent;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;

namespace Elledex.Module.BusinessObjects.Legacy {
    #region legacy zweites memo feld
    public class TaskEntryHistory : ElledexBaseObjectGuid
    {
        public TaskEntryHistory(Session session) : base(session) { }

        private string _createdBy = null;
        public override void AfterConstruction() {
            base.AfterConstruction();
        }

        public DateTime? CreatedOn
        {
            get { return _createdOn; }
            set { SetPropertyValue(nameof(CreatedOn), ref _createdOn, value); }
        }

        [Size(100)]
        public string CreatedBy
        {
            get { return _createdBy; }
            set { SetPropertyValue(nameof(CreatedBy), ref _createdBy, value); }
        }
        
        private EntryDirection _direction;
        public EntryDirection Direction
        {
            get { return _direction; }
            set { SetPropertyValue(nameof(Direction), ref _direction, value); }
        }

        private string _text;
        /// <summary>
        /// Size(-1) maps Text to an unlimited-length column, unlike the fixed sizes on the other
        /// strings.
        /// </summary>
        [Size(-1)]
        public string Text
        {
            get { return _text; }
            set { SetPropertyValue(nameof(Text), ref _text, value); }
        }

        
        private string _subject;
        [Size(200)]
        public string Subject
        {
            get { return _subject; }
            set { SetPropertyValue(nameof(Subject), ref _subject, value); }
        }

        /// <summary>
        /// Contact is a raw nullable Guid, not an XPO reference, so no association is kept and
        /// finding the contact means looking it up by this key.
        /// </summary>
        private Guid? _contact = null;

        public Guid? Contact
        {
            get { return _contact; }
            set { SetPropertyValue(nameof(Contact), ref _contact, value); }
        }

        private string _filePath;
        /// <summary>
        /// EditorBrowsable(Never) only hides FilePath from code completion; it is still persisted
        /// with a 500-character column.
        /// </summary>
        [Size(500)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string FilePath
        {
            get { return _filePath; }
            set { SetPropertyValue(nameof(FilePath), ref _filePath, value); }
        }

        private string _dataContent;
        [Size(500)]
        public string DataContent
        {
            get { return _dataContent; }
            set { SetPropertyValue(nameof(DataContent), ref _dataContent, value); }
        }

        [Size(100)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string ElledexID
        {
            get { return _elledexID; }
            set { SetPropertyValue(nameof(ElledexID), ref _elledexID, value); }
        }

        private string _elledexID;

        // WIKI: comb. date created with possibility or setting on behalf
        [PersistentAlias("Iif(Not IsNull(_entryDate), _entryDate, CreatedOn)")]
        [ModelDefault("DisplayFormat","G")]
        public DateTime? EntryDate
        {
            // Evaluates the PersistentAlias, for example: with _entryDate null and CreatedOn set,
            // this returns CreatedOn; once a value has been assigned, that value is returned
            // instead.
            get { return (DateTime?)EvaluateAlias(nameof(EntryDate)); }
            set
            {
                // Writing to _entryDate, not CreatedOn, lets a date be set on behalf of the entry
                // while CreatedOn stays unchanged; setting it back to null makes the alias fall
                // back to CreatedOn.
                SetPropertyValue(nameof(EntryDate), ref _entryDate, value);
            }
        }

        /// <summary>
        /// Maps the private field to the EntryDate column, and the alias criteria refer to it by
        /// the name _entryDate.
        /// </summary>
        [Persistent("EntryDate")] private DateTime? _entryDate = null;
        private DateTime? _createdOn;

        /// <summary>
        /// Like Contact, Task holds only the Guid key of the related task, with no XPO association.
        /// </summary>
        public Guid? Task
        {
            get { return _task; }
            set { SetPropertyValue(nameof(Task), ref _task, value); }
        }
        private Guid? _task;
    }
    #endregion
}
