/*
 * Adds a detail-view action for a single Contact that sends clipboard text to an external
 * command-line predictor and turns the labelled entities it returns into contact data. On
 * activation the controller checks a network folder and, once per process, copies its whole tree
 * into a per-user local folder in the background, keeping the action disabled until that copy
 * ends. Executing the action writes the clipboard text to a temp JSON file, runs the local
 * executable with input and output paths, and deserializes the output into ImpressumAIResult.
 * ContactBlockBuilder groups the entities into scored ContactBlock objects from keywords in the
 * preceding text, and ToContactResult ranks them into ContactEntry records. The entry at index 0
 * updates the current contact, and each later kept entry opens as a new unsaved contact.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers;

public partial class ContactImportTestKIController
    : BusinessObjectDetailViewController<Contact>
{
    /// <summary>
    /// Source folder on the network share; whether it exists decides if the action is active at
    /// all, and its full tree is mirrored into LocalRuntimeFolder.
    /// </summary>
    private const string NetworkRuntimeFolder =
        @"\\fileserver.example\s\Install\Elledex-XAF\Intern\Tester-KI-Test";

    /// <summary>
    /// Per-user target under the roaming application-data folder; the executable is started from
    /// this copy, and the folder is also the process working directory.
    /// </summary>
    private static readonly string LocalRuntimeFolder =
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            @"Beispielsoft\Elledex.Win\Tester-KI-Test");

    /// <summary>
    /// Looked up in the runtime_exe subfolder of the local copy, not on the share.
    /// </summary>
    private const string RuntimeExeName =
        "impressum_predict_cli.exe";

    /// <summary>
    /// CopyLock and CopyTask are static, so every controller instance in the process shares them;
    /// the lock ensures only one copy task is created even when several detail views activate
    /// together.
    /// </summary>
    private static readonly object CopyLock = new();
    /// <summary>
    /// Stays null until an activation finds the share; once set it is never cleared, so the mirror
    /// is copied at most once per process and later activations only wait on it.
    /// </summary>
    private static Task? CopyTask;

    private SimpleAction ContactImportTestKI;

    public ContactImportTestKIController()
    {
        // RequireSingleObject means the action is only available with exactly one Contact
        // selected.
        ContactImportTestKI =
            new SimpleAction(
                this,
                this.GetActionID(nameof(ContactImportTestKI)),
                PredefinedCategory.View)
            {
                Caption =
                    "Aus Zwischenablage (KI) aktualisieren",

                ImageName =
                    "glyph_mail",

                SelectionDependencyType =
                    SelectionDependencyType.RequireSingleObject,

                ToolTip =
                    "Mal sehen was da kommt ..."
            };

        ContactImportTestKI.Execute +=
            new SimpleActionExecuteEventHandler(
                ContactImportTestKI_Execute);
    }

    protected override void OnActivated()
    {
        base.OnActivated();

        try
        {
            // The "Netzwerk" key of Active hides the action when the share is missing, and any
            // exception from the check is treated the same as a missing share.
            ContactImportTestKI.Active["Netzwerk"] =
                Directory.Exists(NetworkRuntimeFolder);
        }
        catch
        {
            ContactImportTestKI.Active["Netzwerk"] =
                false;

            // Returning here skips the copy, so no task is stored while the share is unreachable
            // and a later activation can still start one.
            return;
        }

        lock (CopyLock)
        {
            if (CopyTask == null)
            {
                // The "copy" key keeps the action disabled until the local mirror is in place; it
                // is separate from the "busy" key used while executing, and both must be true for
                // the action to be enabled.
                ContactImportTestKI.Enabled["copy"] =
                    false;

                CopyTask =
                    Task.Run(() =>
                    {
                        // Folders are created before any file is copied, so every target directory
                        // exists when File.Copy writes into it.
                        Directory.CreateDirectory(
                            LocalRuntimeFolder);

                        foreach (var dir in
                            Directory.GetDirectories(
                                NetworkRuntimeFolder,
                                    "*",
                                    SearchOption.AllDirectories))
                        {
                            // Each local path is built by replacing the share prefix with
                            // LocalRuntimeFolder, so the relative layout is kept, e.g. the share's
                            // runtime_exe subfolder becomes runtime_exe under the local folder.
                            Directory.CreateDirectory(
                                dir.Replace(
                                    NetworkRuntimeFolder,
                                    LocalRuntimeFolder));
                        }

                        foreach (var file in
                            Directory.GetFiles(
                                NetworkRuntimeFolder,
                                    "*",
                                    SearchOption.AllDirectories))
                        {
                            var target =
                                file.Replace(
                                    NetworkRuntimeFolder,
                                    LocalRuntimeFolder);

                            // Overwrite is true, so files already present from an earlier process
                            // run are replaced by the share's current versions.
                            File.Copy(
                                file,
                                target,
                                true);
                        }
                    })
                    .ContinueWith(_ =>
                    {
                        // The continuation runs whether the copy finished or threw, and on the
                        // synchronization context captured during OnActivated, so the Enabled
                        // change happens on the UI thread.
                        ContactImportTestKI.Enabled["copy"] = true;
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            else
            {
                // A later controller instance disables its own action and re-enables it when the
                // shared task completes; if the task has already completed, the continuation is
                // scheduled right away.
                ContactImportTestKI.Enabled["copy"] = false;

                CopyTask.ContinueWith(_ =>
                {
                    ContactImportTestKI.Enabled["copy"] = true;
                },
                TaskScheduler.FromCurrentSynchronizationContext());
            }
        }
    }

    /// <summary>
    /// async void because it is an event handler; nothing here catches exceptions, so any error
    /// leaves the handler after the finally block has reset the busy flag.
    /// </summary>
    private async void ContactImportTestKI_Execute(
        object sender,
        SimpleActionExecuteEventArgs e)
    {
        // Disabling under the "busy" key prevents a second run while this one is awaiting the
        // external process.
        ContactImportTestKI.Enabled["busy"] = false;

        Application.ShowToastMsg(
            "Arbeite …");

        try
        {
            var clipboardText =
                Clipboard.GetText();

            // An empty or whitespace-only clipboard aborts before any file is written or process
            // started.
            if (clipboardText.IsEmptyOrWhiteSpace())
                throw new InvalidOperationException(
                    "Zwischenablage ist leer.");

            var exePath =
                Path.Combine(
                    LocalRuntimeFolder,
                    "runtime_exe",
                    RuntimeExeName);

            // This check also fails while the background copy has not yet produced the file,
            // because the path points into the local mirror.
            if (!File.Exists(exePath))
                throw new FileNotFoundException(
                    "Runtime-EXE fehlt.",
                    exePath);

            // Temporäre JSON-Dateien erzeugen
            var tempFolder =
                Path.Combine(
                    Path.GetTempPath(),
                    "ImpressumAI");

            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(tempFolder);

            // The "N" format gives 32 hex digits without hyphens; the GUID makes the input and
            // output names unique per run, so overlapping runs never share files.
            var requestId =
                Guid.NewGuid()
                    .ToString("N");

            var inputPath =
                Path.Combine(
                    tempFolder,
                    $"input_{requestId}.json");

            var outputPath =
                Path.Combine(
                    tempFolder,
                    $"output_{requestId}.json");

            // The predictor input is a single JSON object whose "text" property holds the raw
            // clipboard text.
            var inputJson =
                JsonSerializer.Serialize(
                    new
                    {
                        text = clipboardText
                    },
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

            // UTF-8 without a byte order mark, so the file begins directly with the JSON text.
            await File.WriteAllTextAsync(
                inputPath,
                inputJson,
                new UTF8Encoding(false));

            // Runtime starten
            var psi =
                new ProcessStartInfo
                {
                    FileName = exePath,

                    Arguments =
                        $"predict " +
                        $"--input-json \"{inputPath}\" " +
                        $"--output-json \"{outputPath}\"",

                    WorkingDirectory =
                        LocalRuntimeFolder,

                    UseShellExecute = false,

                    RedirectStandardOutput = true,

                    RedirectStandardError = true,

                    CreateNoWindow = true,

                    StandardOutputEncoding =
                        Encoding.UTF8,

                    StandardErrorEncoding =
                        Encoding.UTF8
                };

            // Process.Start may return null, which is turned into an error here.
            using var process =
                Process.Start(psi)
                ?? throw new InvalidOperationException(
                    "Runtime konnte nicht gestartet werden.");

            // Both streams are read concurrently before waiting for exit; reading one at a time,
            // or waiting first, could block if the child fills the other pipe's buffer.
            var stdoutTask =
                process
                    .StandardOutput
                    .ReadToEndAsync();

            var stderrTask =
                process
                    .StandardError
                    .ReadToEndAsync();

            var stdout =
                await stdoutTask;

            var stderr =
                await stderrTask;

            await process.WaitForExitAsync();

            // A nonzero exit code raises an error whose message holds stderr followed by stdout.
            if (process.ExitCode != 0)
                throw new InvalidOperationException(
                   "Runtime-Fehler:\n" +
                   stderr +
                   "\n" +
                   stdout);

            // A zero exit code without an output file is still treated as a failure.
            if (!File.Exists(outputPath))
                throw new FileNotFoundException(
                    "output.json fehlt.",
                    outputPath);

            var jsonText =
                await File.ReadAllTextAsync(
                    outputPath,
                    Encoding.UTF8);

            // Finales Ergebnis lesen
            var result =
                JsonSerializer.Deserialize
                <ImpressumAIResult>(jsonText);

            // A null result or missing final_entities aborts; of the result's fields only
            // final_entities and unmatched_text are used further.
            if (result?.final_entities == null)
                throw new Exception(
                    "Keine Entities gefunden.");

            // Entities without text or label are dropped and the rest sorted by start offset,
            // because BuildBlocks walks them in text order to measure gaps and track the current
            // block.
            var ai_entities =
                result.final_entities
                    .Where(n =>
                        n.text.IsNotEmptyOrWhiteSpace() &&
                        n.label.IsNotEmptyOrWhiteSpace())
                    .OrderBy(o => o.start)
                    .ToList();

            var blocks =
                ContactBlockBuilder.BuildBlocks(
                    clipboardText,
                    ai_entities);

            var contacts =
                ContactBlockBuilder.ToContactResult(blocks);

            if (contacts.Contacts.Length == 0)
                throw new Exception(
                    "Keine Kontakte gefunden.");

            for (int i = 0; i < contacts.Contacts.Length; i++)
            {
                var entry =
                    contacts.Contacts[i];

                // An entry with a company name but no person, address, email, phone, fax or
                // website is skipped; Role and VatId do not count here.
                var companyOnly =
                    entry.CompanyName.IsNotEmptyOrWhiteSpace() &&
                    entry.FullName.IsEmptyOrWhiteSpace() &&
                    entry.Street.IsEmptyOrWhiteSpace() &&
                    entry.PostalCode.IsEmptyOrWhiteSpace() &&
                    entry.City.IsEmptyOrWhiteSpace() &&
                    entry.Email.IsEmptyOrWhiteSpace() &&
                    entry.Phone.IsEmptyOrWhiteSpace() &&
                    entry.Fax.IsEmptyOrWhiteSpace() &&
                    entry.Website.IsEmptyOrWhiteSpace();

                // Only earlier entries (Take(i)) are compared, so the first of identical entries
                // is kept and later copies skipped; Fax, Website, VatId and Role are not part of
                // the comparison.
                var duplicate =
                    contacts.Contacts
                        .Take(i)
                        .Any(prev =>
                            prev.CompanyName == entry.CompanyName &&
                            prev.FullName == entry.FullName &&
                            prev.Email == entry.Email &&
                            prev.Phone == entry.Phone &&
                            prev.Street == entry.Street &&
                            prev.PostalCode == entry.PostalCode &&
                            prev.City == entry.City);

                if (companyOnly || duplicate)
                    continue; 

                // Index 0 is the highest-scored entry; it updates the current contact in the
                // view's own object space together with the predictor's unmatched_text, and if it
                // was skipped no entry changes the current object.
                if (i == 0)
                {

                    ApplyContactEntryToContact(
                        CurrentObject,
                        entry,
                        ObjectSpace,
                        result.unmatched_text);

                }
                else
                {
                    // Each further contact gets its own object space, so it can be saved or
                    // discarded independently of the current view.
                    var newObjectSpace =
                        Application.CreateObjectSpace<
                            Contact>();

                    var newContact =
                        newObjectSpace
                            .CreateObject<Contact>();

                    ApplyContactEntryToContact(
                        newContact,
                        entry,
                        newObjectSpace,
                        "");

                    Application.OpenDetailViewUnsavedItems(
                        newContact,
                        newObjectSpace);
                }
            }

            // Beziehungen
            if (contacts.Contacts.Length > 1)
            {
                // Only a hint; no links between the created contacts are set.
                Application.ShowToastMsg(
                    "Beziehungen bitte manuell setzen.");
            }
        }
        finally
        {
            // Running in finally resets the busy flag on every exit path, including thrown
            // exceptions.
            ContactImportTestKI
                .Enabled["busy"] = true;
        }
    }
}

/// <summary>
/// Property names are lowercase snake case because deserialization uses default options, which
/// match JSON keys case-sensitively, so these names must equal the output keys.
/// </summary>
public class ImpressumAIResult
{
    public bool ok { get; set; }
    public string mode { get; set; }
    public string model_path { get; set; }
    public string model_name { get; set; }
    public string model_version { get; set; }
    public string text_hash { get; set; }
    public string feedback_file { get; set; }
    public bool memory_applied { get; set; }

    public ImpressumAIEntity[] predicted_entities
    {
        get; set;
    }

    public ImpressumAIEntity[] final_entities
    {
        get; set;
    }

    public ImpressumAIUnmatchedSegment[] unmatched_segments
    {
        get; set;
    }

    public string unmatched_text { get; set; }
}

/// <summary>
/// start and end are character offsets into the clipboard text; start drives ordering and role
/// lookup, end widens block ranges.
/// </summary>
public class ImpressumAIEntity
{
    public string text { get; set; }
    public string label { get; set; }
    public int start { get; set; }
    public int end { get; set; }
}

/// <summary>
/// Deserialized from the output but not read anywhere in the import path.
/// </summary>
public class ImpressumAIUnmatchedSegment
{
    public string text { get; set; }
    public int start { get; set; }
    public int end { get; set; }
}

/// <summary>
/// Flattened form of a ContactBlock handed to ApplyContactEntryToContact; Company becomes
/// CompanyName and Person becomes FullName.
/// </summary>
public class ContactEntry
{
    public bool IsPrimaryContact
    {
        get; set;
    }

    public string Role { get; set; }
    public string CompanyName { get; set; }
    public string FullName { get; set; }
    public string Street { get; set; }
    public string PostalCode { get; set; }
    public string City { get; set; }
    public string Phone { get; set; }
    public string Fax { get; set; }
    public string Email { get; set; }
    public string Website { get; set; }
    public string VatId { get; set; }
}

public class ContactResult
{
    /// <summary>
    /// One-based number of the primary entry: 1 whenever any contact exists, otherwise null.
    /// </summary>
    public int? PrimaryContactNumber
    {
        get; set;
    }

    public ContactEntry[] Contacts
    {
        get; set;
    }

    /// <summary>
    /// ToContactResult always sets this to an empty array.
    /// </summary>
    public object[] UnassignedEntities
    {
        get; set;
    }
}

/// <summary>
/// Mutable accumulator for one contact found in the text: each field keeps its first non-blank
/// value, Start and End span the covered offsets, and ScoreValue ranks the block against the
/// others.
/// </summary>
public class ContactBlock
{
    public string Role;
    public string Company;
    public string Person;
    public string Street;
    public string PostalCode;
    public string City;
    public string Phone;
    public string Fax;
    public string Email;
    public string Website;
    public string VatId;
    public int Start;
    public int End;
    public int ScoreValue;

    /// <summary>
    /// Receives an anonymous copy of every added entity, including ones whose label matched no
    /// field; ToContactResult drops blocks where this stays empty.
    /// </summary>
    public List<object> SourceEntities =
        new();

    /// <summary>
    /// Start and End both begin at the first entity's offset; AddEntity widens them as entities
    /// arrive.
    /// </summary>
    public ContactBlock(
        string role,
        int start)
    {
        Role = role;
        Start = start;
        End = start;
    }

    public void AddEntity(
        ImpressumAIEntity e)
    {
        // Trimmed and upper-cased, so " Email " matches; both canonical names and their aliases
        // are listed below, so the switch works whether or not the caller normalized the label.
        var labval =
            e.label.Trim().ToUpperInvariant();

        var txt =
            e.text;

        switch (labval)
        {
            case "ORG" :
            case "COMPANY" :
                // First non-blank value wins: a second ORG in the same block does not overwrite
                // the company, and every case below follows the same rule.
                Company =
                    Company.IsEmptyOrWhiteSpace()
                    ? txt
                    : Company;
                break;

            case "PERSON" :
            case "NAME" :
                Person =
                    Person.IsEmptyOrWhiteSpace()
                    ? txt
                    : Person;
                break;

            case "STREET" :
            case "ADDRESS" :

                Street =
                    Street.IsEmptyOrWhiteSpace()
                    ? txt
                    : Street;
                break;

            case "PLZ" :
            case "ZIP" :
            case "ZIPCODE" :
                PostalCode =
                    PostalCode.IsEmptyOrWhiteSpace()
                    ? txt
                    : PostalCode;
                break;

            case "CITY" :
            case "ORT" :
                City =
                    City.IsEmptyOrWhiteSpace()
                    ? txt
                    : City;
                break;

            case "PHONE" :
            case "TEL" :
            case "TELEFON" :
                Phone =
                    Phone.IsEmptyOrWhiteSpace()
                    ? txt
                    : Phone;
                break;

            case "FAX" :
                Fax =
                    Fax.IsEmptyOrWhiteSpace()
                    ? txt
                    : Fax;
                break;

            case "EMAIL" :
            case "MAIL" :
                Email =
                    Email.IsEmptyOrWhiteSpace()
                    ? txt
                    : Email;
                break;

            case "WEB" :
            case "WEBSITE" :
            case "URL" :
                Website =
                    Website.IsEmptyOrWhiteSpace()
                    ? txt
                    : Website;
                break;

           case "VAT_ID" :
           case "VAT" :
           case "UST" :
           case "UST_ID" :
                VatId =
                    VatId.IsEmptyOrWhiteSpace()
                    ? txt
                    : VatId;
                break;
        }

        // Recording and range widening happen after the switch, so an entity whose label matched
        // no case still counts as a source and extends the block.
        SourceEntities.Add(
            new
            {
                e.text,
                e.label,
                e.start,
                e.end
            });

        // E.g. a block created at offset 120 that receives an entity spanning 80..95 gets Start
        // 80, while End stays at its previous maximum.
        if (e.start < Start)
            Start = e.start;

        if (e.end > End)
            End = e.end;
    }

    /// <summary>
    /// Sums field weights, a role adjustment and a position bonus into ScoreValue; e.g. Company,
    /// Street, PostalCode and City with role main_company and Start 50 give 6+4+3+3+4+2 = 22, while
    /// the same fields with role web_agency and Start 1000 give 6+4+3+3-6 = 10.
    /// </summary>
    public void Score()
    {
        var score = 0;

        if (Company.IsNotEmptyOrWhiteSpace()) score += 6;
        if (Street.IsNotEmptyOrWhiteSpace()) score += 4;
        if (PostalCode.IsNotEmptyOrWhiteSpace()) score += 3;
        if (City.IsNotEmptyOrWhiteSpace()) score += 3;
        if (Email.IsNotEmptyOrWhiteSpace()) score += 3;
        if (Phone.IsNotEmptyOrWhiteSpace()) score += 2;
        if (Fax.IsNotEmptyOrWhiteSpace()) score += 1;
        if (Website.IsNotEmptyOrWhiteSpace()) score += 1;
        if (VatId.IsNotEmptyOrWhiteSpace()) score += 2;
        if (Person.IsNotEmptyOrWhiteSpace()) score += 2;

        if (Role == "main_company")
            score += 4;

        if (Role == "contact_details")
            score += 1;

        if (Role == "representative")
            score -= 1;

        if (Role == "tax")
            score -= 1;

        if (Role == "registry")
            score -= 2;

        if (Role == "supervisory_authority")
            score -= 6;

        if (Role == "web_agency")
            score -= 6;

        if (Role == "hosting_provider")
            score -= 6;

        // Blocks starting before offset 400 gain 2, those from 400 to 899 gain 1, later ones
        // nothing.
        if (Start < 400)
            score += 2;
        else if (Start < 900)
            score += 1;

        ScoreValue = score;
    }

    /// <summary>
    /// Copies every field one to one; which entry is primary is decided by the caller from its
    /// sorted position.
    /// </summary>
    public ContactEntry ToEntry(
        bool isPrimary)
    {
        return new ContactEntry
        {
            IsPrimaryContact =
                isPrimary,

            Role =
                Role,

            CompanyName =
                Company,

            FullName =
                Person,

            Street =
                Street,

            PostalCode =
                PostalCode,

            City =
                City,

            Phone =
                Phone,

            Fax =
                Fax,

            Email =
                Email,

            Website =
                Website,

            VatId =
                VatId
        };
    }
}

public static class ContactBlockBuilder
{
    /// <summary>
    /// Walks the entities in the given order and assigns each to a block, using the text before the
    /// entity to pick a role; detail entities go to the latest main block, ORG entities may open
    /// new blocks, and other entities open one only after a large gap. Afterwards unknown roles are
    /// resolved and every block is scored.
    /// </summary>
    public static ContactBlock[] BuildBlocks(
        string text,
        List<ImpressumAIEntity> entities)
    {
        var blocks =
            new List<ContactBlock>();

        // current receives ordinary entities; mainContact is the latest block whose role is
        // main_company, unknown or other, and collects detail entities found later.
        ContactBlock current = null;
        ContactBlock mainContact = null;

        foreach (var e in entities)
        {
            var label =
                Normalize(e.label);

            // Normalize returns null for a null label, so such entities are skipped.
            if (label.IsEmptyOrWhiteSpace())
                continue;

            var start =
                e.start;

            // The role depends only on up to 180 characters before the entity's start.
            var role =
                GetRole(text, start);

            // Kontaktdetails zum Hauptkontakt schieben
            if ((role == "contact_details" ||
                 role == "representative" ||
                 role == "tax" ||
                 role == "registry") &&
                mainContact != null &&
                label != "ORG")
            {
                // Contact, representative, tax and registry entities after a main block join that
                // block, however far away they are and without touching current; ORG is excluded
                // so a new company still goes through the block logic below.
                mainContact.AddEntity(e);
                continue;
            }
            // neuer ORG → möglicher neuer Block
            if (label == "ORG")
            {
                if (current == null)
                {
                    var startRole = role;
                    // The first ORG opens the first block; an unknown or contact_details context
                    // is taken to mean the main company.
                    if (startRole == "unknown" || startRole == "contact_details")
                    {
                        startRole = "main_company";
                    }
                    current =
                        new ContactBlock(
                            startRole,
                            start);

                    blocks.Add(current);
                }
                else
                {
                    // A later ORG opens a new block only when current already has a company;
                    // otherwise it fills current's empty company slot. Here an unknown or
                    // contact_details context becomes "other".
                    if (current.Company.IsNotEmptyOrWhiteSpace())
                    {
                        var startRole = role;
                        if (startRole == "unknown" || startRole == "contact_details")
                        {
                            startRole = "other";
                        }
                        current =
                            new ContactBlock(
                                startRole,
                                start);

                        blocks.Add(current);
                    }
                }

                current.AddEntity(e);

                // A block in one of these roles becomes the target for later detail entities,
                // replacing any earlier main block.
                if (current.Role == "main_company" || current.Role == "unknown" || current.Role == "other")
                {
                    mainContact =
                        current;
                }

                continue;
            }

            // übrige Entities
            if (current == null)
            {
                var startRole = role;
                // A non-ORG entity with no open block starts one; unlike the ORG path,
                // contact_details is kept as the role here.
                if (startRole == "unknown")
                {
                    startRole = "other";
                }
                current =
                    new ContactBlock(
                        startRole,
                        start);

                blocks.Add(current);
            }
            else
            {
                // A new block starts only when the entity begins more than 450 characters after
                // current's End and has a known role different from current's; e.g. End 300 and a
                // web_agency entity at 800 (gap 500) opens a block, while one at 700 (gap 400)
                // joins current whatever its role.
                if (start - current.End > 450)
                {
                    if (role != "unknown" &&
                        role != current.Role)
                    {
                        var startRole = role;
                        if (startRole == "unknown")
                        {
                            startRole = "other";
                        }
                        current =
                            new ContactBlock(
                                startRole,
                                start);

                        blocks.Add(current);
                    }
                }
            }

            current.AddEntity(e);

            if (current.Role == "main_company" || current.Role == "unknown" || current.Role == "other")
            {
                mainContact =
                    current;
            }
        }

        foreach (var b in blocks)
        {
            // An unknown block becomes main_company if it has a company plus at least one of
            // street, postal code, city, email or phone, otherwise other.
            if (b.Role == "unknown")
            {
                if (b.Company.IsNotEmptyOrWhiteSpace() &&
    (b.Street.IsNotEmptyOrWhiteSpace() ||
     b.PostalCode.IsNotEmptyOrWhiteSpace() ||
     b.City.IsNotEmptyOrWhiteSpace() ||
     b.Email.IsNotEmptyOrWhiteSpace() ||
     b.Phone.IsNotEmptyOrWhiteSpace()))
                {
                    b.Role = "main_company";
                }
                else
                {
                    b.Role = "other";
                }
            }

            // Scoring comes after the role is settled because the score depends on the role.
            b.Score();
        }

        return blocks.ToArray();
    }

    /// <summary>
    /// Konvertiert das intern verwendete ContactBlockBuilder-Ergebnis (ContactBlock[]) in die
    /// öffentliche ContactResult-Struktur.
    /// </summary>
    /// <param name="blocks">Array von Contact-Blöcken, wie zurückgegeben von BuildBlocks.</param>
    /// <returns>ContactResult mit PrimaryContactNumber und Contacts, die mit gültigen Blöcken gefüllt sind.</returns>
    public static ContactResult ToContactResult(ContactBlock[] blocks)
    {
        // Blocks without entities are dropped, the rest ordered by score with ties going to the
        // earlier start, and the first one is flagged as primary.
        var sortedBlocks =
            blocks
                .Where(b => b.SourceEntities.Count > 0)
                .OrderByDescending(b => b.ScoreValue)
                .ThenBy(b => b.Start)
                .ToList();

        return new ContactResult
        {
            PrimaryContactNumber =
                sortedBlocks.Count > 0 ? 1 : null,

            Contacts =
                sortedBlocks
                    .Select((b, i) => b.ToEntry(i == 0))
                    .ToArray(),

            UnassignedEntities =
                [ ]
        };
    }

    private static string Normalize(
        string label)
    {
        // A null label stays null through the null-conditional chain and falls to the default arm,
        // so null is returned.
        label = label?.Trim().ToUpperInvariant();

        // Aliases map to one canonical label and unlisted labels come back upper-cased, e.g. " Tel
        // " becomes "PHONE" and "Org" becomes "ORG".
        return label switch
        {
            "COMPANY" => "ORG",
            "NAME" => "PERSON",
            "ADDRESS" => "STREET",
            "ZIP" => "PLZ",
            "ZIPCODE" => "PLZ",
            "ORT" => "CITY",
            "TEL" => "PHONE",
            "TELEFON" => "PHONE",
            "MAIL" => "EMAIL",
            "WEBSITE" => "WEB",
            "URL" => "WEB",
            "VAT" => "VAT_ID",
            "UST" => "VAT_ID",
            "UST_ID" => "VAT_ID",
            _ => label
        };
    }

    private static string GetRole(
        string text,
        int start)
    {
        // Lower-cased so the keyword checks below match regardless of case in the source text.
        var before =
            GetTextBefore(
                text,
                start,
                180)
            .ToLowerInvariant();

        //-------------------------
        // HARD STOP LABELS
        //-------------------------

        if (before.Contains("aufsichtsbeh") ||
            before.Contains("kammer") ||
            before.Contains("ihk"))
        {
            // Checks run in a fixed order and the first match wins, so authority keywords outrank
            // all others; e.g. a window with both "kammer" and "kontakt" yields
            // supervisory_authority. Matching is by substring, so keywords also hit inside longer
            // words.
            return "supervisory_authority";
        }

        if (before.Contains("webdesign") ||
            before.Contains("webagentur") ||
            before.Contains("umsetzung") ||
            before.Contains("konzeption"))
        {
            return "web_agency";
        }

        if ((before.Contains("hosting") ||
            before.Contains("hoster") ||
            before.Contains("provider")))
        {
            if (before.Contains("vertreten durch") ||
                before.Contains("geschäftsführer") ||
                before.Contains("inhaber") ||
                before.Contains("vorstand") ||
                before.Contains("ceo"))
            {
                // Hosting keywords alone return nothing; only with a representative keyword is
                // "representative" returned, otherwise the normal checks below still apply.
                return "representative";
            }
        }

        //-------------------------
        // NORMAL ROLLEN
        //-------------------------

        if (before.Contains("kontakt") ||
            before.Contains("telefon") ||
            before.Contains("email") ||
            before.Contains("fax"))
        {
            // Contact keywords are checked before tax and registry ones, so a window containing
            // "telefon" and "amtsgericht" yields contact_details.
            return "contact_details";
        }

        if (before.Contains("umsatzsteuer") ||
            before.Contains("ust-id") ||
            before.Contains("vat"))
        {
            return "tax";
        }

        if (before.Contains("register") ||
            before.Contains("handelsregister") ||
            before.Contains("amtsgericht"))
        {
            return "registry";
        }

        if (before.Contains("impressum") ||
            before.Contains("anbieter"))
        {
            return "main_company";
        }

        // Returned when no keyword appears in the window, including when the window is empty.
        return "unknown";
    }


    private static string GetTextBefore(
        string text,
        int start,
        int length)
    {
        // An empty or whitespace text yields an empty window, so GetRole returns "unknown".
        if (text.IsEmptyOrWhiteSpace())
            return "";

        // A negative start is clamped to 0, which gives an empty window.
        if (start < 0)
            start = 0;

        // Window ends right before start; e.g. start 100 with length 180 gives from 0 and 100
        // characters, start 500 gives from 320 and 180 characters.
        var from =
            Math.Max(0, start - length);

        var chars =
            Math.Min(
                length,
                start - from);

        // Only reached when start is 0, where there is no text before the entity.
        if (chars <= 0)
            return "";

        return
            text.Substring(from, chars);
    }
}
