/*
 * Collects what is needed to name and place a generated document (task, task entry, contact,
 * branch, six index lookups, template and subject) and turns it into a full file path. Setting
 * Task or TaskEntryToEdit cascades through the other setters, which copy subjects, indexes, branch
 * and contact so that later path formatting sees matching data. The path layout, file name and
 * date formats are static defaults that SetFormatSettings may overwrite from GlobalConfig. Root
 * paths per branch come from a static cache that LoadRootPathSettings fills, and no instance can
 * be constructed until a non-empty default root path is loaded. ToSnapshot and FromSnapshot
 * convert to a key-based form and back without running the setter cascade.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Data;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Filtering;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.ReportsV2;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Base.General;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using DevExpress.XtraReports.UI;
using DevExpress.Xpo.Metadata.Helpers;
using Contact = Elledex.Module.BusinessObjects.Contact;
using ApplicationUser = Elledex.Module.BusinessObjects.MasterData.ApplicationUser;
using Index1 = Elledex.Module.BusinessObjects.MasterData.Index1;
using Index2 = Elledex.Module.BusinessObjects.MasterData.Index2;
using Index3 = Elledex.Module.BusinessObjects.MasterData.Index3;
using Index4 = Elledex.Module.BusinessObjects.MasterData.Index4;
using Index5 = Elledex.Module.BusinessObjects.MasterData.Index5;
using Index6 = Elledex.Module.BusinessObjects.MasterData.Index6;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// Non-persistent XAF domain component: it has no XPO base class, and its identity is the Guid Oid
/// key. The list view shows no master-detail split and no new-item row.
/// </summary>
[DomainComponent]
[XafDisplayName("Dokumentenerzeugung")]
[ImageName("DocumentProperties")]
[DefaultListViewOptions(MasterDetailMode.ListViewOnly, false, NewItemRowPosition.None)]
[ListViewFindPanel(true)]
[ListViewAutoFilterRow(true)]
public class FilePathOptions : IXafEntityObject, IObjectSpaceLink, INotifyPropertyChanged
{
    /// <summary>
    /// Folder segment taken from Contact.DocumentPathName when Contact is set; the default
    /// directory format refers to it.
    /// </summary>
    private string _contactDocumentPathName;
    /// <summary>
    /// Shared by all instances and set only by LoadRootPathSettings from the config entry that has
    /// no Branch. The constructor refuses to run while it is empty.
    /// </summary>
    private static string defaultRootPath;
    private string _extension;
    private string _rootPath;
    private string _fileName;
    private Task _task;
    private TaskEntry _taskEntry;
    private string _templatePath;
    private Index6 _index6;
    private Index5 _index5;
    private Index4 _index4;
    private Index3 _index3;
    private Index2 _index2;
    private Index1 _index1;
    private Branch _branch;
    private string _taskSubject;
    private string _documentSubject;
    private string _template;
    private Contact _contact;
    private string _lastName;
    private string _companyName;
    private DateTime _entryDate;
    private EntryDirection _entryDirection;
    private bool _entryIsMarked;
    private ApplicationUser _entryUser;
    private bool _useFilePathOptionsAutomatic;
    /// <summary>
    /// Object space link, set through IObjectSpaceLink, copied by the copy constructor and supplied
    /// by FromSnapshot.
    /// </summary>
    private IObjectSpace _ObjectSpace;
    /// <summary>
    /// Format defaults used until SetFormatSettings replaces them. Placeholders in braces are
    /// filled from this object's properties by ObjectFormatter.
    /// </summary>
    private static string defaultFileNameFormat = "{DocumentSubject}";
    private static string defaultDirectoryPathFormat = "{RootPath}\\{Index1}\\{ContactDocumentPathName}\\{Index3}";
    private static string defaultDateFormat = "yyyy-MM-dd";
    private static string defaultEMailSubjectFormat = "{DocumentSubject}";
    /// <summary>
    /// Maps a Branch Oid to that branch's root path. It is static, so every instance and every
    /// thread sees the same dictionary, which LoadRootPathSettings clears and refills.
    /// </summary>
    private static Dictionary<int, string> rootPathCache = new Dictionary<int, string>();

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter raises the event for
    /// itself without passing a string.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public FilePathOptions()
    {
        // Every new instance gets a fresh key. FromSnapshot later replaces it through its object
        // initializer, which runs after this constructor.
        Oid = Guid.NewGuid();
        // Because the copy constructor and FromSnapshot both run this constructor, all three ways
        // of creating an instance throw here until LoadRootPathSettings has loaded a branchless
        // default path.
        if (defaultRootPath.IsEmpty())
        {
            throw new UserFriendlyException(
                "Der Dokumenten-Rootpfad darf nicht leer sein! Definieren unter 'Konfiguration' -> 'Dokumenten Ordner' einen gültigen Pfad mit einem LEEREM 'Bereich'.");
        }
        else
        {
            // Goes through the setter, so PropertyChanged fires before any handler can be
            // attached. Task, the copy constructor or FromSnapshot may replace the value later.
            RootPath = defaultRootPath;
        }
    }

    /// <summary>
    /// A copy of <paramref name="source"/> with a new Oid. The backing fields are copied directly,
    /// so no setter cascade runs (as in FromSnapshot); references and the object space link are
    /// shared with the source.
    /// </summary>
    public FilePathOptions(FilePathOptions source) : this()
    {
        // The null check runs only after this() has already built a fresh instance with a new Oid
        // and the default RootPath.
        ArgumentNullException.ThrowIfNull(source);
        TaskOid = source.TaskOid;
        ContactOid = source.ContactOid;
        _ObjectSpace = source._ObjectSpace;
        _task = source._task;
        _taskEntry = source._taskEntry;
        _contact = source._contact;
        _branch = source._branch;
        _index1 = source._index1;
        _index2 = source._index2;
        _index3 = source._index3;
        _index4 = source._index4;
        _index5 = source._index5;
        _index6 = source._index6;
        _entryUser = source._entryUser;
        Index1Name = source.Index1Name;
        Index2Name = source.Index2Name;
        Index3Name = source.Index3Name;
        Index4Name = source.Index4Name;
        Index5Name = source.Index5Name;
        Index6Name = source.Index6Name;
        _contactDocumentPathName = source._contactDocumentPathName;
        _extension = source._extension;
        // Overwrites the default RootPath that this() set, so the copy keeps the source's root
        // even if the source's branch maps elsewhere.
        _rootPath = source._rootPath;
        _fileName = source._fileName;
        _templatePath = source._templatePath;
        _template = source._template;
        _taskSubject = source._taskSubject;
        _documentSubject = source._documentSubject;
        _lastName = source._lastName;
        _companyName = source._companyName;
        _entryDate = source._entryDate;
        _entryDirection = source._entryDirection;
        _entryIsMarked = source._entryIsMarked;
        _useFilePathOptionsAutomatic = source._useFilePathOptionsAutomatic;
    }

    /// <summary>
    /// Copies the format settings from GlobalConfig into the static defaults. Each of the three
    /// path formats keeps its current value when the configured one is null or empty.
    /// </summary>
    public static void SetFormatSettings()
    {
        try
        {
            var formatConfig = GlobalConfig.Instance;
            // With no global config the built-in defaults remain. Calling this again later simply
            // re-reads the config.
            if (formatConfig.IsNull())
            {
                return;
            }
            defaultDirectoryPathFormat = formatConfig.DocumentDirectoryPathFormat.DefaultIfNullOrEmpty(defaultDirectoryPathFormat);
            defaultFileNameFormat = formatConfig.DocumentFileNameFormat.DefaultIfNullOrEmpty(defaultFileNameFormat);
            defaultDateFormat = formatConfig.DocumentFileNameDateFormat.DefaultIfNullOrEmpty(defaultDateFormat);

            Elledex.Extensions.FileExtensions.ReplaceSpacesInDocPath = formatConfig.DocumentReplaceSpacesInDocPath;
            // Unlike the three assignments above, this one is copied without a fallback, so the
            // configured value becomes the subject format exactly as stored.
            defaultEMailSubjectFormat = formatConfig.EMailSubjectFormat;
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Maps a template extension to the matching document extension and returns it lowercase, with
    /// the leading dot. An empty path gives an empty string.
    /// </summary>
    public static string ConvertTemplateExtension(string templatePath)
    {
        if (templatePath.IsEmpty())
        {
            return string.Empty;
        }
        else
        {
            // Replacement order matters: ".XLT" runs first, so ".xltm" becomes ".XLTM", then
            // ".xlsM", and ToLower yields ".xlsm". Likewise ".dotx" becomes ".docX" and then
            // ".docx". An unrelated extension such as ".pdf" passes through unchanged.
            return Path.GetExtension(templatePath).ToUpper()
                .Replace(".XLT", ".xls")
                .Replace(".DOT", ".doc")
                .Replace(".XLTM", ".xlsm")
                .Replace(".DOTM", ".docm")
                .Replace(".DOTX", ".docx")
                .Replace(".XLTX", ".xlsx").ToLower();
        }
    }

    /// <summary>
    /// Builds a standalone file name of the form template_contact_date plus the document extension.
    /// It does not use the configured formats or any instance state.
    /// </summary>
    public static string BuildContactDocumentFileName(Contact contact, string templatePath)
    {
        if (contact.IsNull() || templatePath.IsEmpty()) {return string.Empty;}
        
        string doc = contact.DocumentPathName;
        // Dots and slashes become hyphens so the contact's path name cannot add folders or a false
        // extension. For example, "A.B/C" becomes "A-B-C" before StripSigns and Trim run.
        doc = doc
            .Replace(".", "-")
            .Replace(" \\ ", "-")
            .Replace("/", "-")
            .Replace("\\", "-").StripSigns().Trim();

        string templateName = Path.GetFileNameWithoutExtension(templatePath);
        // The date format is fixed here and ignores the configurable defaultDateFormat used by the
        // Date property.
        string date = DateTime.Now.ToString("yyyy-MM-dd");

        // For template "Offer.dotx" and contact path name "A-B-C" this gives "Offer_A-B-C_"
        // followed by today's date, and ".docx" is appended below.
        string baseName = $"{templateName}_{doc}_{date}";
        string ext = ConvertTemplateExtension(templatePath);

        return (baseName + ext).ReplaceInvalidFileNameChars();
    }

    /// <summary>
    /// Reloads the default root path and the per-branch cache from DocumentPathConfig. It must run
    /// before any FilePathOptions is constructed, or the constructor throws.
    /// </summary>
    public static void LoadRootPathSettings(XafApplication app)
    {
        using (IObjectSpace os = app.CreateObjectSpace(typeof(DocumentPathConfig)))
        {
       
            // If the type cannot be instantiated, the method returns and leaves both the cache and
            // defaultRootPath as they were.
            if (!os.CanInstantiate(typeof(DocumentPathConfig))) return;
            
            // ToArray loads the entries first, so the deletion filter and the Distinct on Branch
            // run in memory rather than in the query.
            var paths = os.GetObjectsQuery<DocumentPathConfig>()
                .ToArray()
                .Where(x => x.IsDeleted == false)
                .Distinct(x => x.Branch).ToList();

            // Only an entry without a Branch becomes the default. When none exists,
            // defaultRootPath keeps whatever value it had before.
            var defaultPath = paths.FirstOrDefault(x => x.Branch.IsNull());
            if (defaultPath is not null)
            {
                defaultRootPath = defaultPath.RootPath;
                // Removing the default entry keeps the loop below from reading Branch.Oid on a
                // null Branch.
                paths.Remove(defaultPath);
            }
            
            rootPathCache.Clear();
            foreach (var path in paths)
            {
                // TryAdd keeps the first path seen for a branch Oid, so a duplicate key does not
                // throw.
                rootPathCache.TryAdd(path.Branch.Oid, path.RootPath);
            }
        }
        
    }


    [DevExpress.ExpressApp.Data.Key]
    [Browsable(false)]
    public Guid Oid { get; set; }

    /// <summary>
    /// Setting TemplatePath first also sets Template and Extension. The subject falls back to the
    /// template's bare name: for "C:\T\Offer_Letter.dotx" with no subject, DocumentSubject becomes
    /// "Offer_Letter".
    /// </summary>
    public void UpdateFilePathOptions(string sourceFile, string subject = "")
    {
        TemplatePath = sourceFile;
        DocumentSubject = subject.IfEmptyOrWhiteSpace(Path.GetFileNameWithoutExtension(sourceFile));
    }
    

    public string GetFormattedSubject(string defaultSubject = "")
    {
        // Fills the e-mail subject format from this object's properties and returns defaultSubject
        // when the result is empty or whitespace.
        return ObjectFormatter.Format(defaultEMailSubjectFormat, this).IfEmptyOrWhiteSpace(defaultSubject);
    }

    [ObjectValidatorIgnoreIssue(typeof(ObjectValidatorDefaultPropertyIsNonPersistentNorAliased))]
    [SearchMemberOptions(SearchMemberMode.Exclude)]
    [Browsable(false)]
    public string DirectoryPath => ObjectFormatter.Format(defaultDirectoryPathFormat, this)
        .CheckReplaceSpacesInDocPath().StripSigns();

    [Browsable(false)]
    public string Date => DateTime.Now.ToString(defaultDateFormat);


    /// <summary>
    /// Production overload that checks for existing files on the real file system.
    /// </summary>
    public string GetFilePath()
    {
        return GetFilePath(File.Exists);
    }

    /// <summary>
    /// The file-exists probe is injected so callers can supply their own check for name collisions.
    /// </summary>
    public string GetFilePath(Func<string, bool> fileExists)
    {
        // The file name is cut to 100 characters before the extension is appended, so the
        // extension always survives the cut. The cleanup steps then run on the whole combined
        // path.
        return Path.Combine(this.DirectoryPath, FileName.TrimToMaxLength(100) + Extension)
            .StripSigns()
            .CheckReplaceSpacesInDocPath()
            .CheckLenDocName()
            .CheckFileExists(fileExists);
    }

    
    /// <summary>
    /// Setting a contact copies its names, Oid and document path name. Setting null leaves those
    /// copied values in place.
    /// </summary>
    [JsonIgnore]
    [XafDisplayName("Kontakt")]
    [LookupEditorMode(LookupEditorMode.AllItemsWithSearch)]
    [DetailViewLayout("Contact", 0)]
    public Contact Contact
    {
        get => _contact;
        set
        {
            if (_contact == value) return;

            _contact = value;
            OnPropertyChanged();

            if (_contact != null)
            {
                CompanyName = _contact.CompanyName;
                LastName = _contact.LastName;
                ContactOid = _contact.Oid;
                ContactDocumentPathName = _contact.DocumentPathName;
            }
        }
    }

    [Browsable(false)]
    public Guid ContactOid { get; set; }

    [XafDisplayName("Firmenname")]
    [Browsable(false)]
    public string CompanyName
    {
        get => _companyName;
        set
        {
            if (_companyName == value) return;

            _companyName = value;
            OnPropertyChanged();
        }
    }

    [XafDisplayName("Nachname")]
    [Browsable(false)]
    public string LastName
    {
        get => _lastName;
        set
        {
            if (_lastName == value) return;

            _lastName = value;
            OnPropertyChanged();
        }
    }

  

    #region Entry

    [XafDisplayName("Datum")]
    [Browsable(false)]
    public DateTime EntryDate
    {
        get => _entryDate;
        set
        {
            if (_entryDate == value) return;

            _entryDate = value;
            OnPropertyChanged();
        }
    }

    [DetailViewLayout(LayoutColumnPosition.Left, "Eintrag", LayoutGroupType.SimpleEditorsGroup, 2)]
    [XafDisplayName("Markierung")]
    public bool EntryIsMarked
    {
        get => _entryIsMarked;
        set
        {
            if (_entryIsMarked == value) return;

            _entryIsMarked = value;
            OnPropertyChanged();
        }
    }

    [DetailViewLayout(LayoutColumnPosition.Right, "Eintrag", LayoutGroupType.SimpleEditorsGroup, 2)]
    [XafDisplayName("Richtung")]
    public EntryDirection EntryDirection
    {
        get => _entryDirection;
        set
        {
            if (_entryDirection == value) return;

            _entryDirection = value;
            OnPropertyChanged();
        }
    }
    [XafDisplayName("Benutzer")]
    [Browsable(false)]
    public ApplicationUser EntryUser
    {
        get => _entryUser;
        set
        {
            if (_entryUser == value) return;

            _entryUser = value;
            OnPropertyChanged();
        }
    }
    [XafDisplayName("Auswahl für alle übernehmen")]
    [Browsable(false)]
    public bool UseFilePathOptionsAutomatic
    {
        get => _useFilePathOptionsAutomatic;
        set
        {
            if (_useFilePathOptionsAutomatic == value) return;

            _useFilePathOptionsAutomatic = value;
            OnPropertyChanged();
        }
    }

    #endregion

    #region Document

    /// <summary>
    /// Plain string kept apart from Contact, so the directory format still works after a snapshot
    /// round trip or a copy.
    /// </summary>
    [Browsable(false)]
    public string ContactDocumentPathName
    {
        get => _contactDocumentPathName;
        set
        {
            if (_contactDocumentPathName == value) return;

            _contactDocumentPathName = value;
            OnPropertyChanged();
        }
    }

    [Browsable(false)]
    public string Template
    {
        get => _template;
        set
        {
            if (_template == value) return;

            _template = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Includes the leading dot, as produced by ConvertTemplateExtension, because GetFilePath
    /// appends it directly to FileName.
    /// </summary>
    [Browsable(false)]
    public string Extension
    {
        get => _extension;
        set
        {
            if (_extension == value) return;

            _extension = value;
            OnPropertyChanged();
        }
    }

    [XafDisplayName("Dateiname")]
    [ObjectValidatorIgnoreIssue(typeof(ObjectValidatorDefaultPropertyIsNonPersistentNorAliased))]
    [EditorAlias("FilePathOptionsFileNamePropertyEditor")]
    public string FileName
    {
        // When no explicit name is set, the name is built from the file name format, which by
        // default is just DocumentSubject.
        get
        {
            var output = "";
            if (_fileName.IsEmpty())
            {
                output = (ObjectFormatter.Format(defaultFileNameFormat, this));
            }
            else
            {
                output = _fileName;
            }

            // Dots and slashes are turned into hyphens so the name never carries its own extension
            // or subfolder. For example, subject "Offer 1.2/A" becomes "Offer 1-2-A" before
            // StripSigns. The getter never returns the raw field, which is why snapshots store
            // _fileName directly.
            output = output.Replace(".", "-")
                .Replace(" \\ ", "-")
                .Replace("/", "-")
                .Replace("\\", "-")
                .Replace("/", "-").StripSigns().Trim();
            
            return output;
        }
        set
        {
            // The comparison is against the raw field, not the cleaned value the getter returns.
            if (_fileName == value) return;

            _fileName = value;
            OnPropertyChanged();
        }
    }


    [XafDisplayName("Dokumentenbetreff")]
    [EditorAlias("FilePathOptionsDocumentSubjectPropertyEditor")]
    public string DocumentSubject
    {
        get => _documentSubject;
        set
        {
            if (_documentSubject == value) return;

            _documentSubject = value;
            OnPropertyChanged();
        }
    }

    

    #endregion

    #region Task


    [Browsable(false)]
    public string TaskSubject
    {
        get => _taskSubject;
        set
        {
            if (_taskSubject == value) return;

            _taskSubject = value;
            OnPropertyChanged();
            // The task subject is only a fallback. It fills DocumentSubject only when no document
            // subject exists yet, so a subject the user typed is kept.
            if (DocumentSubject.IsEmpty()){DocumentSubject = value;}
        }
    }

    #region AuswahlFelder

    [DetailViewLayout("Auswahlfelder", LayoutGroupType.SimpleEditorsGroup, 1)]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    [JsonIgnore]
    public Index1 Index1
    {
        get => _index1;
        set
        {
            if (_index1 == value) return;

            _index1 = value;
            OnPropertyChanged();
            // Each index setter keeps the matching Name string in step; setting null clears that
            // name. The object references carry JsonIgnore, so these strings are what a JSON
            // serialization keeps.
            Index1Name = value?.Name;
        }
    }

    [DetailViewLayout("Auswahlfelder", LayoutGroupType.SimpleEditorsGroup, 1)]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    [JsonIgnore]
    public Index2 Index2
    {
        get => _index2;
        set
        {
            if (_index2 == value) return;

            _index2 = value;
            OnPropertyChanged();
            Index2Name = value?.Name;
        }
    }

    [DetailViewLayout("Auswahlfelder", LayoutGroupType.SimpleEditorsGroup, 1)]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    [JsonIgnore]
    public Index3 Index3
    {
        get => _index3;
        set
        {
            if (_index3 == value) return;

            _index3 = value;
            OnPropertyChanged();
            Index3Name = value?.Name;
        }
    }

    [DetailViewLayout("Auswahlfelder", LayoutGroupType.SimpleEditorsGroup, 1)]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    [JsonIgnore]
    public Index4 Index4
    {
        get => _index4;
        set
        {
            if (_index4 == value) return;

            _index4 = value;
            OnPropertyChanged();
            Index4Name = value?.Name;
        }
    }

    [DetailViewLayout("Auswahlfelder", LayoutGroupType.SimpleEditorsGroup, 1)]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    [JsonIgnore]
    public Index5 Index5
    {
        get => _index5;
        set
        {
            if (_index5 == value) return;

            _index5 = value;
            OnPropertyChanged();
            Index5Name = value?.Name;
        }
    }

    [DetailViewLayout("Auswahlfelder", LayoutGroupType.SimpleEditorsGroup, 1)]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    [JsonIgnore]
    public Index6 Index6
    {
        get => _index6;
        set
        {
            if (_index6 == value) return;

            _index6 = value;
            OnPropertyChanged();
            Index6Name = value?.Name;
        }
    }

    #endregion

    #region Pfad

    [JsonIgnore]
    [VisibleInListView(false)]
    [VisibleInDetailView(false)]
    [XafDisplayName("Bereich")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Branch Branch
    {
        get => _branch;
        set
        {
            if (_branch == value) return;

            _branch = value;
            OnPropertyChanged();
        }
    }

    [Browsable(false)]
    public string TemplatePath
    {
        get => _templatePath;
        set
        {
            if (_templatePath == value) return;

            _templatePath = value;
            OnPropertyChanged();
            // An empty template path leaves the previous Template and Extension unchanged.
            if (TemplatePath.IsNotEmpty())
            {
                // Underscores become spaces for display: "Offer_Letter.dotx" gives Template "Offer
                // Letter" and Extension ".docx".
                Template = Path.GetFileNameWithoutExtension(_templatePath).Replace("_", " ");
                
                Extension = ConvertTemplateExtension(_templatePath);
            }
        }
    }

    [Browsable(false)]
    public string RootPath
    {
        get => _rootPath;
        set
        {
            if (_rootPath == value) return;

            _rootPath = value;
            OnPropertyChanged();
        }
    }

    #endregion

    #region TaskOject

    [JsonIgnore]
    [Browsable(false)]
    public Task Task
    {
        get => _task;
        set
        {
            if (_task == value) return;

            _task = value;
            OnPropertyChanged();
            
            // Setting null only clears the reference. All values copied from an earlier task stay.
            if (_task.IsNotNull())
            {
                // Each assignment runs its own setter: TaskSubject may fill DocumentSubject, the
                // indexes update their names, and Contact copies its names and path name.
                TaskSubject = _task.Subject;
                Index1 = _task.Index1;
                Index2 = _task.Index2;
                Index3 = _task.Index3;
                Index4 = _task.Index4;
                Index5 = _task.Index5;
                Index6 = _task.Index6;
                Branch = _task.Branch;
                Contact = _task.Contact;
                
                TaskOid = _task.Oid;

                // Runs last so the root path follows the task's branch, overwriting any root taken
                // from the constructor or an earlier task.
                RootPath = GetRootPathFromTask(_task.Branch);
            }
            
            
        }
    }
    
    /// <summary>
    /// Returns the root path for a branch, or the default root when the branch is null, not cached,
    /// or mapped to null. Task passes no application, so it relies on a cache that is already
    /// loaded.
    /// </summary>
    public static string GetRootPathFromTask(Branch branch, XafApplication? application = null)
    {
        if (application != null)
        {
            // With an application given, the settings are reloaded only when the cache is empty or
            // the default is blank.
            if (rootPathCache == null || rootPathCache.Count == 0 || defaultRootPath.IsEmptyOrWhiteSpace())
            {
                LoadRootPathSettings(application);
            }
        }

        if (branch.IsNotNull() && rootPathCache.TryGetValue(branch.Oid, out var rootPath))
        {
            // Example: a branch whose Oid maps to a stored path gets that path; if the stored
            // value is null, the default is used.
            return rootPath ?? defaultRootPath;
        }
        return defaultRootPath;
    }

    /// <summary>
    /// Fills the document fields for editing an existing task entry. The task-derived values come
    /// from the Task already set, so Task must be assigned first to get them.
    /// </summary>
    [JsonIgnore]
    [Browsable(false)]
    public TaskEntry TaskEntryToEdit
    {
        get => _taskEntry;
        set
        {
            if (_taskEntry == value) return;

            _taskEntry = value;
            OnPropertyChanged();
            
            if (_taskEntry.IsNotNull())
            {
                if (_task.IsNotNull()) TaskSubject = _task.Subject;
                // Set after TaskSubject, so the entry's subject always wins over the task-subject
                // fallback in the TaskSubject setter.
                DocumentSubject = _taskEntry.Subject;
                if (_task.IsNotNull())
                {
                    Index1 = _task.Index1;
                    Index2 = _task.Index2;
                    Index3 = _task.Index3;
                    Index4 = _task.Index4;
                    Index5 = _task.Index5;
                    Index6 = _task.Index6;
                    Branch = _task.Branch;
                }
                // The contact comes from the entry, not the task. This setter does not update
                // RootPath.
                Contact = _taskEntry.Contact;
                if (_task.IsNotNull()) TaskOid = _task.Oid;
            }
        }
    }

    [Browsable(false)]
    public Guid TaskOid { get; set; }

    #endregion

    [Browsable(false)]
    public string Index1Name { get; set; }

    [Browsable(false)]
    public string Index2Name { get; set; }

    [Browsable(false)]
    public string Index3Name { get; set; }

    [Browsable(false)]
    public string Index4Name { get; set; }

    [Browsable(false)]
    public string Index5Name { get; set; }

    [Browsable(false)]
    public string Index6Name { get; set; }

    #endregion
    void IXafEntityObject.OnCreated()
    {
    }

    void IXafEntityObject.OnLoaded()
    {
    }

    void IXafEntityObject.OnSaving()
    {
    }

    IObjectSpace IObjectSpaceLink.ObjectSpace
    {
        get => _ObjectSpace;
        set => _ObjectSpace = value;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    #region Snapshot support

    /// <summary>
    /// Reads the backing fields directly, so FileNameRaw holds the explicit name or null rather
    /// than the formatted getter result. Entity references are stored as keys, which keeps the
    /// snapshot independent of any object space.
    /// </summary>
    public FilePathOptionsSnapshot ToSnapshot()
    {
        return new FilePathOptionsSnapshot
        {
            Oid = this.Oid,
            TaskOid = this.TaskOid,
            ContactOid = this.ContactOid,
            Task = EntityKey.Of(this._task),
            TaskEntryToEdit = EntityKey.Of(this._taskEntry),
            Contact = EntityKey.Of(this._contact),
            Branch = EntityKey.Of(this._branch),
            Index1 = EntityKey.Of(this._index1),
            Index2 = EntityKey.Of(this._index2),
            Index3 = EntityKey.Of(this._index3),
            Index4 = EntityKey.Of(this._index4),
            Index5 = EntityKey.Of(this._index5),
            Index6 = EntityKey.Of(this._index6),
            EntryUser = EntityKey.Of(this._entryUser),
            Index1Name = this.Index1Name,
            Index2Name = this.Index2Name,
            Index3Name = this.Index3Name,
            Index4Name = this.Index4Name,
            Index5Name = this.Index5Name,
            Index6Name = this.Index6Name,
            ContactDocumentPathName = this._contactDocumentPathName,
            Extension = this._extension,
            RootPath = this._rootPath,
            FileNameRaw = this._fileName,
            TemplatePath = this._templatePath,
            Template = this._template,
            TaskSubject = this._taskSubject,
            DocumentSubject = this._documentSubject,
            LastName = this._lastName,
            CompanyName = this._companyName,
            EntryDate = this._entryDate,
            EntryDirection = this._entryDirection,
            EntryIsMarked = this._entryIsMarked,
            UseFilePathOptionsAutomatic = this._useFilePathOptionsAutomatic,
        };
    }

    /// <summary>
    /// Rebuilds an instance whose references are resolved in the given object space. Null keys give
    /// null references, and private fields are assigned so no setter cascade or change event runs.
    /// </summary>
    public static FilePathOptions FromSnapshot(FilePathOptionsSnapshot snapshot, IObjectSpace os)
    {
        var obj = new FilePathOptions
        {
            Oid = snapshot.Oid,
            TaskOid = snapshot.TaskOid,
            ContactOid = snapshot.ContactOid,
            _ObjectSpace = os,
            _task = snapshot.Task?.Resolve<Elledex.Module.BusinessObjects.Task>(os),
            _taskEntry = snapshot.TaskEntryToEdit?.Resolve<TaskEntry>(os),
            _contact = snapshot.Contact?.Resolve<Contact>(os),
            _branch = snapshot.Branch?.Resolve<Branch>(os),
            _index1 = snapshot.Index1?.Resolve<Index1>(os),
            _index2 = snapshot.Index2?.Resolve<Index2>(os),
            _index3 = snapshot.Index3?.Resolve<Index3>(os),
            _index4 = snapshot.Index4?.Resolve<Index4>(os),
            _index5 = snapshot.Index5?.Resolve<Index5>(os),
            _index6 = snapshot.Index6?.Resolve<Index6>(os),
            _entryUser = snapshot.EntryUser?.Resolve<ApplicationUser>(os),
            Index1Name = snapshot.Index1Name,
            Index2Name = snapshot.Index2Name,
            Index3Name = snapshot.Index3Name,
            Index4Name = snapshot.Index4Name,
            Index5Name = snapshot.Index5Name,
            Index6Name = snapshot.Index6Name,
            _contactDocumentPathName = snapshot.ContactDocumentPathName,
            _extension = snapshot.Extension,
            _rootPath = snapshot.RootPath,
            _fileName = snapshot.FileNameRaw,
            _templatePath = snapshot.TemplatePath,
            _template = snapshot.Template,
            _taskSubject = snapshot.TaskSubject,
            _documentSubject = snapshot.DocumentSubject,
            _lastName = snapshot.LastName,
            _companyName = snapshot.CompanyName,
            _entryDate = snapshot.EntryDate,
            _entryDirection = snapshot.EntryDirection,
            _entryIsMarked = snapshot.EntryIsMarked,
            _useFilePathOptionsAutomatic = snapshot.UseFilePathOptionsAutomatic,
        };
        return obj;
    }

    #endregion
}
