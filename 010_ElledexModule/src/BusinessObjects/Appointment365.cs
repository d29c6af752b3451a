/*
 * Stores a calendar appointment as a persistent scheduler event, kept in the base event table
 * instead of a table of its own. It adds an assigned user, which must be set before saving, and
 * hidden fields that hold IDs and a last-change time from a foreign calendar. Editing Duration
 * moves EndOn forward from StartOn, and the minute and hour totals are computed from StartOn and
 * EndOn rather than stored. A helper is attached to each instance as soon as it is constructed.
 */
using System;
using System.ComponentModel;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Validation;
using DevExpress.ExpressApp.Model;
using Elledex.Module.BusinessObjects.MasterData;
using System.Linq.Expressions;

namespace Elledex.Module.BusinessObjects
{
    /// <summary>
    /// The "Past" rule compares only the date parts of EndOn and today, so an appointment that
    /// ended at 08:00 today stays in normal colour until tomorrow. ParentTable mapping stores rows
    /// in the inherited event table, and DeferredDeletion(false) removes rows at once instead of
    /// marking them deleted.
    /// </summary>
    [DefaultClassOptions, XafDisplayName("O365"), CreatableItem(false), NavigationItem(false)]
    [DefaultListViewOptions(DevExpress.ExpressApp.MasterDetailMode.ListViewOnly, false, NewItemRowPosition.None)]
    [ListViewFindPanel(true)]
    [DevExpress.ExpressApp.SystemModule.ListViewAutoFilterRow(true)]
    [DevExpress.ExpressApp.ConditionalAppearance.Appearance("Past", AppearanceItemType = "ViewItem", TargetItems = "*", Criteria = "GetDate([EndOn]) < GetDate(Today())", Context = "Any", FontColor = "DimGray")]
    [MapInheritance(MapInheritanceType.ParentTable), DeferredDeletion(false)]
    public class Appointment365 : DevExpress.Persistent.BaseImpl.Event
    {                              

        /// <summary>
        /// Each appointment gets its own helper instance, attached to this object in the
        /// constructor.
        /// </summary>
        EventElledexHelper helper = new EventElledexHelper();
        public Appointment365(Session session) : base(session)
        {
            helper.Attach(this);
        }

        TimeSpan _Duration;
        [XafDisplayName("Dauer"), ImmediatePostData(), ModelDefault("EditMask", "HH:mm"), ModelDefault("DisplayFormat", "HH:mm"), ModelDefault("EditMaskType", "DateTime")]
        public TimeSpan Duration
        {
            get => _Duration;
            set
            {
                var oldValue = _Duration;
                // oldValue is read first because SetPropertyValue overwrites the field, and the
                // comparison below needs the previous value.
                SetPropertyValue(nameof(Duration), ref _Duration, value);
                // The guard skips loading and saving, so stored EndOn values are not rewritten.
                // Example: StartOn 09:00 with a new Duration of 01:30 sets EndOn to 10:30.
                if (!IsLoading && !IsSaving && oldValue != value)
                {
                    this.EndOn = this.StartOn.Add(value);
                }
            }
        }

        /// <summary>
        /// Evaluated from StartOn and EndOn through the alias, so it always reflects the current
        /// end time whether or not Duration was used.
        /// </summary>
        [PersistentAlias("DateDiffMinute(StartOn, EndOn)"), XafDisplayName("Dauer Minuten"), VisibleInDetailView(false)]
        public int DurationMinutes { get => (int)EvaluateAlias(nameof(DurationMinutes)); }
        /// <summary>
        /// Both operands are converted to double so the division keeps its fraction: 90 minutes
        /// gives 1.5, which displays as 1.50, where integer division would give 1.
        /// </summary>
        [PersistentAlias("ToDouble(DurationMinutes) / ToDouble(60)"), XafDisplayName("Dauer h"), VisibleInDetailView(false)]
        [ModelDefault("DisplayFormat", "{0:n2}")]
        public double DurationHours { get => (double)EvaluateAlias(nameof(DurationHours)); }


        ApplicationUser _user;
        /// <summary>
        /// Required only in the Save context with an Error result, so an appointment without a user
        /// cannot be saved.
        /// </summary>
        [XafDisplayName("Mitarbeiter"), LookupEditorMode(LookupEditorMode.AllItemsWithSearch), RuleRequiredField(DefaultContexts.Save, ResultType = DevExpress.Persistent.Validation.ValidationResultType.Error)]
        public ApplicationUser User
        {
            get { return _user; }
            set
            {
                // An unchanged reference returns early and never calls SetPropertyValue.
                if (_user == value)
                    return;
                SetPropertyValue(nameof(User), ref _user, value);
            }
        }


        #region Foreign
        string _foreignCalenderID;
        [Size(500), Browsable(false)]
        public string ForeignCalenderID
        {
            get => _foreignCalenderID;
            set => SetPropertyValue(nameof(ForeignCalenderID), ref _foreignCalenderID, value);
        }


        string _foreignID;
        [Size(500), Browsable(false)]
        public string ForeignID
        {
            get => _foreignID;
            set => SetPropertyValue(nameof(ForeignID), ref _foreignID, value);
        }

        string _foreignUniquePublicID;
        [Size(500), Browsable(false)]
        public string ForeignUniquePublicID
        {
            get => _foreignUniquePublicID;
            set => SetPropertyValue(nameof(ForeignUniquePublicID), ref _foreignUniquePublicID, value);
        }

        /// <summary>
        /// Null means no change time has been recorded from the foreign side.
        /// </summary>
        DateTime? _foreignLastChangedDateTime;
        [Browsable(false)]
        public DateTime? ForeignLastChangedDateTime
        {
            get => _foreignLastChangedDateTime;
            set => SetPropertyValue(nameof(ForeignLastChangedDateTime), ref _foreignLastChangedDateTime, value);
        }
        #endregion


    }
}
