/*
 * Holds the application-wide settings as one persistent XPO business object, shown in the XAF UI
 * as a singleton and grouped by DetailViewLayout into general, file handling, task,
 * authentication, phone, external and hidden sections. Nearly every property is a private field
 * wrapped by SetPropertyValue, so edits are tracked and announced. The exceptions are a
 * stored/inverted pair for the new-document file dialog, a password-login fallback run from the
 * Windows and EntraID setters, and a computed NoAutoLogin check. The class-level validation rules
 * refuse deleting the record and refuse saving when another config record is found. The static
 * Instance property loads the single row once over its own connection, creates it if the table is
 * empty, caches it until Reset, and returns null while an import is running.
 */
using CompuMaster.PGK.Extensions;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Filtering;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.ReportsV2;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
using Elledex.Module.BusinessObjects.BaseObjects;
using LlamachantFramework.Module.Attributes;
using System.ComponentModel;
using System.Data;

namespace Elledex.Module.BusinessObjects.Config;

#region RuleCriteria : Rule.Criteria
// Scenario: BaseObject does not allow deleting
[RuleCriteria("CannotDeleteConfig", DefaultContexts.Delete, "False", CustomMessageTemplate = "Die Konfiguration kann nicht gelöscht werden.")]
#endregion
#region RuleObjectExists : Rule.ObjectExists
// Scenario: BaseObject exists already
[RuleObjectExists("AnotherConfigExists", DefaultContexts.Save, "True", InvertResult = true, CustomMessageTemplate = "Es existiert bereits eine Konfiguration.")]
#endregion
[ImageName("Actions_Settings")]
[SingletonBO]
[CreatableItem(false)]
[NavigationItem(true, GroupName = "Config")]
[XafDisplayName("Globale Einstellungen")]
[ObjectCaptionFormat("Globale Einstellungen")]
public class GlobalConfig(Session session) : BaseObject(session)
{
    /// <summary>
    /// XPO calls this only for newly created objects, not for ones loaded from the database. It
    /// sets nothing beyond the base call, so the field initializers below are the only defaults a
    /// fresh record gets, for example when InitInstance creates the first row.
    /// </summary>
    public override void AfterConstruction()
    {
        base.AfterConstruction();
    }

    #region allgemein
    /// <summary>
    /// Backing field for the license name. Size(200) below limits the database column to 200
    /// characters, so longer values will not fit the column.
    /// </summary>
    private string _licenseName;
    [Size(200)]
    [XafDisplayName("Lizenz Name")]
    [ImmediatePostData]
    [DetailViewLayout(LayoutColumnPosition.Left, "Allgemein", 10)]
    public string LicenseName
    {
        get => _licenseName;
        // SetPropertyValue stores the value, marks the object as modified for the next commit and
        // raises the change notification. Every plain setting in this class follows this same
        // pattern. ImmediatePostData makes the editor post the value as soon as it changes, not
        // when focus leaves the field.
        set => SetPropertyValue(nameof(LicenseName), ref _licenseName, value);
    }

    /// <summary>
    /// Same pattern as LicenseName: a 200-character column whose edits are posted immediately.
    /// Nothing in this class validates the code. It is only stored here and read by other code.
    /// </summary>
    private string _licenseCode;
    [Size(200)]
    [XafDisplayName("Lizenzcode")]
    [ImmediatePostData]
    [DetailViewLayout(LayoutColumnPosition.Left, "Allgemein", 10)]
    public string LicenseCode
    {
        get => _licenseCode;
        set => SetPropertyValue(nameof(LicenseCode), ref _licenseCode, value);
    }


    /// <summary>
    /// Enum setting with no initializer, so a new record starts with the enum's zero value. Its
    /// choices are shown through the tooltip text only, and nothing in this class restricts them.
    /// </summary>
    private WinMessageType _winMessageType;
    [XafDisplayName("Meldungstyp")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Allgemein", 10)]
    [ModelDefault("ToolTip", "Verschiedene Meldungstypen.\n\nFür Serverinstallationen bitte bevorzugt 'Flyout' nutzen, da u.U. die anderen Meldungstypen nicht angezeigt werden können.")]
    [ModelDefault("ToolTipIconType", "Warning")]
    public WinMessageType WinMessageType
    {
        get => _winMessageType;
        set => SetPropertyValue(nameof(WinMessageType), ref _winMessageType, value);
    }

    /// <summary>
    /// This and the following general flags have no initializer and start as false on a new record.
    /// The class only stores them. The behaviour they switch is implemented by the code that reads
    /// Instance.
    /// </summary>
    private bool _autoRefreshDashboard;
    [XafDisplayName("Dashboard automatisch aktualisieren")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Allgemein", 10)]
    [ModelDefault("ToolTip", "Dashboard (insofern geöffnet) automatisch im Hintergrund aktualisieren, sobald Änderungen / Speicherungen stattfanden.\n\nDies kann u.U. zu Performanceeinbußen führen.")]
    [ModelDefault("ToolTipIconType", "Warning")]
    public bool AutoRefreshDashboard
    {
        get => _autoRefreshDashboard;
        set => SetPropertyValue(nameof(AutoRefreshDashboard), ref _autoRefreshDashboard, value);
    }

    private bool _deactivateEMailLetterTitle;
    [XafDisplayName("E-Mail Anrede ausschalten")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Allgemein", 10)]
    [ModelDefault("ToolTip", "Bei einer neuen E-Mail die Anrede nicht mehr setzen.")]
    [ModelDefault("ToolTipIconType", "Warning")]
    public bool DeactivateEMailLetterTitle
    {
        get => _deactivateEMailLetterTitle;
        set => SetPropertyValue(nameof(DeactivateEMailLetterTitle), ref _deactivateEMailLetterTitle, value);
    }

    private bool _hideEMailTemplates;
    [XafDisplayName("E-Mail Vorlagen ausblenden")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Allgemein", 10)]
    [ModelDefault("ToolTip", "Im E-Mail-Erstellungsdialog werden keine Vorlagen angezeigt und keine Vorlagen angewendet.")]
    [ModelDefault("ToolTipIconType", "Warning")]
    public bool HideEMailTemplates
    {
        get => _hideEMailTemplates;
        set => SetPropertyValue(nameof(HideEMailTemplates), ref _hideEMailTemplates, value);
    }

    /// <summary>
    /// Stored like the flags above. Its caption says it applies to all users, which fits the single
    /// shared record that Instance hands to every caller in the process.
    /// </summary>
    private bool _disableSpellchecker;
    [XafDisplayName("Rechtschreibprüfung ausschalten")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Allgemein", 10)]
    [ModelDefault("ToolTip", "Deaktiviert die Rechtschreibprüfung global für alle.")]
    [ModelDefault("ToolTipIconType", "Warning")]
    public bool DisableSpellchecker
    {
        get => _disableSpellchecker;
        set => SetPropertyValue(nameof(DisableSpellchecker), ref _disableSpellchecker, value);
    }


    /// <summary>
    /// Starts as false, so start and due dates are set for new tasks unless this is switched on.
    /// The tooltip names both dates.
    /// </summary>
    private bool _disableTaskDates;
    [XafDisplayName("Vorgangsdatumsstartwerte ausschalten")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Allgemein", 10)]
    [ModelDefault("ToolTip", "Deaktiviert das Setzen des Startdatums und des Fälligkeitsdatums für neue Vorgänge für alle.")]
    [ModelDefault("ToolTipIconType", "Warning")]
    public bool DisableTaskDates
    {
        get => _disableTaskDates;
        set => SetPropertyValue(nameof(DisableTaskDates), ref _disableTaskDates, value);
    }

    /// <summary>
    /// Persisted directly and false by default. Its new-document counterpart below is stored
    /// inverted instead. Keep the two in mind separately when changing either default.
    /// </summary>
    private bool _showFilePathOptions;
    [XafDisplayName("Dateidialog anzeigen für E-Mail, Drag & Drop, Datei-Import")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("ToolTip", "Gilt für neue E-Mail, Drag & Drop, Datei-Import und Datei hinzufügen.\n\n• Option an: Der Dateidialog erscheint immer.\n• Option aus: Der Dialog erscheint nur, wenn die Zuordnung unvollständig ist (ein Pflichtfeld der Vorgangsregeln fehlt, z. B. ein Index). Sonst wird die Datei ohne Rückfrage abgelegt.\n• Drag & Drop mit der rechten Maustaste: Der Dialog erscheint immer, auch bei ausgeschalteter Option und zusammen mit Shift, Strg oder Alt.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public bool ShowFilePathOptions
    {
        get => _showFilePathOptions;
        set => SetPropertyValue(nameof(ShowFilePathOptions), ref _showFilePathOptions, value);
    }

    /// <summary>
    /// Stored, hidden form of the new-document dialog setting. Browsable(false) keeps it out of the
    /// UI. The default false means ShowFilePathOptionsNewDocument reads as true, so a new record
    /// shows the dialog for new documents.
    /// </summary>
    private bool _hideFilePathOptionsNewDocument = false;
    [Browsable(false)]
    public bool HideFilePathOptionsNewDocument
    {
        get => _hideFilePathOptionsNewDocument;
        set
        {
            // SetPropertyValue returns true only when the value actually changed, so the extra
            // notification is skipped when the same value is assigned again.
            if (SetPropertyValue(nameof(HideFilePathOptionsNewDocument), ref _hideFilePathOptionsNewDocument, value))
            {
                // ShowFilePathOptionsNewDocument has no field of its own. Without this call, views
                // bound to it would keep showing the old value after
                // HideFilePathOptionsNewDocument changes.
                OnChanged(nameof(ShowFilePathOptionsNewDocument));
            }
        }
    }

    /// <summary>
    /// Not stored, so XPO creates no column for it. It only inverts HideFilePathOptionsNewDocument,
    /// which gives the UI a checkbox worded positively while the stored column keeps the inverted
    /// meaning.
    /// </summary>
    [NonPersistent]
    [XafDisplayName("Dateidialog anzeigen für \"Neues Dokument\" (Vorgang)")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("ToolTip", "Gilt für ein neues Dokument aus einer Vorlage im Vorgang.\n\n• Option an: Der Dateidialog erscheint immer.\n• Option aus: Der Dialog erscheint nur, wenn die Zuordnung aus dem Vorgang unvollständig ist (ein Pflichtfeld der Vorgangsregeln fehlt, z. B. ein Index). Sonst wird das Dokument ohne Rückfrage angelegt.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public bool ShowFilePathOptionsNewDocument
    {
        // Reads the stored field inverted: hidden false gives shown true.
        get => !_hideFilePathOptionsNewDocument;
        // Writes through the public HideFilePathOptionsNewDocument setter rather than the field,
        // so the change tracking and the OnChanged notification above also run when the UI edits
        // this property. Setting true stores false.
        set => HideFilePathOptionsNewDocument = !value;
    }

    /// <summary>
    /// Persisted flag, explicitly false by default. This class only stores it; which key state the
    /// tooltip refers to is checked by the code that reads it.
    /// </summary>
    private bool _moveToElledexEMail = false;
    [XafDisplayName("E-Mail(s) nach Zuordnung löschen")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("ToolTip", "E-Mails(s) automatisch nach der Ablage im Vorgang OHNE gedrückte SHIFT-Taste löschen (Gelöschte Elemente).")]
    [ModelDefault("ToolTipIconType", "Information")]
    public bool MoveToElledexEMail
    {
        get => _moveToElledexEMail;
        set => SetPropertyValue(nameof(MoveToElledexEMail), ref _moveToElledexEMail, value);
    }

    /// <summary>
    /// Enum without an initializer, so a new record gets the enum's zero value. The tooltip lists
    /// three choices: ask, keep encrypted, or decrypt.
    /// </summary>
    private EncryptedMailStorage _encryptedMailStorage;
    [XafDisplayName("Verschlüsselte E-Mails ablegen")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("ToolTip", "Wie eine verschlüsselte E-Mail im Vorgang abgelegt wird: nachfragen, verschlüsselt (Originalzustand, ohne Anhänge) oder entschlüsselt. Gilt für Drag & Drop, Import und gesendete E-Mails.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public EncryptedMailStorage EncryptedMailStorage
    {
        get => _encryptedMailStorage;
        set => SetPropertyValue(nameof(EncryptedMailStorage), ref _encryptedMailStorage, value);
    }

    /// <summary>
    /// False by default, so the completed flag is set after filing unless this is switched on. The
    /// inverted wording means true turns the action off.
    /// </summary>
    private bool _disableOlFlagComplete;
    [XafDisplayName("E-Mail(s) nicht markieren")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("ToolTip", "E-Mails(s) NICHT markieren nach Zuordnung. Die Outlook-Markierung \"Erledigt\" wird nicht gesetzt.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public bool DisableOlFlagComplete
    {
        get => _disableOlFlagComplete;
        set => SetPropertyValue(nameof(DisableOlFlagComplete), ref _disableOlFlagComplete, value);
    }

    /// <summary>
    /// File counterpart of MoveToElledexEMail. It is stored the same way and is false by default.
    /// </summary>
    private bool _moveToElledexFile = false;
    [XafDisplayName("Datei(en) nach Zuordnung löschen")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("ToolTip", "Datei(en) automatisch nach der Ablage im Vorgang OHNE gedrückte SHIFT-Taste löschen (Papierkorb).")]
    [ModelDefault("ToolTipIconType", "Information")]
    public bool MoveToElledexFile
    {
        get => _moveToElledexFile;
        set => SetPropertyValue(nameof(MoveToElledexFile), ref _moveToElledexFile, value);
    }

    /// <summary>
    /// False by default. The tooltip says spaces in stored file paths are replaced by underscores
    /// when this is on. The replacement itself happens in the code that builds the paths.
    /// </summary>
    private bool _documentReplaceSpacesInDocPath = false;
    [XafDisplayName("Dokumentenpfad Leerzeichen ersetzen")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("ToolTip", "Leerzeichen werden bei der Ablage von Dateie(en) automatisch durch '_' ersetzt")]
    [ModelDefault("ToolTipIconType", "Information")]
    public bool DocumentReplaceSpacesInDocPath
    {
        get => _documentReplaceSpacesInDocPath;
        set => SetPropertyValue(nameof(DocumentReplaceSpacesInDocPath), ref _documentReplaceSpacesInDocPath, value);
    }

    /// <summary>
    /// Enum-typed answer to whether files are deleted along with an entry. It has no initializer,
    /// so a new record starts at the enum's zero value.
    /// </summary>
    private MessageboxSelection _deleteFileIfEntryDeleted;
    [XafDisplayName("Eintrag löschen: Datei(en) löschen")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("ToolTip", "Datei(en) löschen, wenn ein Eintrag gelöscht wird?")]
    [ModelDefault("ToolTipIconType", "Information")]
    public MessageboxSelection DeleteFileIfEntryDeleted
    {
        get => _deleteFileIfEntryDeleted;
        set => SetPropertyValue(nameof(DeleteFileIfEntryDeleted), ref _deleteFileIfEntryDeleted, value);
    }

    /// <summary>
    /// Unlike the other enum settings, this one starts at Incoming rather than the enum's zero
    /// value, so a new record preselects that direction.
    /// </summary>
    private EntryDirection _filedropEntryDirection = EntryDirection.Incoming;
    [XafDisplayName("Filedrop Vorgang: Eintragrichtung")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("ToolTip", "Welche Vorgangseintragsrichtung soll vorausgewählt werden, bei einem Filedrop in den GEÖFFNETEN Vorgang")]
    [ModelDefault("ToolTipIconType", "Information")]
    public EntryDirection FiledropEntryDirection
    {
        get => _filedropEntryDirection;
        set => SetPropertyValue(nameof(FiledropEntryDirection), ref _filedropEntryDirection, value);
    }

    /// <summary>
    /// Path strings in this section use Size(400) for a 400-character column and RowCount 1 for a
    /// single-line editor. Nothing here checks that the path exists.
    /// </summary>
    private string _templateFolder;
    [Size(400)]
    [XafDisplayName("Pfad Vorlagen Ordner")]
    [ModelDefault("ToolTip", "Weitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Warning")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("RowCount", "1")]
    public string TemplateFolder
    {
        get => _templateFolder;
        set => SetPropertyValue(nameof(TemplateFolder), ref _templateFolder, value);
    }

    /// <summary>
    /// Same storage rules as TemplateFolder. It starts as null on a new record because it has no
    /// initializer.
    /// </summary>
    private string _loggingFolder;
    [Size(400)]
    [XafDisplayName("Pfad Logging Ordner")]
    [ModelDefault("ToolTip", "Weitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Warning")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("RowCount", "1")]
    public string LoggingFolder
    {
        get => _loggingFolder;
        set => SetPropertyValue(nameof(LoggingFolder), ref _loggingFolder, value);
    }

    /// <summary>
    /// Default template for the document directory. The braced names are placeholders filled by the
    /// code that builds paths, and the escaped backslashes are single separators in the stored
    /// value. The PredefinedValues entry repeats this default, so a user can pick it again after
    /// editing.
    /// </summary>
    private string _documentDirectoryPathFormat = "{RootPath}\\{Index1}\\{ContactDocumentPathName}\\{Index3}";
    [Size(400)]
    [XafDisplayName("Format Dateipfad")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Pfade, Dateiformate und Dateihandling", 20)]
    // Do not translate the following predefined-values:
    [ModelDefault("PredefinedValues", "{RootPath}\\{Index1}\\{ContactDocumentPathName}\\{Index3}")] // Do not translate the following value
    [ModelDefault("ToolTip", "Weitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Warning")]
    [ModelDefault("RowCount", "1")]
    public string DocumentDirectoryPathFormat
    {
        get => _documentDirectoryPathFormat;
        set => SetPropertyValue(nameof(DocumentDirectoryPathFormat), ref _documentDirectoryPathFormat, value);
    }

    /// <summary>
    /// Default file name is the document subject alone. The second predefined choice puts the date
    /// placeholder in front, and that date is formatted with DocumentFileNameDateFormat.
    /// </summary>
    private string _documentFileNameFormat = "{DocumentSubject}";
    [Size(400)]
    [XafDisplayName("Format Dateiname")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("PredefinedValues", "{DocumentSubject};{Date} {DocumentSubject}")]
    [ModelDefault("ToolTip", "Weitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Warning")]
    [ModelDefault("RowCount", "1")]
    public string DocumentFileNameFormat
    {
        get => _documentFileNameFormat;
        set => SetPropertyValue(nameof(DocumentFileNameFormat), ref _documentFileNameFormat, value);
    }

    /// <summary>
    /// Holds a .NET custom date format string, applied wherever the date placeholder is expanded.
    /// PredefinedValues only offers suggestions in the editor. Any string up to 400 characters can
    /// be stored, and the format is not checked here.
    /// </summary>
    private string _documentFileNameDateFormat = "yyyy-MM-dd";
    [Size(400)]
    [XafDisplayName("Format Dokument Datum")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("PredefinedValues", "yyyy-MM-dd;yy-MM-dd;dd-MM-yyyy;ddMMyyyy;yyyyMMdd;yyyy-MM-dd-hh-mm-ss")]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "Format der Datumswerten innerhalb des Dateinames.\n\n(Beispiel für 24.12.2024 16:15:00 : yyyy-MM-dd wird zu 2024-12-24 / yy-MM-dd wird zu 24-12-24 / yyyy-MM-dd-hh-mm-ss wird zu 2024-12-24-16-15-00)")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string DocumentFileNameDateFormat
    {
        get => _documentFileNameDateFormat;
        set => SetPropertyValue(nameof(DocumentFileNameDateFormat), ref _documentFileNameDateFormat, value);
    }

    /// <summary>
    /// Default is a criteria-language expression, not a placeholder template. It uses the trimmed
    /// CompanyName when one is present. Otherwise it joins the trimmed LastName and FirstName with
    /// a space. Example: CompanyName of two spaces, LastName A, FirstName B gives A B.
    /// </summary>
    private string _contactDocumentPathNameFormat = "Iif(IsNullOrEmpty(Trim(CompanyName)), Trim(concat(Trim(LastName),' ', Trim(FirstName))), Trim(CompanyName))";
    [Size(400)]
    [XafDisplayName("Format Dateiname Kontakt")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("ToolTip", "Weitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Warning")]
    // Do not translate the following predefined-values:
    [ModelDefault("PredefinedValues", "Iif(IsNullOrEmpty(Trim(CompanyName)), Trim(concat(Trim(LastName),' ', Trim(FirstName))), Trim(CompanyName))")]
    [ModelDefault("RowCount", "1")]
    public string ContactDocumentPathNameFormat
    {
        get => _contactDocumentPathNameFormat;
        set => SetPropertyValue(nameof(ContactDocumentPathNameFormat), ref _contactDocumentPathNameFormat, value);
    }

    /// <summary>
    /// Subject template with the same placeholder style as the file name format. Its default uses
    /// only the document subject.
    /// </summary>
    private string _eMailSubjectFormat = "{DocumentSubject}";
    [Size(400)]
    [XafDisplayName("Format E-Mail Betreff")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("ToolTip", "Weitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Warning")]
    [ModelDefault("PredefinedValues", "{DocumentSubject}")]
    [ModelDefault("RowCount", "1")]
    public string EMailSubjectFormat
    {
        get => _eMailSubjectFormat;
        set => SetPropertyValue(nameof(EMailSubjectFormat), ref _eMailSubjectFormat, value);
    }

    /// <summary>
    /// False by default, so replies keep their own subject unless this is switched on. RowCount has
    /// no visible effect on a checkbox.
    /// </summary>
    private bool _enableEMailSubjectFormatForReply;
    [XafDisplayName("Format E-Mail Betreff auch für Antworten")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("ToolTip", "Nutzt das 'Format E-Mail Betreff' auch für Antworten.")]
    [ModelDefault("ToolTipIconType", "Warning")]
    [ModelDefault("RowCount", "1")]
    public bool EnableEMailSubjectFormatForReply
    {
        get => _enableEMailSubjectFormatForReply;
        set => SetPropertyValue(nameof(EnableEMailSubjectFormatForReply), ref _enableEMailSubjectFormatForReply, value);
    }

    /// <summary>
    /// Plain string rather than an enum. The two predefined values are suggestions, and the code
    /// that formats user names decides what happens with any other text.
    /// </summary>
    private string _applicationUserDisplayFormat = "FirstNameLastName";
    [Size(400)]
    [XafDisplayName("Format Elledexbenutzer Anzeigename")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("PredefinedValues", "FirstNameLastName;LastNameFirstName")]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "Format des Anzeigenamens der Elledexbenutzer.")]
    [ModelDefault("ToolTipIconType", "Warning")]
    public string ApplicationUserDisplayFormat
    {
        get => _applicationUserDisplayFormat;
        set => SetPropertyValue(nameof(ApplicationUserDisplayFormat), ref _applicationUserDisplayFormat, value);
    }

    /// <summary>
    /// Holds only a file name from the e-mail template directory, as the tooltip requires. It is
    /// null by default, which leaves the signature unset.
    /// </summary>
    private string _eMailDefaultSignature;
    [Size(400)]
    [XafDisplayName("E-Mail Standardsignatur-Name")]
    [ModelDefault("ToolTip", "Aktuell NUR FÜR Entwurfs-E-Mails!\n\nEs ist nur der Dateiname aus dem E-Mail-Vorlagenverzeichnis anzugeben, die Vorlage darf in keinem Unterordner liegen.")]
    [ModelDefault("ToolTipIconType", "Warning")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Pfade, Dateiformate und Dateihandling", 20)]
    [ModelDefault("RowCount", "1")]
    public string EMailDefaultSignature
    {
        get => _eMailDefaultSignature;
        set => SetPropertyValue(nameof(EMailDefaultSignature), ref _eMailDefaultSignature, value);
    }

    /// <summary>
    /// The task-related flags are all explicitly false by default and placed in the Vorgang layout
    /// group. Each one turns on something that is otherwise off.
    /// </summary>
    private bool _sendStatusMails = false;
    [XafDisplayName("Statusmail versenden")]
    [ModelDefault("ToolTip", "Automatischer Versand einer Statusmail bei Vorgangsänderungen an bspw. neuen Zuständigen.")]
    [ModelDefault("ToolTipIconType", "Information")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Vorgang", 20)]
    public bool SendStatusMails
    {
        get => _sendStatusMails;
        set => SetPropertyValue(nameof(SendStatusMails), ref _sendStatusMails, value);
    }

    /// <summary>
    /// Narrows the content of status mails. The tooltip limits it to entries created today by the
    /// current user, so it matters only when SendStatusMails is on.
    /// </summary>
    private bool _sendStatusMailsOnlyChanges = false;
    [XafDisplayName("Statusmail nur Änderungen")]
    [ModelDefault("ToolTip", "Automatisch versendete Statusmails enthalten nur die heute vom aktuellen Benutzer angelegten Einträge.")]
    [ModelDefault("ToolTipIconType", "Information")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Vorgang", 20)]
    public bool SendStatusMailsOnlyChanges
    {
        get => _sendStatusMailsOnlyChanges;
        set => SetPropertyValue(nameof(SendStatusMailsOnlyChanges), ref _sendStatusMailsOnlyChanges, value);
    }

    /// <summary>
    /// Controls whether sent status mails are filed into the task. It is false by default.
    /// </summary>
    private bool _logStatusMails = false;
    [XafDisplayName("Statusmail loggen")]
    [ModelDefault("ToolTip", "Versendete Statusmails nach Versand im Vorgang ablegen.")]
    [ModelDefault("ToolTipIconType", "Information")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Vorgang", 20)]
    public bool LogStatusMails
    {
        get => _logStatusMails;
        set => SetPropertyValue(nameof(LogStatusMails), ref _logStatusMails, value);
    }

    /// <summary>
    /// False by default, so the timer starts only when the user starts it.
    /// </summary>
    private bool _timerAutoStart = false;
    [XafDisplayName("Timer immer starten")]
    [ModelDefault("ToolTip", "Timer beim Öffnen eines Vorgangs immer automatisch starten.")]
    [ModelDefault("ToolTipIconType", "Information")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Vorgang", 20)]
    public bool TimerAutoStart
    {
        get => _timerAutoStart;
        set => SetPropertyValue(nameof(TimerAutoStart), ref _timerAutoStart, value);
    }

    #region Due date blocker
    /// <summary>
    /// Due-date blocker settings sit in the right column of the Vorgang group. This flag picks
    /// blocking over red colouring once the full-capacity threshold is reached.
    /// </summary>
    private bool _dueDateBlockerBlockFullCapacity = false;
    [XafDisplayName("Fälligkeitsblocker: Bei Vollauslastung blocken")]
    [ModelDefault("ToolTip", "Fälligkeitsblocker: Bei Vollauslastung Datum blocken und anstelle von roter Einfärbung")]
    [ModelDefault("ToolTipIconType", "Information")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Vorgang", 20)]
    public bool DueDateBlockerBlockFullCapacity
    {
        get => _dueDateBlockerBlockFullCapacity;
        set => SetPropertyValue(nameof(DueDateBlockerBlockFullCapacity), ref _dueDateBlockerBlockFullCapacity, value);
    }

    /// <summary>
    /// Switches what the two thresholds below measure. Off, they are task counts. On, they are a
    /// percentage of target work time, as the tooltip states.
    /// </summary>
    private bool _dueDateBlockerUseTotalWorkTarget = false;
    [XafDisplayName("Fälligkeitsblocker: Sollzeit nutzen")]
    [ModelDefault("ToolTip", "Fälligkeitsblocker: Sollzeit der Vorgänge anstelle der Anzahlen nutzen. Für die Schwellenwerte gilt dann die prozentuale Auslastung")]
    [ModelDefault("ToolTipIconType", "Information")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Vorgang", 20)]
    public bool DueDateBlockerUseTotalWorkTarget
    {
        get => _dueDateBlockerUseTotalWorkTarget;
        set => SetPropertyValue(nameof(DueDateBlockerUseTotalWorkTarget), ref _dueDateBlockerUseTotalWorkTarget, value);
    }

    /// <summary>
    /// Ints without initializers, so both thresholds start at 0. This class has no rule that orders
    /// them or rejects negative values, so any int is stored as entered.
    /// </summary>
    private int _dueDateBlockerThresholdOrange;
    [XafDisplayName("Fälligkeitsblocker: Wert Orange")]
    [ModelDefault("ToolTip", "Fälligkeitsblocker: Schwellenwert oranger Einfärbung. Anzahl der Vorgänge bzw. prozentuale Auslastung (je nach Einstellung)")]
    [ModelDefault("ToolTipIconType", "Information")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Vorgang", 20)]
    public int DueDateBlockerThresholdOrange
    {
        get => _dueDateBlockerThresholdOrange;
        set => SetPropertyValue(nameof(DueDateBlockerThresholdOrange), ref _dueDateBlockerThresholdOrange, value);
    }

    /// <summary>
    /// Upper threshold for full capacity. It is read in the same unit as
    /// DueDateBlockerThresholdOrange, as chosen by DueDateBlockerUseTotalWorkTarget.
    /// </summary>
    private int _dueDateBlockerThresholdFullCapacity;
    [XafDisplayName("Fälligkeitsblocker: Wert Vollauslastung")]
    [ModelDefault("ToolTip", "Fälligkeitsblocker: Schwellenwert der Vollauslastung (rote Einfärbung oder Block). Anzahl der Vorgänge bzw. prozentuale Auslastung (je nach Einstellung)")]
    [ModelDefault("ToolTipIconType", "Information")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Vorgang", 20)]
    public int DueDateBlockerThresholdFullCapacity
    {
        get => _dueDateBlockerThresholdFullCapacity;
        set => SetPropertyValue(nameof(DueDateBlockerThresholdFullCapacity), ref _dueDateBlockerThresholdFullCapacity, value);
    }
    #endregion


    /// <summary>
    /// Keeps password login from staying disabled when neither alternative login method is on. It
    /// turns DisablePasswordAuthentication back to false in that case and leaves it alone
    /// otherwise. Example: Disable true, Windows true, EntraID false; switching Windows off leads
    /// here with both alternatives false, so Disable becomes false.
    /// </summary>
    private void CheckAuthentications()
    {
        if (DisablePasswordAuthentication && !UseEntraIDAuthentication && !UseWindowsAuthentication)
        {
            DisablePasswordAuthentication = false;
        }
    }
    /// <summary>
    /// Windows login flag, false by default. Its setter is one of the two places that run
    /// CheckAuthentications.
    /// </summary>
    private bool _useWindowsAuthentication = false;
    [XafDisplayName("Anmeldung mit Windows Active Directory")]
    [ModelDefault("ToolTip", "Weitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Information")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Authentifizierung", 100)]
    public bool UseWindowsAuthentication
    {
        get => _useWindowsAuthentication;
        set
        {
            // The new value is stored first so that CheckAuthentications sees it. Running the
            // check before this line would judge the old state.
            SetPropertyValue(nameof(UseWindowsAuthentication), ref _useWindowsAuthentication, value);
            // Runs on every assignment, even when SetPropertyValue found no change. It can
            // therefore change DisablePasswordAuthentication as a side effect of setting this
            // property.
            CheckAuthentications();
        }
    }

    /// <summary>
    /// Its own setter stores the value as given. The fallback to false is applied only when
    /// CheckAuthentications runs from the Windows and EntraID setters.
    /// </summary>
    private bool _disablePasswordAuthentication = false;
    [XafDisplayName("Anmeldung mit Password sperren")]
    [ModelDefault("ToolTip", "Bitte nur aktivieren, wenn Sie alternative Authenthifizierungsmethoden aktiviert und getestet haben\n\nWeitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Error")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Authentifizierung", 100)]
    public bool DisablePasswordAuthentication
    {
        get => _disablePasswordAuthentication;
        set => SetPropertyValue(nameof(DisablePasswordAuthentication), ref _disablePasswordAuthentication, value);
    }

    /// <summary>
    /// EntraID login flag, false by default. Like UseWindowsAuthentication, it feeds both
    /// CheckAuthentications and CheckApplicationUserNoAutoLogin.
    /// </summary>
    private bool _useEntraIDAuthentication = false;
    [XafDisplayName("Anmeldung mit EntraID (Azure AD)")]
    [ModelDefault("ToolTip", "Weitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Information")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Authentifizierung", 100)]
    public bool UseEntraIDAuthentication
    {
        get => _useEntraIDAuthentication;
        set
        {
            // Same order as the Windows setter: store the new value, then check, so the check sees
            // the updated flag.
            SetPropertyValue(nameof(UseEntraIDAuthentication), ref _useEntraIDAuthentication, value);
            CheckAuthentications();
        }
    }

    /// <summary>
    /// The EntraID connection values are plain strings that are null by default. This instance
    /// value allows 200 characters, and the two IDs below allow 100 each.
    /// </summary>
    private string _entraIDInstance;
    [XafDisplayName("Instanz")]
    [ModelDefault("ToolTip", "Weitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Information")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Authentifizierung", 100)]
    [Size(200)]
    public string EntraIDInstance
    {
        get => _entraIDInstance;
        set => SetPropertyValue(nameof(EntraIDInstance), ref _entraIDInstance, value);
    }


    /// <summary>
    /// Client ID stored as entered. Nothing here checks its format.
    /// </summary>
    private string _entraIDClientId;
    [XafDisplayName("Anwendungs-ID (Client)")]
    [ModelDefault("ToolTip", "Weitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Information")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Authentifizierung", 100)]
    [Size(100)]
    public string EntraIDClientId
    {
        get => _entraIDClientId;
        set => SetPropertyValue(nameof(EntraIDClientId), ref _entraIDClientId, value);
    }

    /// <summary>
    /// Tenant ID, stored the same way as the client ID.
    /// </summary>
    private string _entraIDTenantId;
    [XafDisplayName("Verzeichnis-ID (Mandant)")]
    [ModelDefault("ToolTip", "Weitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Information")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Authentifizierung", 100)]
    [Size(100)]
    public string EntraIDTenantId
    {
        get => _entraIDTenantId;
        set => SetPropertyValue(nameof(EntraIDTenantId), ref _entraIDTenantId, value);
    }

    /// <summary>
    /// Global switch for the Outlook calendar sync, false by default. It sits in the authentication
    /// group of the layout.
    /// </summary>
    private bool _enableOutlookCalendarSync = false;
    [XafDisplayName("Outlook Kalender-Synchronisation einschalten")]
    [ModelDefault("ToolTip", "Aktiviert die Kalendersynchronisation für Outlook global für alle Benutzer.\n\nBitte beachten Sie die erforderlichen Berechtigungen,\n\nda andernfalls jeder Zugriff auf persönliche Termine erhält\n\n(es wird 'nur' der Betreff synchronisiert.)")]
    [ModelDefault("ToolTipIconType", "Warning")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Authentifizierung", 100)]
    public bool EnableOutlookCalendarSync
    {
        get => _enableOutlookCalendarSync;
        set => SetPropertyValue(nameof(EnableOutlookCalendarSync), ref _enableOutlookCalendarSync, value);
    }

    /// <summary>
    /// Inverted wording: true turns the O365 sync off. The tooltip says the Outlook sync still
    /// applies if it is enabled.
    /// </summary>
    private bool _disableO365CalenderSync = false;
    [XafDisplayName("Kalender-Synchronisation (O365) ausschalten")]
    [ModelDefault("ToolTip", "Deaktiviert die Kalendersynchronisation für Office 365 global für alle Benutzer.\n\nDie Outlook‑Kalendersynchronisation greift automatisch, sofern sie aktiviert ist.")]
    [ModelDefault("ToolTipIconType", "Warning")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Authentifizierung", 100)]
    public bool DisableO365CalenderSync
    {
        get => _disableO365CalenderSync;
        set => SetPropertyValue(nameof(DisableO365CalenderSync), ref _disableO365CalenderSync, value);
    }
    #endregion

    #region VoIP
    /// <summary>
    /// Default protocol is callto, and tel is the other predefined choice. The tooltip ties it to
    /// UseTAPIProtocol: with TAPI on, a filled protocol wins, and an empty one makes TAPI dial.
    /// </summary>
    private string _callProtocol = "callto";
    [Size(400)]
    [XafDisplayName("Anruf-Protokoll")]
    [DetailViewLayout(LayoutColumnPosition.Left, "ElledexPhone", 200)]
    [ModelDefault("PredefinedValues", "callto;tel")]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "Windows-Protokoll für ausgehende Anrufe.\n\nHinweis:\n- Wenn TAPI aktiviert ist und hier ein Protokoll eingetragen ist, wird dieses verwendet.\n- Wenn TAPI aktiviert ist und dieses Feld leer bleibt, wird TAPI genutzt.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string CallProtocol
    {
        get => _callProtocol;
        set => SetPropertyValue(nameof(CallProtocol), ref _callProtocol, value);
    }

    /// <summary>
    /// The backing field and the property differ in the casing of TAPI. nameof uses the property
    /// name, so change notifications carry UseTAPIProtocol.
    /// </summary>
    private bool _useTapiProtocol = false;
    [XafDisplayName("Anruf-TAPI nutzen")]
    [DetailViewLayout(LayoutColumnPosition.Left, "ElledexPhone", 200)]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "TAPI-Protokoll aktivieren.\n\nHinweis:\n- Wenn 'Anruf-Protokoll' eingetragen ist, wird dieses für ausgehende Anrufe verwendet.\n- Wenn 'Anruf-Protokoll' leer ist, wird TAPI für die ausgehende Wahl genutzt.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public bool UseTAPIProtocol
    {
        get => _useTapiProtocol;
        set => SetPropertyValue(nameof(UseTAPIProtocol), ref _useTapiProtocol, value);
    }

    /// <summary>
    /// The three prefix strings have no initializer and are null on a new record. They are applied
    /// to phone numbers by other code, not here.
    /// </summary>
    private string _phoneAddPrefix;
    [XafDisplayName("Präfix hinzufügen")]
    [DetailViewLayout(LayoutColumnPosition.Right, "ElledexPhone", 200)]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "Fügt der von der Telefonanlage signalisierten Rufnummer ein Präfix hinzu.\n\nBeispiel:\nTK signalisiert: 493012345678\nBenötigt für Nummernsuche: 00493012345678\n\nDiese Option ergänzt automatisch das definierte Präfix, damit Kontakte korrekt ermittelt werden können.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string PhoneAddPrefix
    {
        get => _phoneAddPrefix;
        set => SetPropertyValue(nameof(PhoneAddPrefix), ref _phoneAddPrefix, value);
    }

    /// <summary>
    /// Removes a leading prefix from incoming numbers before the contact lookup, going by the
    /// tooltip's example.
    /// </summary>
    private string _phoneRemovePrefix;
    [XafDisplayName("Präfix entfernen")]
    [DetailViewLayout(LayoutColumnPosition.Right, "ElledexPhone", 200)]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "Entfernt ein unerwünschtes führendes Präfix aus der von der Telefonanlage signalisierten Rufnummer.\n\nBeispiel:\nTK signalisiert: =000493012345678\nBenötigt für Nummernsuche: 00493012345678\n\nDiese Option ergänzt automatisch das definierte Präfix, damit Kontakte korrekt ermittelt werden können.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string PhoneRemovePrefix
    {
        get => _phoneRemovePrefix;
        set => SetPropertyValue(nameof(PhoneRemovePrefix), ref _phoneRemovePrefix, value);
    }

    /// <summary>
    /// Applies only to outgoing calls. It is added in front of the dialled number when filled.
    /// </summary>
    private string _phoneDialOutPrefix;
    [XafDisplayName("Amtskennziffer hinzufügen")]
    [DetailViewLayout(LayoutColumnPosition.Right, "ElledexPhone", 200)]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "Fügt bei ausgehenden Anrufen automatisch eine Amtskennziffer (z.\u202FB. '0') vor der zu wählenden Rufnummer ein, sofern die Telefonanlage dies erfordert.\n\nBeispiel:\nGewählt:        03012345678\nTK benötigt:    003012345678\n\nDiese Option wirkt ausschließlich bei ausgehenden Wahlvorgängen.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string PhoneDialOutPrefix
    {
        get => _phoneDialOutPrefix;
        set => SetPropertyValue(nameof(PhoneDialOutPrefix), ref _phoneDialOutPrefix, value);
    }

    /// <summary>
    /// False by default, so repeated calls from the same number are merged only within the same
    /// user.
    /// </summary>
    private bool _phoneQueueMergeAcrossUsers = false;
    [XafDisplayName("Warteschleifenfunktion")]
    [DetailViewLayout(LayoutColumnPosition.Right, "ElledexPhone", 200)]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "Wiederholte eingehende Anrufe derselben Nummer werden zu einem Eintrag zusammengefasst, auch über mehrere Benutzer hinweg.\n\nIst die Option aus, gilt die Zusammenfassung nur innerhalb des eigenen Benutzers.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public bool PhoneQueueMergeAcrossUsers
    {
        get => _phoneQueueMergeAcrossUsers;
        set => SetPropertyValue(nameof(PhoneQueueMergeAcrossUsers), ref _phoneQueueMergeAcrossUsers, value);
    }
    #endregion

    #region Extern
    /// <summary>
    /// Size(-1) makes the column unlimited in XPO, so these Process.Start configurations have no
    /// length cap. The format they use is defined by the code that reads them.
    /// </summary>
    private string _processStartConfigContact;
    [Size(-1)]
    [XafDisplayName("Process.Start-Knopf (Kontakt)")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Extern", 200)]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "Konfiguration für den 'Process.Start'-Knopf für den Kontakt.\n\nWeitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string ProcessStartConfigContact
    {
        get => _processStartConfigContact;
        set => SetPropertyValue(nameof(ProcessStartConfigContact), ref _processStartConfigContact, value);
    }

    /// <summary>
    /// Task counterpart of ProcessStartConfigContact, with the same unlimited column.
    /// </summary>
    private string _processStartConfigTask;
    [Size(-1)]
    [XafDisplayName("Process.Start-Knopf (Vorgang)")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Extern", 200)]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "Konfiguration für den Process.Start-Knopf für den Vorgang.\n\nWeitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string ProcessStartConfigTask
    {
        get => _processStartConfigTask;
        set => SetPropertyValue(nameof(ProcessStartConfigTask), ref _processStartConfigTask, value);
    }

    /// <summary>
    /// Several folder paths kept in one unlimited string, separated by semicolons per the tooltip.
    /// Splitting them is left to the reader of the setting.
    /// </summary>
    private string _fileImportFolders;
    [Size(-1)]
    [XafDisplayName("Weitere File Import Ordner")]
    [DetailViewLayout(LayoutColumnPosition.Left, "Extern", 200)]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "Geben Sie semikolongetrennt weitere Pfade zu Importordnern ein.\n\nWeitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string FileImportFolders
    {
        get => _fileImportFolders;
        set => SetPropertyValue(nameof(FileImportFolders), ref _fileImportFolders, value);
    }

    /// <summary>
    /// The API keys are plain string properties without Size, so XPO's default string length
    /// applies. They are null until entered.
    /// </summary>
    private string _deeplAPIKey;
    [XafDisplayName("Deepl: API-Key")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Extern", 200)]
    [ModelDefault("ToolTip", "Deepl APIKey. Erforderlich für die Nutzung der Deepl-Write / -Übersetzungsfunktionen\n\nWeitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string DeeplAPIKey
    {
        get => _deeplAPIKey;
        set => SetPropertyValue(nameof(DeeplAPIKey), ref _deeplAPIKey, value);
    }

    private string _lexwareAPIKey;
    [XafDisplayName("Lexware: API-Key")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Extern", 200)]
    [ModelDefault("ToolTip", "Erforderlich für die Nutzung der Lexware-Anbindung\n\nWeitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string LexwareAPIKey
    {
        get => _lexwareAPIKey;
        set => SetPropertyValue(nameof(LexwareAPIKey), ref _lexwareAPIKey, value);
    }

    /// <summary>
    /// Decides what happens when master data is missing. On, the missing data is created; off, the
    /// process is aborted, as the tooltip states. It is false by default.
    /// </summary>
    private bool _lexwareCreateMasterData;
    [XafDisplayName("Lexware: Stammdaten anlegen")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Extern", 200)]
    [ModelDefault("ToolTip",
        "Es werden automatisch fehlende Stammdaten (Kontakte und Artikel) angelegt wenn nicht vorhanden.\n\n" +
        "Wenn deaktiviert, wird bei fehlenden Stammdaten abgebrochen!\n\n" +
        "Weitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Information")]
    public bool LexwareCreateMasterData
    {
        get => _lexwareCreateMasterData;
        set => SetPropertyValue(nameof(LexwareCreateMasterData), ref _lexwareCreateMasterData, value);
    }

    /// <summary>
    /// False by default. On, the invoice lists the subjects of the individual activities.
    /// </summary>
    private bool _lexwareFillDescriptions;
    [XafDisplayName("Lexware: Beschreibungen anzeigen")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Extern", 200)]
    [ModelDefault("ToolTip", "In der Rechnung werden die Betreffs der einzelnen Tätigkeiten aufgelistet.\n\nWeitere Informationen im Handbuch")]
    [ModelDefault("ToolTipIconType", "Information")]
    public bool LexwareFillDescriptions
    {
        get => _lexwareFillDescriptions;
        set => SetPropertyValue(nameof(LexwareFillDescriptions), ref _lexwareFillDescriptions, value);
    }

    /// <summary>
    /// Defaults to openai. Size(20) keeps the column short, which fits the two predefined names.
    /// The tooltip says changes apply only after a restart.
    /// </summary>
    private string _aiProvider = "openai";
    [Size(20)]
    [XafDisplayName("KI: Anbieter")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Extern", 200)]
    [ModelDefault("PredefinedValues", "openai;anthropic")]
    [ModelDefault("ToolTip", "openai (auch für Ollama, LM Studio, vLLM, Azure OpenAI über den Endpunkt) oder anthropic.\n\nÄnderungen gelten nach einem Neustart.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string AiProvider
    {
        get => _aiProvider;
        set => SetPropertyValue(nameof(AiProvider), ref _aiProvider, value);
    }

    /// <summary>
    /// Null by default. The tooltip treats an empty model as AI being turned off.
    /// </summary>
    private string _aiModel;
    [Size(100)]
    [XafDisplayName("KI: Modell")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Extern", 200)]
    [ModelDefault("ToolTip", "Modellname, z. B. claude-sonnet-5-5 oder gpt-4o-mini. Leer = KI deaktiviert.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string AiModel
    {
        get => _aiModel;
        set => SetPropertyValue(nameof(AiModel), ref _aiModel, value);
    }

    /// <summary>
    /// Optional address of an OpenAI-compatible server. It is null by default.
    /// </summary>
    private string _aiEndpoint;
    [Size(400)]
    [XafDisplayName("KI: Endpunkt")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Extern", 200)]
    [ModelDefault("ToolTip", "Optional. Adresse eines OpenAI-kompatiblen Servers, z. B. http://localhost:11434/v1 für Ollama.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string AiEndpoint
    {
        get => _aiEndpoint;
        set => SetPropertyValue(nameof(AiEndpoint), ref _aiEndpoint, value);
    }

    /// <summary>
    /// Stored like the other keys, with a 400-character column. It can stay empty for local
    /// servers.
    /// </summary>
    private string _aiApiKey;
    [Size(400)]
    [XafDisplayName("KI: API-Key")]
    [DetailViewLayout(LayoutColumnPosition.Right, "Extern", 200)]
    [ModelDefault("ToolTip", "API-Key des KI-Anbieters. Für lokale Server (Ollama) nicht nötig.")]
    [ModelDefault("ToolTipIconType", "Information")]
    public string AiApiKey
    {
        get => _aiApiKey;
        set => SetPropertyValue(nameof(AiApiKey), ref _aiApiKey, value);
    }
    #endregion

    #region Hidden
    /// <summary>
    /// VisibleInDetailView(false) hides these from the detail view only. They are still persisted
    /// and can be set by code or other views.
    /// </summary>
    private string _selectlineProcessStartExe;
    [Size(400)]
    [XafDisplayName("Selectline Startpfad")]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "Veränderungen können zur Systeminstabilität führen!")]
    [ModelDefault("ToolTipIconType", "Warning")]
    [VisibleInDetailView(false)]
    public string SelectlineProcessStartExe
    {
        get => _selectlineProcessStartExe;
        set => SetPropertyValue(nameof(SelectlineProcessStartExe), ref _selectlineProcessStartExe, value);
    }

    private string _selectlineExportFolderPath;
    [Size(400)]
    [XafDisplayName("Selectline Exportpfad")]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "Veränderungen können zur Systeminstabilität führen!")]
    [ModelDefault("ToolTipIconType", "Warning")]
    [VisibleInDetailView(false)]
    public string SelectlineExportFolderPath
    {
        get => _selectlineExportFolderPath;
        set => SetPropertyValue(nameof(SelectlineExportFolderPath), ref _selectlineExportFolderPath, value);
    }

    private string _connectionStringContactImporter;
    [Size(400)]
    [XafDisplayName("Verbindungszeichenfolge für Kontakte-Import")]
    [ModelDefault("RowCount", "1")]
    [ModelDefault("ToolTip", "Veränderungen können zur Systeminstabilität führen!")]
    [ModelDefault("ToolTipIconType", "Warning")]
    [VisibleInDetailView(false)]
    public string ConnectionStringContactImporter
    {
        get => _connectionStringContactImporter;
        set => SetPropertyValue(nameof(ConnectionStringContactImporter), ref _connectionStringContactImporter, value);
    }

    /// <summary>
    /// Browsable(false) hides this one from all views, unlike the other hidden settings. Its
    /// RowCount of 5 only matters if a view shows it anyway.
    /// </summary>
    private string _dynamicModules;
    [Size(-1)]
    [XafDisplayName("DynamicModules")]
    [ModelDefault("RowCount", "5")]
    [ModelDefault("ToolTip", "Veränderungen können zur Systeminstabilität führen!")]
    [ModelDefault("ToolTipIconType", "Warning")]
    [Browsable(false)]
    public string DynamicModules
    {
        get => _dynamicModules;
        set => SetPropertyValue(nameof(DynamicModules), ref _dynamicModules, value);
    }
    #endregion

    #region Non-persistent
    /// <summary>
    /// Computed on every read and never stored, and excluded from search. XOR makes it true only
    /// when exactly one alternative login method is on. Disable true with Windows true and EntraID
    /// false gives true. With both methods on, it gives false.
    /// </summary>
    [SearchMemberOptions(SearchMemberMode.Exclude)]
    [VisibleInDetailView(false)]
    [XafDisplayName("Prüfung 'NoAutoLogin' aktiv")]
    public bool CheckApplicationUserNoAutoLogin => DisablePasswordAuthentication && (UseEntraIDAuthentication ^ UseWindowsAuthentication);
    #endregion

    #region Singleton
    /// <summary>
    /// Guards the lazy creation of the cached instance, so concurrent first calls run InitInstance
    /// once.
    /// </summary>
    private static readonly Lock _lockObj = new();
    /// <summary>
    /// Process-wide cache shared by every caller of Instance until Reset clears it.
    /// </summary>
    private static GlobalConfig _instance;
    public static GlobalConfig Instance
    {
        get
        {
            // During an import no config is loaded and null is returned without touching the
            // cache, so callers must handle null in that phase.
            if (BaseObjects.CUBaseObject.IsImportActive)
            {
                return null;
            }
            // EnterScope returns a scope that releases the lock when the using block ends,
            // including on early return or exception.
            using (_lockObj.EnterScope())
            {
                // Checking the cache inside the lock means a thread that waited for the lock
                // reuses the instance another thread just built.
                if (_instance != null) { return _instance; }
                // If InitInstance throws, _instance stays null and the next call tries again.
                _instance = InitInstance();
                return _instance;
            }
        }
    }

    /// <summary>
    /// Builds a short-lived XPO stack just for this class: a provider from the module's connection
    /// string, a dictionary, a data layer and a unit of work. It returns the first GlobalConfig
    /// row, or creates and commits one when the table is empty.
    /// </summary>
    private static GlobalConfig InitInstance()
    {
        // The connection string is held in secure form and converted to plain text here.
        // SchemaOnly lets XPO create missing tables and columns but not the database itself.
        var provider = XpoDefault.GetConnectionProvider(
                    StringConverter.ToUnsecureString(ElledexModule.CS),
                    AutoCreateOption.SchemaOnly);

        // The dictionary collects metadata only for GlobalConfig, so this data layer works with
        // this class only.
        var dict = new ReflectionDictionary();
        dict.CollectClassInfos(typeof(GlobalConfig));
        // A separate SimpleDataLayer over that dictionary. The object returned by Instance belongs
        // to this session, not to an XAF object space.
        using var dataLayer = new SimpleDataLayer(dict, provider);

        // Loading, and creating when needed, all happen in this one unit of work.
        using var uow = new UnitOfWork(dataLayer);

        GlobalConfig config;
        try
        {
            // Brings the table in line with the current properties before reading, so newly added
            // settings have columns when the row is loaded.
            uow.UpdateSchema(typeof(GlobalConfig));
            // No sort is given, so this is simply the first row the database returns. The
            // ObjectExists rule on the class refuses saving a second config, so one row is the
            // expected case.
            config = uow.Query<GlobalConfig>().FirstOrDefault();
            if (config != null)
            {
                return config;
            }
        }
        catch
        {
            // If updating or querying throws, the schema update and the query are tried once more,
            // and a fresh record is created only if no record exists. A second
            // failure here is not caught and reaches the caller of Instance.
            uow.UpdateSchema(typeof(GlobalConfig));
            config = uow.Query<GlobalConfig>().FirstOrDefault();
            if (config != null)
            {
                return config;
            }
        }


        // Neu anlegen

        config = new GlobalConfig(uow);
        // A new object gets the field initializer defaults, for example FiledropEntryDirection
        // Incoming and CallProtocol callto. Committing inserts it, so the next load finds it.
        uow.CommitChanges();
        return config;

    }
    #endregion

    /// <summary>
    /// Drops the cached instance, so the next Instance call reads the row from the database again
    /// through InitInstance. It does not take the lock that Instance uses.
    /// </summary>
    public static void Reset()
    {
        _instance = null;
    }
}
