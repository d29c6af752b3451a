/*
 * Defines an XPO-persisted configuration record for importing e-mails, shown in the XAF "Config"
 * navigation group. Its settings cover which e-mails it applies to by subject, the separator
 * between name and value, who is responsible for created tasks, the branches for tasks and
 * contacts, a monitored folder, a priority and flags for master data and contact/task uniqueness.
 * It owns a collection of MappingtItem rows, each linking a name found in the e-mail to a target
 * field. Every property setter goes through SetPropertyValue, so XPO sees each change and the
 * object is marked modified. Just before saving, OnSaving fills an empty Name from the subject.
 */
using System;
using System.ComponentModel;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Xpo.Persistent;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// The list view is editable with a detail pane beside it and a new-item row at the top.
/// CreatableItem(false) keeps the type out of the global "New" menu.
/// </summary>
[DefaultClassOptions]
[NavigationItem(true, GroupName = "Config")]
[XafDisplayName("E-Mail Import")]
[DefaultProperty(nameof(EmailSubject))]
[DevExpress.ExpressApp.DefaultListViewOptions(MasterDetailMode.ListViewAndDetailView, false, NewItemRowPosition.Top)]
[ListViewFindPanel(true)]
[ListViewAutoFilterRow(true)]
[CreatableItem(false)]
[ImageName("OutlookImport")]
public class ImportProfile : SimpleDescriptionBaseObjectGuid
{
    string _emailSubject;
    /// <summary>
    /// RuleRequiredField in the Save context blocks committing a profile with no subject. Size(100)
    /// caps the database column at 100 characters. Per its tooltip, a lone '*' matches every
    /// e-mail, and '*' at either end means "starts with" or "ends with".
    /// </summary>
    [DetailViewLayout(LayoutColumnPosition.Left, "Allgemein"), RuleRequiredField(DefaultContexts.Save)]
    [XafDisplayName("Betreff der E-Mail"), ModelDefault("ToolTip", "Betreff der E-Mail, für die dieses Profil gilt.\n\n'*' werden für 'Beginnt mit' und 'Endet mit' unterstützt.\n\nWenn nur ein '*' angegeben wird werden alle E-Mails importiert."), ModelDefault("ToolTipIconType", "Information")]
    [Size(100)]
    public string EmailSubject
    {
        get => _emailSubject;
        set => SetPropertyValue(nameof(EmailSubject), ref _emailSubject, value);
    }

    /// <summary>
    /// Defaults to ":" for new objects, so "Index1:Angebote" splits into the name "Index1" and the
    /// value "Angebote". Size(1) limits the stored column to a single character.
    /// </summary>
    string _separator = ":";
    [DetailViewLayout(LayoutColumnPosition.Left, "Allgemein")]
    [XafDisplayName("Trennzeichen"), ModelDefault("ToolTip", "Trennzeichen zwischen Eigenschaft-Name und -Wert.\n\n(Beispiel: Index1:Angebote, dann ist ':' als Trennzeichen einzugeben.)"), ModelDefault("ToolTipIconType", "Information")]
    [Size(1)]
    public string Separator
    {
        get => _separator;
        set => SetPropertyValue(nameof(Separator), ref _separator, value);
    }

    /// <summary>
    /// Backing fields for the properties declared further down. They start at their CLR defaults:
    /// false, null, or 0 for _prioritaet.
    /// </summary>
    bool _overwriteContactValues;
    bool _createMasterdataValuesIfNotExistsValues;
    Branch _branchContact;
    Branch _branchTask;
    ApplicationUser _userTask;
    string _userTaskCriteria;
    string _monitoredFolder;
    /// <summary>
    /// Defaults to 0. The tooltip describes 0 as no priority and 999 as higher priority.
    /// </summary>
    int _prioritaet;
    bool _uniqueContactRequired;
    bool _uniqueTaskRequired;

    public ImportProfile(Session session) : base(session)
    {
    }

    /// <summary>
    /// Runs as XPO persists the object. If Name is null, empty or only whitespace, it is replaced
    /// with the subject, for example Name "  " with subject "Rechnung*" is saved as "Rechnung*". A
    /// Name that is already set is kept.
    /// </summary>
    protected override void OnSaving()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            Name = EmailSubject;
        }
        // Called after Name is filled, so any base-class save logic already sees the final Name.
        base.OnSaving();
    }

    /// <summary>
    /// Required on save, so a profile cannot be stored without a responsible user. AllItems mode
    /// loads every user into the lookup rather than searching on demand.
    /// </summary>
    [DetailViewLayout(LayoutColumnPosition.Left, "Allgemein"), RuleRequiredField(DefaultContexts.Save)]
    [XafDisplayName("Vorgang Zuständig"), ModelDefault("ToolTip", "Zuständigkeit des Vorgangs nach Import."), ModelDefault("ToolTipIconType", "Information")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public ApplicationUser UserTask
    {
        get => _userTask;
        set => SetPropertyValue(nameof(UserTask), ref _userTask, value);
    }

    /// <summary>
    /// Stored as a plain criteria string, such as '{Contact.User}', and not checked here. Its
    /// tooltip says it takes precedence over UserTask.
    /// </summary>
    [DetailViewLayout(LayoutColumnPosition.Left, "Allgemein")]
    [XafDisplayName("Vorgang Zuständig (Criteria)"), ModelDefault("ToolTip", "Zuständigkeit des Vorgangs nach Import.\n\nÜberschreibt 'Vorgang Zuständig'\n\nCriteria-Basis ist der Vorgang. Beispiel: '{Contact.User}'\n\nFür weitere Details siehe Handbuch."), ModelDefault("ToolTipIconType", "Warning")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public string UserTaskCriteria
    {
        get => _userTaskCriteria;
        set => SetPropertyValue(nameof(UserTaskCriteria), ref _userTaskCriteria, value);
    }

    [DetailViewLayout(LayoutColumnPosition.Left, "Allgemein")]
    [XafDisplayName("Vorgang Bereich"), ModelDefault("ToolTip", "Der Bereich, der gesetzt werden soll, wenn ein Vorgang erstellt wird.\n\nBitte achten Sie auf die entsprechenden Berechtigungen des 'importierenden Benutzers'!"), ModelDefault("ToolTipIconType", "Exclamation")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Branch BranchTask
    {
        get => _branchTask;
        set => SetPropertyValue(nameof(BranchTask), ref _branchTask, value);
    }

    [DetailViewLayout(LayoutColumnPosition.Left, "Allgemein")]
    [XafDisplayName("Stammdaten erstellen"), ModelDefault("ToolTip", "Wenn Stammdatenwerte nicht vorhanden sind, werden diese automatisch erstellt. Wenn Option nicht aktiv ist, wird der Import dieser E-Mail abgebrochen!"), ModelDefault("ToolTipIconType", "Exclamation")]
    public bool CreateMasterdataValuesIfNotExists
    {
        get => _createMasterdataValuesIfNotExistsValues;
        set => SetPropertyValue(nameof(CreateMasterdataValuesIfNotExists), ref _createMasterdataValuesIfNotExistsValues, value);
    }

    /// <summary>
    /// Re-exposes the inherited key under the same name so the VisibleInDetailView(false) attribute
    /// hides it in the detail layout.
    /// </summary>
    [VisibleInDetailView(false)]
    public Guid Oid => base.Oid;

    [DetailViewLayout(LayoutColumnPosition.Right, "Allgemein")]
    [XafDisplayName("Kontakt aktualisieren"), ModelDefault("ToolTip", "Insofern ein Kontakt gefunden wird, wird dieser aktualisiert\n\n(Vorhandene Werte werden überschrieben!)"), ModelDefault("ToolTipIconType", "Exclamation")]
    [Size(1)]
    public bool OverwriteContactValues
    {
        get => _overwriteContactValues;
        set => SetPropertyValue(nameof(OverwriteContactValues), ref _overwriteContactValues, value);
    }

    [DetailViewLayout(LayoutColumnPosition.Right, "Allgemein")]
    [XafDisplayName("Kontakt Bereich"), ModelDefault("ToolTip", "Der Bereich, der gesetzt werden soll, wenn ein Kontakt importiert wird.\n\nBitte achten Sie auf die entsprechenden Berechtigungen des 'importierenden Benutzers'!"), ModelDefault("ToolTipIconType", "Exclamation")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Branch BranchContact
    {
        get => _branchContact;
        set => SetPropertyValue(nameof(BranchContact), ref _branchContact, value);
    }

    /// <summary>
    /// The association name must match the one on MappingtItem.ImportProfile, or XPO cannot pair
    /// the two ends. Aggregated makes the mapping rows owned parts of the profile, so XPO deletes
    /// them with it. NonCloneable keeps them from being copied when a profile is cloned.
    /// </summary>
    [Association("ImportProfile-Mappings")]
    [Aggregated]
    [XafDisplayName("Feldzuordnungen"), ModelDefault("ToolTip", "Definieren Sie hier die einzelnen Feldzuordnungen.\n\nWenn Sie einen Standardwert definieren wird dieser genommen, insofern dieser in der E-Mail nicht erkannt wird, oder das Feld 'Name in E-Mail' frei gelassen wird.\n\nWeitere Informationen im Handbuch."), ModelDefault("ToolTipIconType", "Information")]
    [NonCloneable]
    public XPCollection<MappingtItem> Mappings
    {
        // GetCollection returns the XPO-managed collection of related MappingtItem rows, loaded
        // from the association.
        get { return GetCollection<MappingtItem>(nameof(Mappings)); }
    }

    /// <summary>
    /// Only a path string is stored here. Its tooltip says MSG and EML files in this folder are
    /// imported hourly and deleted after assignment.
    /// </summary>
    [DetailViewLayout(LayoutColumnPosition.Right, "Allgemein")]
    [XafDisplayName("Import-Ordner"), ModelDefault("ToolTip", "Automatischer Importordner, aus dem alle MSG- und EML-Dateien importiert werden sollen.\n\nNach der Zuordnung werden die Dateien gelöscht.\n\nEs wird stündlich importiert."), ModelDefault("ToolTipIconType", "Exclamation")]
    public string MonitoredFolder
    {
        get => _monitoredFolder;
        set => SetPropertyValue(nameof(MonitoredFolder), ref _monitoredFolder, value);
    }

    [DetailViewLayout(LayoutColumnPosition.Right, "Allgemein")]
    [XafDisplayName("Priorität"), ModelDefault("ToolTip", "Die Priorität des Importprofils. (0 keine Priorität; 999 höhere Priorität)"), ModelDefault("ToolTipIconType", "Exclamation")]
    public int Prioritaet
    {
        get => _prioritaet;
        set => SetPropertyValue(nameof(Prioritaet), ref _prioritaet, value);
    }

    /// <summary>
    /// The tooltip explains that with this flag set, a missing contact or a customer number shared
    /// by several contacts aborts the import. Without it, a new contact is created, or the first
    /// match is used.
    /// </summary>
    [DetailViewLayout(LayoutColumnPosition.Right, "Allgemein")]
    [XafDisplayName("Kontakt eindeutig erforderlich"), ModelDefault("ToolTip", "Abbruch, wenn kein Kontakt gefunden wird (über Kundennummer oder eine nur einmal vorhandene Absenderadresse). Ohne diese Option wird ein neuer Kontakt angelegt.\nAbbruch auch, wenn die Kundennummer mehreren Kontakten zugeordnet ist (ohne Option gilt der erste).\n\nUnabhängig davon bricht der Import immer ab, wenn OIContactID oder Contact.Oid nicht gefunden werden."), ModelDefault("ToolTipIconType", "Exclamation")]
    public bool UniqueContactRequired
    {
        get => _uniqueContactRequired;
        set => SetPropertyValue(nameof(UniqueContactRequired), ref _uniqueContactRequired, value);
    }

    /// <summary>
    /// The tooltip explains that with this flag set, a missing task aborts the import instead of
    /// creating a new one.
    /// </summary>
    [DetailViewLayout(LayoutColumnPosition.Right, "Allgemein")]
    [XafDisplayName("Vorgang eindeutig erforderlich"), ModelDefault("ToolTip", "Abbruch, wenn kein Vorgang gefunden wird. Ohne diese Option wird ein neuer Vorgang angelegt.\n\nGilt auch für eine ForeignID ohne passenden Vorgang.\nUnabhängig davon bricht der Import immer ab, wenn OITaskID, TicketNumber oder Oid nicht gefunden werden oder ein Wert mehrere Vorgänge trifft."), ModelDefault("ToolTipIconType", "Exclamation")]
    public bool UniqueTaskRequired
    {
        get => _uniqueTaskRequired;
        set => SetPropertyValue(nameof(UniqueTaskRequired), ref _uniqueTaskRequired, value);
    }
}
