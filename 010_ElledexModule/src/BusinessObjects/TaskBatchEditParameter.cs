/*
 * Holds the values a user enters on a non-persistent XAF view for changing task data: start, due
 * and deadline dates, planned total effort, status, priority, responsible user, six index
 * selections and a contact. The class has no logic of its own. Its attributes only control how XAF
 * shows and edits the properties. Dates and effort go in the right column of the "Daten" group,
 * status, priority and user go in the left column, and the six index fields share the "Auswahl"
 * group.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Helpers;


namespace Elledex.Module.BusinessObjects;

/// <summary>
/// DomainComponent makes the class non-persistent. The list view options show the list alone,
/// without a detail pane, and add a find panel and an auto filter row.
/// </summary>
[DomainComponent, XafDisplayName("Vorgang bearbeiten")]
[DefaultListViewOptions(masterDetailMode: DevExpress.ExpressApp.MasterDetailMode.ListViewOnly)]
[ListViewFindPanel(true), ListViewAutoFilterRow()]
public class TaskBatchEditParameter
{
    [XafDisplayName("Start")]
    [DetailViewLayout(DevExpress.ExpressApp.Model.LayoutColumnPosition.Right, caption: "Daten")]
    public DateTime StartDate { get; set; }

    [XafDisplayName("Fällig")]
    [EditorAlias("DueDatePropertyEditor")]
    [DetailViewLayout(DevExpress.ExpressApp.Model.LayoutColumnPosition.Right, caption: "Daten")]
    public DateTime DueDate { get; set; }

    /// <summary>
    /// The TimeSpan is edited through a DateTime mask of "HH:mm", so the editor shows hours and
    /// minutes; for example, one and a half hours appears as 01:30.
    /// </summary>
    [XafDisplayName("Gesamtaufwand (Soll)")]
    [DetailViewLayout(DevExpress.ExpressApp.Model.LayoutColumnPosition.Right, caption: "Daten")]
    [ModelDefault("DisplayFormat", "HH:mm")]
    [ModelDefault("EditMask", "HH:mm")]
    [ModelDefault("EditMaskType", "DateTime")]
    public TimeSpan TotalWorkTarget { get; set; }

    [DetailViewLayout(DevExpress.ExpressApp.Model.LayoutColumnPosition.Right, caption: "Daten")]
    public DateTime Deadline { get; set; }

    [XafDisplayName("Status"), ToolTip("Wird gesetzt, wenn Wert ungleich 'Nicht begonnen'")]
    [DataSourceCriteriaProperty(nameof(StatusCriteria))]
    [DetailViewLayout(DevExpress.ExpressApp.Model.LayoutColumnPosition.Left, caption: "Daten")]
    public TaskStatus Status { get; set; }
    [Browsable(false)]
    public DevExpress.Data.Filtering.CriteriaOperator StatusCriteria
    {
        // The criteria is built again on each read from the TaskStatus enum type and the property
        // name "Status". Browsable(false) keeps this helper property out of the views.
        get { return Elledex.Module.Helpers.EnumCaptionFilter.CreateCriteria(typeof(TaskStatus), "Status"); }
    }

    [XafDisplayName("Priorität"), ToolTip("Wird gesetzt, wenn Wert ungleich 'Niedrig'")]
    [DetailViewLayout(DevExpress.ExpressApp.Model.LayoutColumnPosition.Left, caption: "Daten")]
    public Importance Importance { get; set; }

    /// <summary>
    /// AllItems loads every user into the lookup at once instead of searching on demand.
    /// </summary>
    [XafDisplayName("Zuständig"), LookupEditorMode(LookupEditorMode.AllItems)]
    [DetailViewLayout(DevExpress.ExpressApp.Model.LayoutColumnPosition.Left, caption: "Daten")]
    public ApplicationUser User { get; set; }

    /// <summary>
    /// All six index fields go into the same simple editors group, "Auswahl", at position 1.
    /// </summary>
    [DetailViewLayout("Auswahl", LayoutGroupType.SimpleEditorsGroup, 1)]
    public Index1 Index1 { get; set; }
    [DetailViewLayout("Auswahl", LayoutGroupType.SimpleEditorsGroup, 1)]
    public Index2 Index2 { get; set; }
    [DetailViewLayout("Auswahl", LayoutGroupType.SimpleEditorsGroup, 1)]
    public Index3 Index3 { get; set; }
    [DetailViewLayout("Auswahl", LayoutGroupType.SimpleEditorsGroup, 1)]
    public Index4 Index4 { get; set; }
    [DetailViewLayout("Auswahl", LayoutGroupType.SimpleEditorsGroup, 1)]
    public Index5 Index5 { get; set; }
    [DetailViewLayout("Auswahl", LayoutGroupType.SimpleEditorsGroup, 1)]
    public Index6 Index6 { get; set; }

    /// <summary>
    /// Contact has no DetailViewLayout attribute, so its place in the layout follows the model's
    /// default.
    /// </summary>
    [XafDisplayName("Kontakt"), LookupEditorMode(LookupEditorMode.AllItems)]
    public Contact Contact { get; set; }
}
