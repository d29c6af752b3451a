/*
 * Holds the options a user fills in when changing the branch of a set of contacts. The object is
 * not stored and is shown as a detail view with two layout groups: one for the contact count and
 * task scope, one for the task counts. The three counts are shown read-only and are filled in from
 * outside, while TaskScope is the only choice the user makes here. TaskCount is derived from
 * TaskScope and the two task counts, so the view updates it whenever the scope changes.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Xpo.Persistent;


namespace Elledex.Module.BusinessObjects;

[DomainComponent]
[XafDisplayName("Bereich der Kontakte ändern")]
[ImageName("Open2")]
public class ContactBranchMoveOptions : BranchMoveOptionsBase
{
    #region Detail view group names

    /// <summary>
    /// These group names split the layout. The contact count and scope picker go in one group,
    /// using the base class's DerivedGroupIndex, and the three task counts go in a second group at
    /// index 2.
    /// </summary>
    private const string ContactsAndTasksGroup = "ContactsAndTasks";
    private const string TaskCountsGroup = "TaskCounts";

    #endregion

    public ContactBranchMoveOptions() { }

    #region Private fields

    /// <summary>
    /// Stays null until the user picks a scope, and the NullText prompt is shown while it is empty.
    /// </summary>
    private ContactTaskScope? _taskScope;

    #endregion

    #region Public properties

    [XafDisplayName("Vorgänge der Kontakte")]
    [ModelDefault("NullText", "Bitte auswählen …")]
    [DetailViewLayout(ContactsAndTasksGroup, DerivedGroupIndex)]
    [Index(1)]
    [ImmediatePostData]
    public ContactTaskScope? TaskScope
    {
        get => _taskScope;
        set
        {
            // Returning early on an unchanged value avoids raising change events for nothing.
            if (_taskScope == value) return;
            _taskScope = value;
            OnPropertyChanged(nameof(TaskScope));
            // TaskCount has no setter, so it must be notified by hand here, or the "Ausgewählt"
            // field would keep its old number. With CompletedTaskCount 3 and OpenTaskCount 5, the
            // scope gives these results: AllTasks gives 8, OpenOnly gives 5, CompletedOnly gives
            // 3, and null gives 0.
            OnPropertyChanged(nameof(TaskCount));
        }
    }

    /// <summary>
    /// Unlike TaskScope, these plain counts raise no change notification when set.
    /// </summary>
    [XafDisplayName("Anzahl Kontakte")]
    [DetailViewLayout(ContactsAndTasksGroup, DerivedGroupIndex)]
    [Index(0)]
    [ModelDefault("AllowEdit", "False")]
    public int ContactCount { get; set; }

    [XafDisplayName("Erledigt")]
    [DetailViewLayout(TaskCountsGroup, 2)]
    [Index(1)]
    [ModelDefault("AllowEdit", "False")]
    public int CompletedTaskCount { get; set; }

    [XafDisplayName("Offen")]
    [DetailViewLayout(TaskCountsGroup, 2)]
    [Index(2)]
    [ModelDefault("AllowEdit", "False")]
    public int OpenTaskCount { get; set; }

    /// <summary>Computed from the two fields above based on the current
    /// selection — kept as a property (not stored) so the detail view label
    /// shows the right number the moment the user changes the scope.</summary>
    [XafDisplayName("Ausgewählt")]
    [DetailViewLayout(TaskCountsGroup, 2)]
    [Index(0)]
    [ModelDefault("AllowEdit", "False")]
    public int TaskCount =>
        TaskScope switch
        {
            ContactTaskScope.CompletedOnly => CompletedTaskCount,
            ContactTaskScope.OpenOnly      => OpenTaskCount,
            ContactTaskScope.AllTasks      => CompletedTaskCount + OpenTaskCount,
            _                              => 0,
        };

    #endregion
}
