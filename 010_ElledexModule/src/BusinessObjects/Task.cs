/*
 * Defines the persistent task object of the XPO/XAF model, which also acts as a scheduler
 * appointment through IEvent. Property setters cascade only while the object is neither loading
 * nor saving: start, due and deadline dates are kept in order, and SetCompleteProperties keeps
 * status, percent and completion date in step. Changing Branch or any Index re-filters the lookup
 * lists of all seven through RefreshAvailableIndexSelections and the shared ds collections.
 * OnLoaded takes a snapshot of user and status and OnSaved sets IsSaved; the notification aliases
 * compare these with current values to decide which status mails may be sent. OnDeleting caches
 * the entries that OnSaving later re-links, and OnSaving also runs a one-shot callback registered
 * through SetNewTaskSequenceEntryAction.
 */
namespace Elledex.Module.BusinessObjects {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using DevExpress.Xpo;
    using DevExpress.ExpressApp.SystemModule;
    using DevExpress.Persistent.Base;
    using DevExpress.Persistent.BaseImpl;
    using DevExpress.Persistent.Validation;
    using DevExpress.ExpressApp.DC;
    using DevExpress.ExpressApp.ConditionalAppearance;
    using DevExpress.ExpressApp.Model;
    using DevExpress.Data.Filtering;
    using DevExpress.XtraScheduler;
    using DevExpress.XtraScheduler.Xml;
    using DevExpress.Utils.Serializing;
    using System.Xml;
    using DevExpress.Xpo.Metadata;
    using DevExpress.Utils;
    using DevExpress.ExpressApp;
    using Elledex.Extensions;
    using Elledex.Module.BusinessObjects.MasterData;
    using Elledex.Module.BusinessObjects.BaseObjects;
    using DevExpress.XtraRichEdit;


    // List rows are coloured by rule. Completed rows are grey at priority 100. A past due date
    // gives red text and a future one green text. Open tasks with a deadline are banded by
    // DateDiffDay(today, deadline): 0 or less is white on red at priority 100, 1–3 MistyRose, 4–7
    // LightYellow, and above 7 Honeydew. For example, a deadline five days out gives 5, which
    // falls in Deadline37. UpdatedBy turns orange when the current user is the assignee but
    // someone else saved last.
    [DefaultClassOptions]
    [ImageName("BO_Task")]
    [XafDisplayName("Vorgang")]
    [Appearance("StatusComplete"
        , AppearanceItemType = "ViewItem"
        , TargetItems = "*"
        , Criteria = "[Status] = ##Enum#Elledex.Module.BusinessObjects.TaskStatus,Completed#"
        , Context = "ListView"
        , FontColor = "DimGray"
        , BackColor = "Transparent"
        , Priority = 100)]
    [Appearance("DueDateOver"
        , AppearanceItemType = "ViewItem"
        , TargetItems = "*"
        , Criteria = "GetDate([DueDate]) < GetDate(Today())"
        , Context = "ListView"
        , FontColor = "Red"
        , BackColor = "Transparent")]
    [Appearance("DueDateInFuture"
        , AppearanceItemType = "ViewItem"
        , TargetItems = "*"
        , Criteria = "GetDate([DueDate]) > GetDate(Today())"
        , Context = "ListView"
        , FontColor = "Green"
        )]

    [Appearance("Deadline0"
        , AppearanceItemType = "ViewItem"
        , TargetItems = "*"
        , Priority = 100
        , Criteria = "Iif([Deadline] Is Null, False, DateDiffDay(Today(), [Deadline]) <= 0 And [Status] <> ##Enum#Elledex.Module.BusinessObjects.TaskStatus,Completed#)"
        , Context = "ListView"
        , FontColor = "White"
        , BackColor = "Red"
        )]

    [Appearance("Deadline03"
        , AppearanceItemType = "ViewItem"
        , TargetItems = "*"
        , Criteria = "Iif([Deadline] Is Null, False, DateDiffDay(Today(), [Deadline]) <= 3 And DateDiffDay(Today(), [Deadline]) > 0 And [Status] <> ##Enum#Elledex.Module.BusinessObjects.TaskStatus,Completed#)"
        , Context = "ListView"
        , BackColor = "MistyRose"
        )]

    [Appearance("Deadline37"
        , AppearanceItemType = "ViewItem"
        , TargetItems = "*"
        , Criteria = "Iif([Deadline] Is Null, False, DateDiffDay(Today(), [Deadline]) <= 7 And DateDiffDay(Today(), [Deadline]) > 3 And [Status] <> ##Enum#Elledex.Module.BusinessObjects.TaskStatus,Completed#)"
        , Context = "ListView"
        , BackColor = "LightYellow"
        )]
    [Appearance("Deadline7"
        , AppearanceItemType = "ViewItem"
        , TargetItems = "*"
        , Criteria = "Iif([Deadline] Is Null, False, DateDiffDay(Today(), [Deadline]) > 7 And [Status] <> ##Enum#Elledex.Module.BusinessObjects.TaskStatus,Completed#)"
        , Context = "ListView"
        , BackColor = "Honeydew"
        )]
    [Appearance("ChangedbyOther"
        , AppearanceItemType = "ViewItem"
        , TargetItems = "UpdatedBy"
        , Criteria = "Not IsCurrentUserId([UpdatedBy.Oid]) And IsCurrentUserId([User.Oid])"
        , Context = "Any"
        , FontColor = "Black"
        , BackColor = "Orange"
         , FontStyle = DevExpress.Drawing.DXFontStyle.Bold
        )]



    [ListViewFilter("Alle Vorgänge", "", true, Index = 0)]
    [ListViewFilter("Bis heute", "GetDate([DueDate]) <= LocalDateTimeToday() AND Status <> 2", Index = 1)]
    [ListViewFilter("Bis Ende der Woche", "GetDate([DueDate]) < LocalDateTimeNextWeek() AND Status <> 2", Index = 2)]
    [ListViewFilter("Bis Ende nächster Woche", "GetDate([DueDate]) <= ADDDAYS(LocalDateTimeNextWeek(),6) AND Status <> 2", Index = 3)]
    [ListViewFilter("Bis in 4 Wochen", "[DueDate] <= ADDDAYS(LocalDateTimeToday(), 28) AND Status <> 2", Index = 4)]
    [EditorAlias(DevExpress.ExpressApp.Editors.EditorAliases.GridListEditor)]
    public class Task : CUBaseObject, DevExpress.Persistent.Base.General.IEvent  // IEvent nötig für den Scheduler
    {




        #region Private Felder

        // Values read in OnLoaded and never updated afterwards, so for this instance's whole life
        // OldUser and OldStatus describe the state at load time; on a new object they stay null
        // and default(TaskStatus).
        TaskStatus _OldStatus;
        Elledex.Module.BusinessObjects.MasterData.ApplicationUser _OldUser;

        // Set to true only by OnSaved and never reset, so IsSaved becomes true after the first
        // save made through this instance.
        bool _IsSaved;

        private string _ticketNumber;
        private TimeSpan _totalWorkTarget;
        private TimeSpan _actualWork;

        private Elledex.Module.BusinessObjects.MasterData.Index6 _index6;

        private Elledex.Module.BusinessObjects.MasterData.Index5 _index5;

        private Elledex.Module.BusinessObjects.MasterData.Index4 _index4;

        private Elledex.Module.BusinessObjects.MasterData.Index1 _index1;

        private Elledex.Module.BusinessObjects.MasterData.Index2 _index2;

        private Elledex.Module.BusinessObjects.MasterData.Index3 _index3;

        // Validation context id used by the Information-level RuleRequiredField attributes on
        // Contact and the six Index properties, alongside their Save-context rules.
        public const string RuleIDCreateDocument = "CreateDocument";

        private MasterData.Branch _branch;

        private Importance _importance;
        private string _stapleID;

        private string _oITaskID;
        private string _foreignID;
        private MasterData.ApplicationUser _deadlineCompositor;
        private DateTime? _deadline;
        private Contact _contact;
        private short _percentCompleted;
        private DateTime? _dateCompleted;
        private MasterData.ApplicationUser _user;
        private TaskStatus _status;
        private DateTime? _dueDate;
        private DateTime? _startDate;
        private string _subject;
        // Snapshot of Entries taken in OnDeleting; OnSaving uses it when the task is deleted.
        private List<TaskEntry> _cachedDeletedEntries;

        // Re-entry guard for RefreshAvailableIndexSelections. Clearing an Index inside a refresh
        // calls its setter, which would otherwise start another refresh.
        private bool isRefreshingAvailableIndexSelections;
        // Start of the current timing interval; it stays null until StartActualWorkTimer is
        // called.
        private DateTime? actualWorkStartTime;
        // Re-entry guard for SetCompleteProperties, whose own assignments go back through the
        // Status, PercentComplete and DateCompleted setters.
        private bool isActiveSetCompleteProperies;

        // One-shot callback that OnSaving invokes with this task and _sourceTaskOid while the
        // object is still new, then clears.
        private Action<Task, Guid> _NewTaskSequenceEntryAction;
        private Guid? _sourceTaskOid;
        // Trimmed ticket number of the source task; OnSaving does not clear it, so
        // GetSourceTaskTicketNumber still returns it after the save.
        private string _sourceTaskTicketNumber;

        #endregion

        #region Konstruktoren

        public Task(Session session) : base(session) { }

        // Default values for a fresh task; when an import is active, every default below is
        // skipped.
        public override void AfterConstruction()
        {
            base.AfterConstruction();

            if (IsImportActive)
                return;


            // Hier AfterConstruction programmieren
            Importance = Importance.Normal;
            // StartDate is assigned before DueDate, and both read DateTime.Now, so DueDate is
            // never earlier and the StartDate setter has no DueDate to adjust yet.
            if (!Config.GlobalConfig.Instance.DisableTaskDates)
            {
                StartDate = System.DateTime.Now;
                DueDate = System.DateTime.Now;
            }

            // Copies CreatedBy as it stands after base.AfterConstruction, so the creator is the
            // initial assignee.
            User = CreatedBy;
            Helpers.ElledexIDs.SetOITaskID(this);
        }
        #endregion

        #region OnLoaded
        // OnLoaded runs only for objects read from the database, so only loaded tasks get these
        // snapshots.
        protected override void OnLoaded()
        {
            base.OnLoaded();

            // Auslesen der ursprünglichen Werte
            _OldUser = User;
            _OldStatus = Status;
        }
        #endregion

        #region OnSaving
        // Steps run on every save: ensure the object id, create a ticket number, run the pending
        // sequence callback, and re-link cached entries when the task is being deleted.
        protected override void OnSaving()
        {
            base.OnSaving();

            // Prüfen, ob Elledex-Objekt-ID vorhanden, wenn nicht, jetzt (oder nie) generieren
            if (OITaskID.IsEmpty())
                Helpers.ElledexIDs.SetOITaskID(this);

            // TicketNumber generieren
            if (!IsImportActive)
                this.TryCreateTicketNumber();

            // The callback is cleared together with its source oid, so it fires at most once, even
            // if the object is saved again.
            if (IsNewObject && _NewTaskSequenceEntryAction.IsNotNull())
            {
                _NewTaskSequenceEntryAction(this, _sourceTaskOid.Value);
                _NewTaskSequenceEntryAction = null;
                _sourceTaskOid = null;
            }

            // Entries cached in OnDeleting whose Task link no longer points here are pointed back
            // at this task and saved in the same session.
            if (IsDeleted && _cachedDeletedEntries.IsNotNull())
            {
                _cachedDeletedEntries.Where(e => e.Task != this)
                    .ForEach(e => e.Task = this);
                this.Session.Save(_cachedDeletedEntries);
            }
        }
        #endregion

        #region OnSaved()/OnChanged()
        protected override void OnSaved()
        {
            base.OnSaved();

            _IsSaved = true;
            // Raises a change notification for the read-only IsSaved (false to true), so the
            // CanAutoSend aliases that depend on it can be re-evaluated.
            this.OnChanged(nameof(IsSaved), false, true);
        }
        #endregion

        #region OnDeleting()
        protected override void OnDeleting()
        {
            base.OnDeleting();
            // Entries is aggregated, so the list is copied before the delete goes ahead; OnSaving
            // works on this copy.
            _cachedDeletedEntries = Entries.ToList();
        }
        #endregion

        #region Eigenschaften

        // Like each Index property, Branch triggers a refresh of all seven lookup lists when it is
        // edited, but not while loading or saving.
        [LookupEditorMode(LookupEditorMode.AllItems)]
        [XafDisplayName("Bereich")]
        [DataSourceProperty(nameof(BranchDataSource))]
        public MasterData.Branch Branch
        {
            get { return _branch; }
            set
            {
                SetPropertyValue(nameof(Branch), ref _branch, value);
                if (!IsLoading && !IsSaving)
                    RefreshAvailableIndexSelections();
            }
        }

        // Sets Branch while the refresh guard is raised, so RefreshAvailableIndexSelections
        // returns at once and no Index is cleared or re-filtered. The previous guard value is
        // restored in finally, so a call made inside a running refresh leaves that refresh's guard
        // in place.
        public void SetBranchKeepIndexes(MasterData.Branch branch)
        {
            bool wasRefreshing = isRefreshingAvailableIndexSelections;
            isRefreshingAvailableIndexSelections = true;
            try
            {
                Branch = branch;
            }
            finally
            {
                isRefreshingAvailableIndexSelections = wasRefreshing;
            }
        }

        [Size(350)]
        [XafDisplayName("Betreff")]
        [EditorAlias("SubjectPropertyEditor")]
        [RuleRequiredField(DefaultContexts.Save)]
        public string Subject
        {
            get { return _subject; }
            set { SetPropertyValue(nameof(Subject), ref _subject, value); }
        }

        // Index1 to Index6 share one pattern: the lookup is limited to IndexNDataSource, both
        // validation contexts only inform, and the setter refreshes all selection lists.
        [LookupEditorMode(LookupEditorMode.AllItems)]
        [DataSourceProperty(nameof(Index1DataSource))]
        [RuleRequiredField(null, RuleIDCreateDocument, ResultType = ValidationResultType.Information)]
        [RuleRequiredField(DefaultContexts.Save, ResultType = ValidationResultType.Information)]
        public MasterData.Index1 Index1
        {
            get { return _index1; }
            set
            {
                SetPropertyValue(nameof(Index1), ref _index1, value);
                if (!IsLoading && !IsSaving)
                    RefreshAvailableIndexSelections();
            }
        }

        [LookupEditorMode(LookupEditorMode.AllItems)]
        [DataSourceProperty(nameof(Index2DataSource))]
        [RuleRequiredField(null, RuleIDCreateDocument, ResultType = ValidationResultType.Information)]
        [RuleRequiredField(DefaultContexts.Save, ResultType = ValidationResultType.Information)]
        public MasterData.Index2 Index2
        {
            get { return _index2; }
            set
            {
                SetPropertyValue(nameof(Index2), ref _index2, value);
                if (!IsLoading && !IsSaving)
                    RefreshAvailableIndexSelections();
            }
        }

        [LookupEditorMode(LookupEditorMode.AllItems)]
        [DataSourceProperty(nameof(Index3DataSource))]
        [RuleRequiredField(null, RuleIDCreateDocument, ResultType = ValidationResultType.Information)]
        [RuleRequiredField(DefaultContexts.Save, ResultType = ValidationResultType.Information)]
        public MasterData.Index3 Index3
        {
            get { return _index3; }
            set
            {
                SetPropertyValue(nameof(Index3), ref _index3, value);
                if (!IsLoading && !IsSaving)
                    RefreshAvailableIndexSelections();
            }
        }

        [LookupEditorMode(LookupEditorMode.AllItems)]
        [DataSourceProperty(nameof(Index4DataSource))]
        [RuleRequiredField(null, RuleIDCreateDocument, ResultType = ValidationResultType.Information)]
        [RuleRequiredField(DefaultContexts.Save, ResultType = ValidationResultType.Information)]
        public MasterData.Index4 Index4
        {
            get { return _index4; }
            set
            {
                SetPropertyValue(nameof(Index4), ref _index4, value);
                if (!IsLoading && !IsSaving)
                    RefreshAvailableIndexSelections();
            }
        }

        [LookupEditorMode(LookupEditorMode.AllItems)]
        [DataSourceProperty(nameof(Index5DataSource))]
        [RuleRequiredField(null, RuleIDCreateDocument, ResultType = ValidationResultType.Information)]
        [RuleRequiredField(DefaultContexts.Save, ResultType = ValidationResultType.Information)]
        public MasterData.Index5 Index5
        {
            get { return _index5; }
            set
            {
                SetPropertyValue(nameof(Index5), ref _index5, value);
                if (!IsLoading && !IsSaving)
                    RefreshAvailableIndexSelections();
            }
        }

        [LookupEditorMode(LookupEditorMode.AllItems)]
        [DataSourceProperty(nameof(Index6DataSource))]
        [RuleRequiredField(null, RuleIDCreateDocument, ResultType = ValidationResultType.Information)]
        [RuleRequiredField(DefaultContexts.Save, ResultType = ValidationResultType.Information)]
        public MasterData.Index6 Index6
        {
            get { return _index6; }
            set
            {
                SetPropertyValue(nameof(Index6), ref _index6, value);
                if (!IsLoading && !IsSaving)
                    RefreshAvailableIndexSelections();
            }
        }

        // Keeps DueDate from lying before StartDate. For example, with Due at 09:00 and Start set
        // to 10:00, Due is moved to 10:00.
        [NonCloneable]
        [XafDisplayName("Start")]
        public DateTime? StartDate
        {
            get { return _startDate; }
            set
            {
                SetPropertyValue(nameof(StartDate), ref _startDate, value);
                if (!IsLoading && !IsSaving)
                {
                    if (DueDate.HasValue && DueDate < StartDate)
                        DueDate = StartDate;
                }
            }
        }

        [NonCloneable]
        [EditorAlias("DueDatePropertyEditor")]
        [XafDisplayName("Fällig")]
        public DateTime? DueDate
        {
            get { return _dueDate; }
            set
            {
                SetPropertyValue(nameof(DueDate), ref _dueDate, value);
                if (!IsLoading && !IsSaving)
                {
                    // The reverse rule: a due date earlier than the start pulls the start back to
                    // it. The StartDate setter then sees equal values and changes nothing.
                    if (DueDate.HasValue && DueDate < StartDate)
                        StartDate = DueDate;
                }
                if (!IsLoading && !IsSaving)
                {
                    // Applies only when Deadline and DueDate match to the minute and Deadline is
                    // later, which means they differ in seconds or milliseconds alone. Example:
                    // Due 10:15:20 and Deadline 10:15:45 give 10:15:00, which the Deadline setter
                    // then raises to 10:15:20, so Deadline ends up equal to DueDate.
                    if (DueDate.HasValue && Deadline.HasValue
                        && Deadline.Value.ToString("yyyyMMddHHmm") == DueDate.Value.ToString("yyyyMMddHHmm")
                        && Deadline > DueDate)
                    {
                        Deadline = DueDate.Value
                            .AddSeconds(-DueDate.Value.Second)
                            .AddMilliseconds(-DueDate.Value.Millisecond);
                    }
                }
            }
        }

        [NonCloneable]
        public DateTime? Deadline
        {
            get { return _deadline; }
            set
            {
                // A deadline may not precede the due date and is raised to it. A null value
                // compares false, so Deadline can still be cleared.
                if (DueDate.HasValue && value < DueDate)
                    value = DueDate;
                SetPropertyValue(nameof(Deadline), ref _deadline, value);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [XafDisplayName("Deadline Aufnehmer")]
        public MasterData.ApplicationUser DeadlineCompositor
        {
            get { return _deadlineCompositor; }
            set { SetPropertyValue(nameof(DeadlineCompositor), ref _deadlineCompositor, value); }
        }

        // DateCompleted, Status and PercentComplete each hand their change to
        // SetCompleteProperties so the other two follow.
        [XafDisplayName("Erledigt am")]
        [NonCloneable]
        public DateTime? DateCompleted
        {
            get { return _dateCompleted; }
            set
            {
                SetPropertyValue(nameof(DateCompleted), ref _dateCompleted, value);
                if (!IsLoading && !IsSaving)
                    SetCompleteProperties(nameof(DateCompleted));
            }
        }

        [XafDisplayName("Priorität")]
        [NonCloneable]
        public Importance Importance
        {
            get { return _importance; }
            set { SetPropertyValue(nameof(Importance), ref _importance, value); }
        }

        // The selectable values are limited by the criteria that StatusCriteria obtains from
        // Helpers.EnumCaptionFilter for TaskStatus.
        [XafDisplayName("Status")]
        [DataSourceCriteriaProperty(nameof(StatusCriteria))]
        [NonCloneable]
        public TaskStatus Status
        {
            get { return _status; }
            set
            {
                SetPropertyValue(nameof(Status), ref _status, value);
                if (!IsLoading && !IsSaving)
                    SetCompleteProperties(nameof(Status));
            }
        }

        [Browsable(false)]
        public CriteriaOperator StatusCriteria
        {
            get { return Helpers.EnumCaptionFilter.CreateCriteria(typeof(TaskStatus), nameof(Status)); }
        }

        [XafDisplayName("% erledigt")]
        [EditorAlias("PercentPropertyEditor")]
        [NonCloneable]
        public short PercentComplete
        {
            get { return _percentCompleted; }
            set
            {
                SetPropertyValue(nameof(PercentComplete), ref _percentCompleted, value);
                if (!IsLoading && !IsSaving)
                    SetCompleteProperties(nameof(PercentComplete));
            }
        }

        // Offers only active users and excludes the listed administrator user names.
        [XafDisplayName("Zuständig")]
        [LookupEditorMode(LookupEditorMode.AllItems)]
        [DataSourceCriteria("IsActive = true And Not UserName in ('Admin', 'Administrator', 'Elledex-Admin')")]
        public MasterData.ApplicationUser User
        {
            get { return _user; }
            set { SetPropertyValue(nameof(User), ref _user, value); }
        }

        // ImmediatePostData sends contact changes to the object at once, rather than waiting until
        // the editor is left.
        [LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
        [ImmediatePostData]
        [RuleRequiredField(null, RuleIDCreateDocument, ResultType = ValidationResultType.Information)]
        [RuleRequiredField(DefaultContexts.Save, ResultType = ValidationResultType.Information)]
        [XafDisplayName("Kontakt")]
        public Contact Contact
        {
            get { return _contact; }
            set { SetPropertyValue(nameof(Contact), ref _contact, value); }
        }

        [Size(20)]
        [XafDisplayName("OITaskID")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [ModelDefault("AllowEdit", "False")]
        [NonCloneable]
        public string OITaskID
        {
            get { return _oITaskID; }
            set { SetPropertyValue(nameof(OITaskID), ref _oITaskID, value); }
        }

        [Size(100)]
        [XafDisplayName("ForeignID")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [ModelDefault("AllowEdit", "False")]
        [NonCloneable]
        public string ForeignID
        {
            get { return _foreignID; }
            set { SetPropertyValue(nameof(ForeignID), ref _foreignID, value); }
        }

        [Size(20)]
        [XafDisplayName("StapleID")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [ModelDefault("AllowEdit", "False")]
        public string StapleID
        {
            get { return _stapleID; }
            set { SetPropertyValue(nameof(StapleID), ref _stapleID, value); }
        }

        // True only for tasks with a StapleID whose CreatedOn equals the earliest CreatedOn among
        // all tasks sharing that StapleID. With three tasks in one staple, only the first created
        // is the master; tasks with equal timestamps would all be true.
        [XafDisplayName("Hauptvorgang")]
        [PersistentAlias("Iif(IsNullOrEmpty([StapleID]), False, [<Task>][^.StapleID = [StapleID]].Min([CreatedOn]) = [CreatedOn])")]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        public bool IsMasterTask
        {
            get { return Convert.ToBoolean(EvaluateAlias(nameof(IsMasterTask))); }
        }

        // Not editable in the UI; the value grows only through SetActualWorkTimer.
        [XafDisplayName("Ist-Arbeit")]
        [ModelDefault("AllowEdit", "False")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [NonCloneable]
        public TimeSpan ActualWork
        {
            get { return _actualWork; }
            set { SetPropertyValue(nameof(ActualWork), ref _actualWork, value); }
        }

        // The TimeSpan is edited and shown with an HH:mm mask. EndOn adds it to DueDate.
        [XafDisplayName("Gesamtaufwand (Soll)")]
        [ModelDefault("DisplayFormat", "HH:mm")]
        [ModelDefault("EditMask", "HH:mm")]
        [ModelDefault("EditMaskType", "DateTime")]
        public TimeSpan TotalWorkTarget
        {
            get { return _totalWorkTarget; }
            set { SetPropertyValue(nameof(TotalWorkTarget), ref _totalWorkTarget, value); }
        }

        // Aggregated, so entries belong to the task and are handled with it; see OnDeleting and
        // OnSaving.
        [Association("Task-TaskEntries")]
        [Aggregated]
        [XafDisplayName("Einträge")]
        [NonCloneable]
        public XPCollection<TaskEntry> Entries
        {
            get { return GetCollection<TaskEntry>(nameof(Entries)); }
        }

        [XafDisplayName("Verteiler Extern")]
        [LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
        [Association("Contact-OtherTasks")]
        public XPCollection<Contact> Contacts
        {
            get { return GetCollection<Contact>(nameof(Contacts)); }
        }

        [XafDisplayName("Verteiler Intern")]
        [LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
        [Association("ApplicationUser-OtherTasks")]
        public XPCollection<MasterData.ApplicationUser> Users
        {
            get { return GetCollection<MasterData.ApplicationUser>(nameof(Users)); }
        }

        [Association("Task-CategoryLinks")]
        [Browsable(false)]
        public IList<CategoryToTaskLink> CategoryToTaskLinks
        {
            get { return GetList<CategoryToTaskLink>(nameof(CategoryToTaskLinks)); }
        }

        // Many-to-many view built on CategoryToTaskLinks, exposing the Category of each link.
        [XafDisplayName("Kategorien")]
        [ManyToManyAlias(nameof(CategoryToTaskLinks), "Category")]
        public IList<Category> Categories
        {
            get { return GetList<Category>(nameof(Categories)); }
        }

        #endregion

        #region Auswahllisten Bereich / Indizes

        // Re-filters Branch first and then Index1 to Index6, in that order. Any of these may clear
        // its own value, and the guard stops the resulting setter calls from starting nested
        // refreshes.
        private void RefreshAvailableIndexSelections()
        {
            if (IsImportActive)
                return;
            if (isRefreshingAvailableIndexSelections)
                return;

            isRefreshingAvailableIndexSelections = true;
            RefreshAvailableBranch();
            RefreshAvailableIndex1();
            RefreshAvailableIndex2();
            RefreshAvailableIndex3();
            RefreshAvailableIndex4();
            RefreshAvailableIndex5();
            RefreshAvailableIndex6();
            isRefreshingAvailableIndexSelections = false;
        }

        // Each DataSource getter creates and filters its collection on first access, so the lookup
        // has a list even before any field has been edited.
        [Browsable(false)]
        public XPCollection<MasterData.Branch> BranchDataSource
        {
            get
            {
                if (dsBranch.IsNull())
                    RefreshAvailableBranch();
                return dsBranch;
            }
        }

        [Browsable(false)]
        public XPCollection<MasterData.Index1> Index1DataSource
        {
            get
            {
                if (dsIndex1.IsNull())
                    RefreshAvailableIndex1();
                return dsIndex1;
            }
        }

        [Browsable(false)]
        public XPCollection<MasterData.Index2> Index2DataSource
        {
            get
            {
                if (dsIndex2.IsNull())
                    RefreshAvailableIndex2();
                return dsIndex2;
            }
        }

        [Browsable(false)]
        public XPCollection<MasterData.Index3> Index3DataSource
        {
            get
            {
                if (dsIndex3.IsNull())
                    RefreshAvailableIndex3();
                return dsIndex3;
            }
        }

        [Browsable(false)]
        public XPCollection<MasterData.Index4> Index4DataSource
        {
            get
            {
                if (dsIndex4.IsNull())
                    RefreshAvailableIndex4();
                return dsIndex4;
            }
        }

        [Browsable(false)]
        public XPCollection<MasterData.Index5> Index5DataSource
        {
            get
            {
                if (dsIndex5.IsNull())
                    RefreshAvailableIndex5();
                return dsIndex5;
            }
        }

        [Browsable(false)]
        public XPCollection<MasterData.Index6> Index6DataSource
        {
            get
            {
                if (dsIndex6.IsNull())
                    RefreshAvailableIndex6();
                return dsIndex6;
            }
        }

        // Branch is filtered only by an explicit criteria string. Without one, the method clears
        // an empty list's criteria, or clears Branch when the current list does not contain it.
        public void RefreshAvailableBranch(string criteria = null)
        {
            if (dsBranch.IsNull())
                dsBranch = new XPCollection<MasterData.Branch>(Session);

            if (criteria.IsEmpty())
            {
                if (!dsBranch.Any())
                {
                    dsBranch.Criteria = null;
                    return;
                }
                if (!dsBranch.Contains(Branch))
                {
                    Branch = null;
                    return;
                }
            }
            else
            {
                dsBranch.CriteriaString = criteria;
            }
        }

        // A null argument reuses the collection's current CriteriaString; only when that is empty
        // too is the preset-based filter built. An explicit criteria string replaces the filter
        // and skips the checks on the current value.
        public void RefreshAvailableIndex1(string criteria = null)
        {
            if (dsIndex1.IsNull())
                dsIndex1 = new XPCollection<MasterData.Index1>(Session);

            if (criteria == null)
                criteria = dsIndex1.CriteriaString;

            if (criteria.IsEmpty())
            {
                // An Index1 item qualifies when any of its PresetsSelections points to the task's
                // current Branch or to one of the other five indexes. Each cast selects the preset
                // kind that belongs to one of those fields.
                dsIndex1.Criteria = CriteriaOperator.FromLambda<MasterData.Index1>(x => x.PresetsSelections.Any(y =>
                    (y as MasterData.BranchPresets).Branch == Branch
                    || (y as MasterData.Index2Presets).Index2 == Index2
                    || (y as MasterData.Index3Presets).Index3 == Index3
                    || (y as MasterData.Index4Presets).Index4 == Index4
                    || (y as MasterData.Index5Presets).Index5 == Index5
                    || (y as MasterData.Index6Presets).Index6 == Index6));

                // When no item matches, the filter is dropped so the full list is offered and
                // Index1 is kept. Otherwise a value outside the list is cleared; for example,
                // matches A and B with current value C sets Index1 to null.
                if (!dsIndex1.Any())
                {
                    dsIndex1.Criteria = null;
                    return;
                }
                if (!dsIndex1.Contains(Index1))
                {
                    Index1 = null;
                    return;
                }
            }
            else
            {
                dsIndex1.CriteriaString = criteria;
            }
        }

        // Same scheme as RefreshAvailableIndex1, with Index2's own preset kind left out of the
        // match.
        public void RefreshAvailableIndex2(string criteria = null)
        {
            if (dsIndex2.IsNull())
                dsIndex2 = new XPCollection<MasterData.Index2>(Session);

            if (criteria == null)
                criteria = dsIndex2.CriteriaString;

            if (criteria.IsEmpty())
            {
                dsIndex2.Criteria = CriteriaOperator.FromLambda<MasterData.Index2>(x => x.PresetsSelections.Any(y =>
                    (y as MasterData.BranchPresets).Branch == Branch
                    || (y as MasterData.Index1Presets).Index1 == Index1
                    || (y as MasterData.Index3Presets).Index3 == Index3
                    || (y as MasterData.Index4Presets).Index4 == Index4
                    || (y as MasterData.Index5Presets).Index5 == Index5
                    || (y as MasterData.Index6Presets).Index6 == Index6));

                if (!dsIndex2.Any())
                {
                    dsIndex2.Criteria = null;
                    return;
                }
                if (!dsIndex2.Contains(Index2))
                {
                    Index2 = null;
                    return;
                }
            }
            else
            {
                dsIndex2.CriteriaString = criteria;
            }
        }

        // Same scheme as RefreshAvailableIndex1, with Index3's own preset kind left out of the
        // match.
        public void RefreshAvailableIndex3(string criteria = null)
        {
            if (dsIndex3.IsNull())
                dsIndex3 = new XPCollection<MasterData.Index3>(Session);

            if (criteria == null)
                criteria = dsIndex3.CriteriaString;

            if (criteria.IsEmpty())
            {
                dsIndex3.Criteria = CriteriaOperator.FromLambda<MasterData.Index3>(x => x.PresetsSelections.Any(y =>
                    (y as MasterData.BranchPresets).Branch == Branch
                    || (y as MasterData.Index1Presets).Index1 == Index1
                    || (y as MasterData.Index2Presets).Index2 == Index2
                    || (y as MasterData.Index4Presets).Index4 == Index4
                    || (y as MasterData.Index5Presets).Index5 == Index5
                    || (y as MasterData.Index6Presets).Index6 == Index6));

                if (!dsIndex3.Any())
                {
                    dsIndex3.Criteria = null;
                    return;
                }
                if (!dsIndex3.Contains(Index3))
                {
                    Index3 = null;
                    return;
                }
            }
            else
            {
                dsIndex3.CriteriaString = criteria;
            }
        }

        // Same scheme as RefreshAvailableIndex1, with Index4's own preset kind left out of the
        // match.
        public void RefreshAvailableIndex4(string criteria = null)
        {
            if (dsIndex4.IsNull())
                dsIndex4 = new XPCollection<MasterData.Index4>(Session);

            if (criteria == null)
                criteria = dsIndex4.CriteriaString;

            if (criteria.IsEmpty())
            {
                dsIndex4.Criteria = CriteriaOperator.FromLambda<MasterData.Index4>(x => x.PresetsSelections.Any(y =>
                    (y as MasterData.BranchPresets).Branch == Branch
                    || (y as MasterData.Index1Presets).Index1 == Index1
                    || (y as MasterData.Index2Presets).Index2 == Index2
                    || (y as MasterData.Index3Presets).Index3 == Index3
                    || (y as MasterData.Index5Presets).Index5 == Index5
                    || (y as MasterData.Index6Presets).Index6 == Index6));

                if (!dsIndex4.Any())
                {
                    dsIndex4.Criteria = null;
                    return;
                }
                if (!dsIndex4.Contains(Index4))
                {
                    Index4 = null;
                    return;
                }
            }
            else
            {
                dsIndex4.CriteriaString = criteria;
            }
        }

        // Same scheme as RefreshAvailableIndex1, with Index5's own preset kind left out of the
        // match.
        public void RefreshAvailableIndex5(string criteria = null)
        {
            if (dsIndex5.IsNull())
                dsIndex5 = new XPCollection<MasterData.Index5>(Session);

            if (criteria == null)
                criteria = dsIndex5.CriteriaString;

            if (criteria.IsEmpty())
            {
                dsIndex5.Criteria = CriteriaOperator.FromLambda<MasterData.Index5>(x => x.PresetsSelections.Any(y =>
                    (y as MasterData.BranchPresets).Branch == Branch
                    || (y as MasterData.Index1Presets).Index1 == Index1
                    || (y as MasterData.Index2Presets).Index2 == Index2
                    || (y as MasterData.Index3Presets).Index3 == Index3
                    || (y as MasterData.Index4Presets).Index4 == Index4
                    || (y as MasterData.Index6Presets).Index6 == Index6));

                if (!dsIndex5.Any())
                {
                    dsIndex5.Criteria = null;
                    return;
                }
                if (!dsIndex5.Contains(Index5))
                {
                    Index5 = null;
                    return;
                }
            }
            else
            {
                dsIndex5.CriteriaString = criteria;
            }
        }

        // Same scheme as RefreshAvailableIndex1, with Index6's own preset kind left out of the
        // match.
        public void RefreshAvailableIndex6(string criteria = null)
        {
            if (dsIndex6.IsNull())
                dsIndex6 = new XPCollection<MasterData.Index6>(Session);

            if (criteria == null)
                criteria = dsIndex6.CriteriaString;

            if (criteria.IsEmpty())
            {
                dsIndex6.Criteria = CriteriaOperator.FromLambda<MasterData.Index6>(x => x.PresetsSelections.Any(y =>
                    (y as MasterData.BranchPresets).Branch == Branch
                    || (y as MasterData.Index1Presets).Index1 == Index1
                    || (y as MasterData.Index2Presets).Index2 == Index2
                    || (y as MasterData.Index3Presets).Index3 == Index3
                    || (y as MasterData.Index4Presets).Index4 == Index4
                    || (y as MasterData.Index5Presets).Index5 == Index5));

                if (!dsIndex6.Any())
                {
                    dsIndex6.Criteria = null;
                    return;
                }
                if (!dsIndex6.Contains(Index6))
                {
                    Index6 = null;
                    return;
                }
            }
            else
            {
                dsIndex6.CriteriaString = criteria;
            }
        }

        #endregion

        #region Ist-Arbeit / Erledigt

        // Calling this again while a start time is set has no effect, so the first start stays in
        // place.
        public void StartActualWorkTimer()
        {
            if (!actualWorkStartTime.HasValue)
                actualWorkStartTime = DateTime.Now;
        }

        // Adds the time since the last mark and then moves the mark to now, so repeated calls do
        // not count the same time twice. Example: started at 10:00, a call at 10:15 adds 15
        // minutes and a call at 10:20 adds 5 more.
        public void SetActualWorkTimer()
        {
            if (!actualWorkStartTime.HasValue)
                return;

            ActualWork = ActualWork.Add(DateTime.Now.Subtract(actualWorkStartTime.Value));
            actualWorkStartTime = DateTime.Now;
        }

        // Books time only when at least one of the six index presets has EnableActualWorkTimer set
        // to true. Missing indexes, missing presets and unset flags are ignored. The method does
        // not start the timer itself.
        public void TrySetActualWorkTimer()
        {
            var enableTimerFlags = new bool?[]
            {
                Index1?.Presets?.EnableActualWorkTimer,
                Index2?.Presets?.EnableActualWorkTimer,
                Index3?.Presets?.EnableActualWorkTimer,
                Index4?.Presets?.EnableActualWorkTimer,
                Index5?.Presets?.EnableActualWorkTimer,
                Index6?.Presets?.EnableActualWorkTimer
            };

            if (enableTimerFlags.IgnoreNulls().Any(x => x.Value))
                SetActualWorkTimer();
        }

        // Keeps DateCompleted, PercentComplete and Status consistent, based on whichever of them
        // changed. The guard makes the setter calls made here return immediately, so each change
        // cascades only one level.
        private void SetCompleteProperties([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (isActiveSetCompleteProperies || IsImportActive)
                return;

            isActiveSetCompleteProperies = true;
            try
            {
                // The reset helpers only act on a completed value: a completion date is cleared,
                // 100 percent drops to 95, and Completed becomes InProgress. Other values are left
                // as they are.
                Action resetDateCompleted = () =>
                {
                    if (DateCompleted.HasValue)
                        DateCompleted = null;
                };
                Action resetPercentComplete = () =>
                {
                    if (PercentComplete == 100)
                        PercentComplete = 95;
                };
                Action resetStatus = () =>
                {
                    if (Status == TaskStatus.Completed)
                        Status = TaskStatus.InProgress;
                };

                switch (propertyName)
                {
                    // Example: setting a completion date forces 100 percent and Completed.
                    // Clearing it moves 100 percent back to 95 and Completed back to InProgress.
                    case nameof(DateCompleted):
                        if (DateCompleted.HasValue)
                        {
                            PercentComplete = 100;
                            Status = TaskStatus.Completed;
                        }
                        else
                        {
                            resetPercentComplete();
                            resetStatus();
                        }
                        break;

                    // Reaching exactly 100 stamps the current time and sets Completed. For
                    // example, a move from 100 to 50 clears the date and reopens the status.
                    case nameof(PercentComplete):
                        if (PercentComplete == 100)
                        {
                            DateCompleted = DateTime.Now;
                            Status = TaskStatus.Completed;
                        }
                        else
                        {
                            resetDateCompleted();
                            resetStatus();
                        }
                        break;

                    // Completed stamps the current time and 100 percent. Any other status clears
                    // the date and lowers 100 percent to 95.
                    case nameof(Status):
                        if (Status == TaskStatus.Completed)
                        {
                            DateCompleted = DateTime.Now;
                            PercentComplete = 100;
                        }
                        else
                        {
                            resetDateCompleted();
                            resetPercentComplete();
                        }
                        break;
                }
            }
            finally
            {
                isActiveSetCompleteProperies = false;
            }
        }

        #endregion

        #region Ticket / Vorgangsfolge

        [Size(100)]
        [NonCloneable]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [XafDisplayName("Ticket Nummer")]
        public string TicketNumber
        {
            get { return _ticketNumber; }
            set { SetPropertyValue(nameof(TicketNumber), ref _ticketNumber, value); }
        }

        // Registers the callback that the first save of this new task will run with the source
        // oid. The source ticket number is stored trimmed.
        public void SetNewTaskSequenceEntryAction(Action<Task, Guid> action, Guid sourceTaskOid, string sourceTicketNumber)
        {
            _NewTaskSequenceEntryAction = action;
            _sourceTaskOid = sourceTaskOid;
            _sourceTaskTicketNumber = sourceTicketNumber?.Trim();
        }

        public string GetSourceTaskTicketNumber()
        {
            return _sourceTaskTicketNumber;
        }

        #endregion

        #region Statuseigenschaften für Benachrichtigungen

        // The following properties are hidden from every view and serve as inputs for the
        // status-mail conditions.
        [VisibleInDashboards(false)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        public bool IsSaved
        {
            get { return _IsSaved; }
        }

        [VisibleInDashboards(false)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        public MasterData.ApplicationUser OldUser
        {
            get { return _OldUser; }
        }

        [VisibleInDashboards(false)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        public TaskStatus OldStatus
        {
            get { return _OldStatus; }
        }

        // Compares the raw values against 2, so it becomes true only when the status has changed
        // to 2 since the load-time snapshot.
        [VisibleInDashboards(false)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        [PersistentAlias("OldStatus <> 2 AND Status = 2")]
        public bool HasCompleted
        {
            get { return (bool)EvaluateAlias(nameof(HasCompleted)); }
        }

        [VisibleInDashboards(false)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        [PersistentAlias("Not IsCurrentUserId(User.Oid)")]
        public bool IsNotAssignedToCurrentUser
        {
            get { return (bool)EvaluateAlias(nameof(IsNotAssignedToCurrentUser)); }
        }

        [XafDisplayName("Zuständig ist aktueller Benutzer")]
        [VisibleInDashboards(true)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        [PersistentAlias("IsCurrentUserId(User.Oid)")]
        public bool IsAssignedToCurrentUser
        {
            get { return (bool)EvaluateAlias(nameof(IsAssignedToCurrentUser)); }
        }

        // Compares the assignee with the load-time snapshot. For a new task OldUser is null, so
        // any assignee counts as a change.
        [VisibleInDashboards(false)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        [PersistentAlias("OldUser <> User")]
        public bool HasAssignedUserChanged
        {
            get { return (bool)EvaluateAlias(nameof(HasAssignedUserChanged)); }
        }

        [XafDisplayName("Ersteller ist aktueller Benutzer")]
        [VisibleInDashboards(true)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        [PersistentAlias("IsCurrentUserId(CreatedBy.Oid)")]
        public bool IsCreatorCurrentUser
        {
            get { return (bool)EvaluateAlias(nameof(IsCreatorCurrentUser)); }
        }

        [XafDisplayName("Ersteller ist Zuständig")]
        [VisibleInDashboards(true)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        [PersistentAlias("CreatedBy = User")]
        public bool IsCreatorAssignedUser
        {
            get { return (bool)EvaluateAlias(nameof(IsCreatorAssignedUser)); }
        }

        // A creator only counts when the account is active and has a non-empty e-mail address;
        // IsAssignedUserValid applies the same test to the assignee.
        [PersistentAlias("CreatedBy.IsActive And Not IsNullOrEmpty(CreatedBy.EmailAddress)")]
        [VisibleInDashboards(true)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        public bool IsCreatorValid
        {
            get { return (bool)EvaluateAlias(nameof(IsCreatorValid)); }
        }

        [PersistentAlias("User.IsActive And Not IsNullOrEmpty(User.EmailAddress)")]
        [VisibleInDashboards(true)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        public bool IsAssignedUserValid
        {
            get { return (bool)EvaluateAlias(nameof(IsAssignedUserValid)); }
        }

        // Allowed after a save when the assignee is valid, is someone other than the current user
        // and has not changed since load.
        [PersistentAlias("IsSaved And IsAssignedUserValid And IsNotAssignedToCurrentUser And Not HasAssignedUserChanged")]
        [VisibleInDashboards(false)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        public bool CanAutoSendStatusMailModified
        {
            get { return (bool)EvaluateAlias(nameof(CanAutoSendStatusMailModified)); }
        }

        // Allowed after a save when the assignee changed to a valid user other than the current
        // one, unless the task has just reached status 2.
        [PersistentAlias("IsSaved And IsAssignedUserValid And IsNotAssignedToCurrentUser And HasAssignedUserChanged And Not HasCompleted")]
        [VisibleInDashboards(false)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        public bool CanAutoSendStatusMailUserChanged
        {
            get { return (bool)EvaluateAlias(nameof(CanAutoSendStatusMailUserChanged)); }
        }

        // Allowed after a save when the task has just reached status 2 and the creator is valid
        // and is not the current user.
        [PersistentAlias("IsSaved And HasCompleted And IsCreatorValid And Not IsCreatorCurrentUser")]
        [VisibleInDashboards(false)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        public bool CanAutoSendStatusMailCompleted
        {
            get { return (bool)EvaluateAlias(nameof(CanAutoSendStatusMailCompleted)); }
        }

        #endregion

        #region Letzte Einträge

        // Yields null when the task has no entries.
        [PersistentAlias("Entries.Max(CreatedOn)")]
        [XafDisplayName("Letzter Eintrag")]
        [ToolTip("Zeigt das 'Erstelldatum' des letzten Eintrags an")]
        [VisibleInDashboards(false)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        public DateTime? LastDateEntry
        {
            get { return (DateTime?)EvaluateAlias(nameof(LastDateEntry)); }
        }

        // Only entries with Type 6 count.
        [PersistentAlias("Entries[Type = 6].Max(EntryDate)")]
        [XafDisplayName("Letzter Termin")]
        [ToolTip("Zeigt das 'Datum' des letzten / künftigen Termineintrags an")]
        [VisibleInDashboards(false)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        public DateTime? LastDateAppointment
        {
            get { return (DateTime?)EvaluateAlias(nameof(LastDateAppointment)); }
        }

        // Only entries of the listed Type values whose Contact matches the task's own Contact
        // count.
        [PersistentAlias("Entries[(Type == 1 Or Type == 2 Or Type == 7 Or Type == 8 Or Type == 9) And Contact.Oid == Task.Contact.Oid].Max(EntryDate)")]
        [XafDisplayName("Letztes Dokument")]
        [ToolTip("Zeigt das 'Datum' des letzten / künftigen Dokumenteintrags an")]
        [VisibleInDashboards(false)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        public DateTime? LastDateDocument
        {
            get { return (DateTime?)EvaluateAlias(nameof(LastDateDocument)); }
        }

        [PersistentAlias("Entries[Type == 4 And Contact.Oid == Task.Contact.Oid].Max(EntryDate)")]
        [XafDisplayName("Letzter Anruf")]
        [ToolTip("Zeigt das 'Datum' des letzten / künftigen Anrufeintrags an")]
        [VisibleInDashboards(false)]
        [VisibleInDetailView(false)]
        [VisibleInListView(false)]
        [VisibleInLookupListView(false)]
        [VisibleInReports(false)]
        public DateTime? LastDatePhoneCall
        {
            get { return (DateTime?)EvaluateAlias(nameof(LastDatePhoneCall)); }
        }

        #endregion

        #region Eigenschaften Termin
        // Eigenschaften der Schnittstelle IEvent für den Scheduler
        [Browsable(false)]
        public object AppointmentId
        {
            // The task's key is used as the appointment id.
            get { return this.Oid; }
        }

        // The scheduler shows the contact's display name. The setter discards input, so the
        // description cannot be edited from the scheduler.
        [PersistentAlias("Contact.DisplayName")]
        [Browsable(false)]
        public string Description
        {
            get { return EvaluateAlias(nameof(Description)) as string; }
            set { }
        }

        [PersistentAlias("DueDate")]
        [Browsable(false)]
        public DateTime StartOn
        {
            // A null DueDate is reported as DateTime.MinValue, because IEvent needs a non-null
            // start.
            get
            {
                var x = (DateTime?)EvaluateAlias(nameof(StartOn));
                return (x == null) ? DateTime.MinValue : x.Value;
            }
            set
            {
                // Moving the appointment writes DueDate, so the DueDate setter's start and
                // deadline rules apply.
                DueDate = value;
                OnChanged(nameof(StartOn));
            }
        }

        // DateDiffSecond(Today + TotalWorkTarget, Today) is minus the target in seconds, and times
        // -1 it gives the target. Example: DueDate 09:00 with a target of 1:30 gives 10:30.
        [PersistentAlias("AddSeconds(DueDate, DateDiffSecond(AddTimeSpan(Today(), TotalWorkTarget), Today()  ) *-1  )")]
        [Browsable(false)]
        public DateTime EndOn
        {
            get
            {
                var x = (DateTime?)EvaluateAlias(nameof(EndOn));
                return (x == null) ? DateTime.MinValue : x.Value;
            }
            set
            {
                // Resizing stores the new length as the work target, measured from StartOn.
                TotalWorkTarget = value - StartOn;
                OnChanged(nameof(EndOn));
            }
        }

        // AllDay, Location, Label, Type and the explicit IEvent.Status return fixed alias or
        // literal values and discard any value written to them.
        [PersistentAlias("false")]
        [Browsable(false)]
        public bool AllDay
        {
            get { return (bool)EvaluateAlias(nameof(AllDay)); }
            set { }
        }

        [PersistentAlias("")]
        [Browsable(false)]
        public string Location
        {
            get { return EvaluateAlias(nameof(Location)) as string; }
            set { }
        }

        [PersistentAlias("0")]
        [Browsable(false)]
        public int Label
        {
            get { return (int)EvaluateAlias(nameof(Label)); }
            set { }
        }

        // This is distinct from the task's TaskStatus Status, which the scheduler cannot read or
        // change.
        int DevExpress.Persistent.Base.General.IEvent.Status
        {
            get { return 0; }
            set { }
        }

        // Typ der Reminder (wird bei den Terminen nicht verwendet)
        [PersistentAlias("0")]
        [Browsable(false)]
        public int Type
        {
            get { return (int)EvaluateAlias(nameof(Type)); }
            set { }
        }

        // Cached resource XML; it is rebuilt from User only while empty, so later User changes
        // show up only after UpdateResourceIds runs or ResourceId is set.
        private string resourceIds;
        [NonPersistent]
        [Browsable(false)]
        public string ResourceId
        {
            // Filled lazily from the assignee on first read.
            get
            {
                if (resourceIds.IsEmpty())
                    UpdateResourceIds();
                return resourceIds;
            }
            set
            {
                if (resourceIds != value)
                {
                    resourceIds = value;
                    // A new resource string from the scheduler is parsed at once so the assignee
                    // follows it.
                    UpdateResourceUser();
                }
            }
        }

        // Each child node of the XML is read as a resource id, turned into a Guid from its string
        // form and looked up as an ApplicationUser. When several resolve, the last one becomes
        // User; ids that cannot be found are skipped.
        private void UpdateResourceUser()
        {
            string value = resourceIds;
            if (value.IsEmpty())
                return;

            XmlDocument document = SafeXml.CreateDocument(value);
            foreach (XmlNode item in document.DocumentElement.ChildNodes)
            {
                ObjectXmlLoader loader = new AppointmentResourceIdXmlLoader(item);
                object id = loader.ObjectFromXml();

                if (!id.IsNull())
                {
                    var user = Session.GetObjectByKey<MasterData.ApplicationUser>(new Guid(id.ToString()));
                    if (user != null)
                        User = user;
                }
            }
        }

        // Builds the cache through the ToResourceIdString extension on the current User.
        public void UpdateResourceIds()
        {
            resourceIds = User.ToResourceIdString();
        }

        // Earliest own alarm that is still due to come, and latest own alarm already past;
        // ReminderTime prefers the first and falls back to the second.
        private const string ReminderTime_Criteria_Min = "Notifications[User.Oid == CurrentUserId() && AlarmTime >= Now()].Min(AlarmTime)";
        private const string ReminderTime_Criteria_Max = "Notifications[User.Oid == CurrentUserId() && AlarmTime <= Now()].Max(AlarmTime)";

        // Erinnerungen
        [XafDisplayName("Erinnerungen")]
        [Association("Task-TaskNotifications")]
        [VisibleInDetailView(false)]
        [Browsable(false)]
        [NonCloneable]
        public XPCollection<TaskNotification> Notifications
        {
            get { return GetCollection<TaskNotification>(nameof(Notifications)); }
        }


        #region Private Felder
        // Lookup lists shared by the DataSource getters and the RefreshAvailable methods. Each is
        // created on first use and then only re-filtered.
        XPCollection<MasterData.Branch> dsBranch;
        XPCollection<MasterData.Index1> dsIndex1;
        XPCollection<MasterData.Index2> dsIndex2;
        XPCollection<MasterData.Index3> dsIndex3;
        XPCollection<MasterData.Index4> dsIndex4;
        XPCollection<MasterData.Index5> dsIndex5;
        XPCollection<MasterData.Index6> dsIndex6;
        #endregion


        [XafDisplayName("Erinnerungszeit")]
        [ToolTip("Nächste eigene Erinnerungszeit")]
        [VisibleInListView(false)]
        [VisibleInDetailView(false)]
        [ModelDefault("DisplayFormat", "g")]
        [ModelDefault("EditMask", "g")]
        [PersistentAlias("Iif(!IsNull(" + ReminderTime_Criteria_Min + "), " + ReminderTime_Criteria_Min + ", " + ReminderTime_Criteria_Max + ")")]
        [ImmediatePostData]
        [NonCloneable]
        public DateTime? ReminderTime
        {
            get { return (DateTime?)EvaluateAlias(nameof(ReminderTime)); }
            set
            {
                // Edits during load or save are ignored. Otherwise the current user's notification
                // matching the shown ReminderTime is changed, created or deleted.
                if (!IsLoading && !IsSaving)
                {
                    var v = value;

                    TaskNotification myNotification = null;
                    TaskNotification notification;

                    // Suche nach bestehender Erinnerung
                    if (ReminderTime != null)
                    {
                        try
                        {
                            // Any exception from the lookup is swallowed and leaves myNotification
                            // null, which leads to the creation branch.
                            myNotification = Notifications.FirstOrDefault(x => x.User == GetCurrentUser() && x.AlarmTime == this.ReminderTime);
                        }
                        catch { }
                    }
                    notification = myNotification;

                    #region ggf. neue Erinnerung anlegen
                    // The notification that was found is kept in notification, so its old alarm
                    // time can be reported in the change event.
                    if (myNotification == null)
                    {
                        myNotification = new TaskNotification(this.Session);
                        Notifications.Add(myNotification);
                    }
                    else if (v == null)
                    {
                        // Erinnerung löschen
                        myNotification.Delete();
                        return;
                    }
                    #endregion

                    // Alarmzeit setzen
                    if (v == null)
                        return;

                    // A time in hour 0 is shifted by eight hours, so a date picked at midnight
                    // becomes 08:00 and 00:30 becomes 08:30.
                    if (v.Value.Hour == 0)
                        v = v.Value.AddHours(8);

                    myNotification.AlarmTime = v;
                    OnChanged(nameof(ReminderTime), notification?.AlarmTime, v);
                }
            }
        }
        #endregion

        #region Eigenschaften / Methode Verteiler
        /// <summary>
        /// Liefert die Liste der Kontaktpersonenemails
        /// </summary>
        public string GetVerteilerInternEmails()
        {
            // Only active internal users with a non-blank address count. The trimmed addresses are
            // handed to ConcatWith with ";" as separator.
            return Users.Where(x => x.IsActive && x.EmailAddress.IsNotEmptyOrWhiteSpace()).Select(x => x.EmailAddress.Trim()).ConcatWith(";", "");
        }
        public string GetVerteilerExternEmails()
        {
            // External contacts are not checked for being active; any non-blank Email1Address is
            // included.
            return Contacts.Where(x => x.Email1Address.IsNotEmptyOrWhiteSpace()).Select(x => x.Email1Address.Trim()).ConcatWith(";", "");
        }
        #endregion

        #region Eigenschaften Kategorien
        // Eigenschaft CategoriesAsString für den InstantFeedbackView (keine rekursiven Verknüpfungen möglich)
        [XafDisplayName("Kategorien")]
        [VisibleInListView(false)]
        [VisibleInDetailView(false)]
        [ToolTip("In InstantFeedbackView nicht nutzbar.")]
        public string CategoriesAsString
        {
            get
            {
                // Category names are joined with a comma and a space; without categories the
                // result is an empty string.
                return string.Join(", ", Categories.Select(c => c.Name));
            }
        }
        #endregion

        #region View-IDs
        // View ids are computed once from the type through the model node id helper, so callers
        // can open the generated detail, list and lookup views by id.
        public static readonly string DetailViewId = DevExpress.ExpressApp.Model.NodeGenerators.ModelNodeIdHelper.GetDetailViewId(typeof(Task));
        public static readonly string ListViewId = DevExpress.ExpressApp.Model.NodeGenerators.ModelNodeIdHelper.GetListViewId(typeof(Task));
        public static readonly string LookupListViewId = DevExpress.ExpressApp.Model.NodeGenerators.ModelNodeIdHelper.GetLookupListViewId(typeof(Task));
        #endregion

    }
}
