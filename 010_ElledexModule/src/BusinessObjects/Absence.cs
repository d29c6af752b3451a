/*
 * Represents an employee absence, stored in the shared event table of its base class, and ties its
 * end time to an editable duration. A new absence starts as pending, and saving it requires an
 * employee. Minute and hour totals are derived from the start and end times by criteria aliases
 * that are evaluated when read.
 */
using DevExpress.ExpressApp.ConditionalAppearance;
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.BaseImpl;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects.MasterData;


namespace Elledex.Module.BusinessObjects;

/// <summary>
/// List views of absences show a search panel and an auto-filter row and offer no new-item row, and
/// any absence whose end date falls before today's date is drawn in dim gray.
/// </summary>
[DefaultClassOptions]
[XafDisplayName("Abwesenheit")]
[CreatableItem(false)]
[NavigationItem(false)]
[DefaultListViewOptions(MasterDetailMode.ListViewOnly, false, NewItemRowPosition.None)]
[ListViewFindPanel(true)]
[ListViewAutoFilterRow(true)]
[Appearance("Past", AppearanceItemType="ViewItem", TargetItems="*", Criteria="GetDate([EndOn]) < GetDate(Today())", Context="Any", FontColor="DimGray")]
[MapInheritance(MapInheritanceType.ParentTable)]
public class Absence : Event
{
    private readonly EventElledexHelper helper = new();

    public Absence(Session session) : base(session) 
    {
        // Only objects built through this constructor get the pending default; the ORM overwrites
        // it with the stored status when it loads an existing row.
        Status = AbsenceStatus.Pending;
        helper.Attach(this);
    }

    private ApplicationUser _user;
    private TimeSpan _duration;

    [ModelDefault("EditMask", "HH:mm")]
    [ModelDefault("DisplayFormat", "HH:mm")]
    [ModelDefault("EditMaskType", "DateTime")]
    [XafDisplayName("Dauer")]
    [ImmediatePostData]
    public TimeSpan Duration
    {
        get => _duration;
        set
        {
            var oldValue = _duration;
            SetPropertyValue(nameof(Duration), ref _duration, value);
            // The guard skips the update while the object is being loaded or saved and when the
            // value is unchanged, so a stored end time is not overwritten during a load. For
            // example, a start at 08:00 with a duration of 1:30 moves the end to 09:30.
            if (!IsLoading && !IsSaving && oldValue != value)
            { 
                EndOn = StartOn.Add(value);
            }
        }
    }

    /// <summary>
    /// This value is computed from the start and end times and does not read the stored duration,
    /// so the two can disagree after the end time is edited directly.
    /// </summary>
    [PersistentAlias("DateDiffMinute(StartOn, EndOn)")]
    [XafDisplayName("Dauer Minuten")]
    [VisibleInDetailView(false)]
    public int DurationMinutes => (int)EvaluateAlias(nameof(DurationMinutes));

    /// <summary>
    /// Both operands are converted to double so the division keeps its fraction, for example 90
    /// minutes gives 1.5 hours.
    /// </summary>
    [PersistentAlias("ToDouble(DurationMinutes) / ToDouble(60)")]
    [XafDisplayName("Dauer h")]
    [VisibleInDetailView(false)]
    [ModelDefault("DisplayFormat", "{0:n2}")]
    public double DurationHours => (double)EvaluateAlias(nameof(DurationHours));

    [XafDisplayName("Mitarbeiter")]
    [RuleRequiredField(DefaultContexts.Save, ResultType = ValidationResultType.Error)]
    [LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
    public ApplicationUser? User
    {
        get => _user;
        set
        {
            if (_user == value) return;
            SetPropertyValue(nameof(User), ref _user, value);
        }
    }

}
