/*
 * Imports mail messages into tasks and contacts by matching each message's subject against import
 * profiles, reading "field separator value" lines from the body and writing the parsed values into
 * the records. Mail comes either from files in a profile's monitored folder or from a collection
 * of already-read mail items. Both paths go through ImportMailAsync, which picks a profile, finds
 * or creates the task, fills contact and task values, assigns a user and files the mail through
 * MailFilingCore.FileAndCommit. Failures are rolled back per file or per mail, saved, and reported
 * in an ImportResult instead of being thrown to the caller. Static caches keep one compiled regex
 * per separator and one master-data property list per type, shared by all instances.
 */
using System.Threading.Tasks;
using Task = Elledex.Module.BusinessObjects.Task;
using TaskStatus = Elledex.Module.BusinessObjects.TaskStatus;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.Xpo;
using DevExpress.Xpo.Metadata;
using Elledex.Extensions;
using Elledex.Mail;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Services;
using Elledex.Module.Win.Controllers;
using Elledex.Xpo.Persistent;
using System.Collections.Concurrent;
using DevExpress.Data.Filtering;

namespace Elledex.Module.Win.Services;

/// <summary>
/// Win-seitige E-Mail-Import-Logik. Ordnet importierte MailItems per ImportProfile einem
/// Task/Kontakt zu. UI-Dialoge bleiben im Controller; dieser Service liefert Ergebnisse
/// per ImportResult.
/// </summary>
public sealed class EmailImportService : IEmailImportService
{
    /// <summary>
    /// Called again on every CreateObjectSpace, so the public constructor always uses whatever
    /// application the provider holds at that moment.
    /// </summary>
    private readonly Func<XafApplication> _getApplication;
    /// <summary>
    /// Handed to ImportMailAsync for filing. The internal constructor uses the system-wide instance
    /// instead.
    /// </summary>
    private readonly IMailFileSystem _fileSystem;
    /// <summary>
    /// Only used by the parameterless ImportMarkedOLMailsAsync to read the currently selected
    /// mails.
    /// </summary>
    private readonly IMailSourceFactory _mailSources;

    /// <summary>
    /// Name of a dynamic boolean member that flags both the client contact and its yearly
    /// collective task. It is written with SetMemberValue and queried in both criteria builders.
    /// </summary>
    private const string KontaktakteMember = "UPKontaktakte";
    /// <summary>
    /// Pseudo-field that has no task property of its own; ApplyIstErledigt turns it into status
    /// changes.
    /// </summary>
    private const string PropertyNameIstErledigt = "IstErledigt";

    public EmailImportService(IApplicationProvider applicationProvider, IMailFileSystem fileSystem,
        IMailSourceFactory mailSources)
    {
        // A null dependency fails at construction time rather than on the first import.
        ArgumentNullException.ThrowIfNull(applicationProvider);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(mailSources);
        _getApplication = () => applicationProvider.Application;
        _fileSystem = fileSystem;
        _mailSources = mailSources;
    }

    /// <summary>
    /// Binds one fixed application and uses the default file system and source factory.
    /// </summary>
    internal EmailImportService(XafApplication application)
    {
        _getApplication = () => application;
        _fileSystem = SystemMailFileSystem.Instance;
        _mailSources = new MailSourceFactory();
    }

    /// <summary>
    /// A fresh zero-count result with empty texts. It is returned whenever cancellation is seen
    /// before a real result exists.
    /// </summary>
    private static EMailImportMainWindowController.ImportResult EmptyResult
        => new(0, string.Empty, string.Empty);

    /// <summary>
    /// Every object space is created for the Task type. Whoever calls this owns the result and must
    /// dispose it.
    /// </summary>
    private IObjectSpace CreateObjectSpace()
        => _getApplication().CreateObjectSpace<Elledex.Module.BusinessObjects.Task>();

    /// <summary>
    /// Runs the folder import for each profile that has a monitored folder, highest Prioritaet
    /// first, and adds up the imported counts. Error file lists are concatenated with ";", but only
    /// the error text of the last failing profile is kept. Afterwards the distinct existing folders
    /// are scanned again, and the number of mail files still lying there is prepended to the text,
    /// so files that no profile took are reported.
    /// </summary>
    public async Task<EMailImportMainWindowController.ImportResult> ImportFromMonitoredFolderAllProfilesAsync(
        CancellationToken cancellationToken = default)
    {
        var counter = 0;
        var errorTxt = string.Empty;
        var errorFiles = string.Empty;
        var importfolders = new List<string>();

        if (cancellationToken.IsCancellationRequested)
            return EmptyResult;

        // This object space only reads the profiles. Each profile import creates and disposes its
        // own, because none is passed on.
        using var os = CreateObjectSpace();
        // Profiles are loaded fully, then filtered and sorted in memory. With two profiles of
        // priority 10 and 5 on the same folder, the priority-10 profile sees each file first, and
        // files it imported are already gone when the priority-5 profile lists the folder.
        var profiles = os.GetObjectsQuery<ImportProfile>()
            .ToList()
            .Where(p => p.MonitoredFolder is not (null or ""))
            .OrderByDescending(p => p.Prioritaet);

        foreach (var profile in profiles)
        {
            // Cancellation between profiles discards the counts gathered so far and returns an
            // empty result.
            if (cancellationToken.IsCancellationRequested)
                return EmptyResult;
            try
            {
                var retval = await ImportFromMonitoredFolderAsync(profile, cancellationToken: cancellationToken);
                counter += retval.ImportedEMailsCount;
                if (retval.ErrorTxt.IsNotEmptyOrWhiteSpace())
                {
                    errorTxt = retval.ErrorTxt;
                    errorFiles += retval.ErrorFiles + ";";
                }
            }
            catch (Exception ex)
            {
                // A profile whose import throws is logged and skipped; the remaining profiles
                // still run.
                ex.Save();
            }

            try
            {
                // The path is lower-cased so the same folder written with different casing is
                // counted only once. Errors from the existence check are ignored.
                if (Directory.Exists(profile.MonitoredFolder))
                    importfolders.AddUnique(profile.MonitoredFolder.ToLower());
            }
            catch
            {
            }
        }

        if (cancellationToken.IsCancellationRequested)
            return EmptyResult;

        if (importfolders.Any())
        {
            // Example: two folders with three .msg files and one .eml file left in total produce
            // "Nicht importierte E-Mails: 4!", two new lines, then the earlier error text.
            var notimpcounter = importfolders.Sum(folder => GetMailFiles(folder).Length);
            if (notimpcounter > 0)
                errorTxt = $"Nicht importierte E-Mails: {notimpcounter}!{Environment.NewLine.Repeat(2)}{errorTxt}";
        }

        return new EMailImportMainWindowController.ImportResult(counter, errorTxt, errorFiles);
    }

    /// <summary>
    /// Imports each .msg or .eml file in the monitored folder whose subject matches the profile. A
    /// matching file is first moved to a temp name. After a successful import the temp file is
    /// deleted. If the mail is not imported, it is moved back. On an exception it is restored, and
    /// the path that now holds it goes into the error files. A caller-supplied object space is
    /// never disposed here.
    /// </summary>
    public async Task<EMailImportMainWindowController.ImportResult> ImportFromMonitoredFolderAsync(ImportProfile profile,
        IObjectSpace? os = null, CancellationToken cancellationToken = default)
    {
        var counter = 0;
        var errorTxt = string.Empty;
        var errorFiles = string.Empty;

        // A caller-supplied object space skips this early exit; the loop still checks cancellation
        // before each file.
        if (os == null && cancellationToken.IsCancellationRequested)
            return EmptyResult;

        var createdOs = false;
        if (os == null)
        {
            os = CreateObjectSpace();
            createdOs = true;
        }

        try
        {
            if (profile.MonitoredFolder.IsNotEmptyOrWhiteSpace() && Directory.Exists(profile.MonitoredFolder))
            {
                foreach (var file in GetMailFiles(profile.MonitoredFolder))
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    try
                    {
                        // Only the subject is read first, so files that do not match are neither
                        // moved nor fully parsed.
                        var olSubject = file.GetSubjectFromMailFile();
                        if (SubjectMatches(olSubject, profile))
                        {
                            var tempFile = GetTempMailFileName(file);
                            var renewObjectSpace = false;
                            try
                            {
                                // Moving the file takes it out of the monitored folder while it is
                                // processed, so the leftover count in the all-profiles import does
                                // not see it.
                                File.Move(file, tempFile);

                                // If parsing returns null, or ImportMailAsync returns false (no
                                // usable profile or a blank separator), the file goes back to its
                                // original name.
                                var olMail = tempFile.GetMailItemFromMailFile(true, true);
                                if (olMail.IsNotNull() &&
                                    await ImportMailAsync(olMail, os, profile, _fileSystem))
                                {
                                    counter++;
                                    try
                                    {
                                        File.Delete(tempFile);
                                    }
                                    catch
                                    {
                                    }
                                    // Only an object space created here is swapped after a
                                    // success; a caller's object space is reused for the next
                                    // file.
                                    renewObjectSpace = createdOs;
                                }
                                else
                                {
                                    File.Move(tempFile, file);
                                }
                            }
                            catch (Exception ex1)
                            {
                                // Discards the unsaved changes of the failed mail so they are not
                                // committed together with a later file in the same object space.
                                os.Rollback(false);
                                ex1.Save();
                                errorTxt = ex1.Message;
                                // Returns the original path if the file was moved back, or the
                                // temp path if that move failed, so the list names where the file
                                // actually lies.
                                errorFiles += RestoreMonitoredFile(tempFile, file) + ";";
                            }
                            finally
                            {
                                // Leeren temporären Ordner aufräumen.
                                TryDeleteEmptyDirectory(Path.GetDirectoryName(tempFile));
                            }
                            if (renewObjectSpace)
                            {
                                // Nach erfolgreichem Import mit einem frischen ObjectSpace weiterarbeiten,
                                // sofern er hier angelegt wurde. Ein übergebener ObjectSpace bleibt unverändert.
                                var fresh = CreateObjectSpace();
                                // The fresh object space exists before the old one is disposed.
                                // The finally block below then disposes whichever instance is
                                // current.
                                os.Dispose();
                                os = fresh;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures outside the move block, such as an unreadable subject, are only
                        // logged and do not appear in errorTxt.
                        ex.Save();
                    }
                }
            }
        }
        finally
        {
            if (createdOs)
                os.Dispose();
        }

        return new EMailImportMainWindowController.ImportResult(counter, errorTxt, errorFiles);
    }

    /// <summary>
    /// Scans only the top level of the folder; .msg paths come before .eml paths in the result.
    /// </summary>
    private static string[] GetMailFiles(string folder)
    {
        var msgFiles = Directory.GetFiles(folder, "*.msg", SearchOption.TopDirectoryOnly);
        var emlFiles = Directory.GetFiles(folder, "*.eml", SearchOption.TopDirectoryOnly);
        return [.. msgFiles, .. emlFiles];
    }

    /// <summary>
    /// .eml files get a temp name with the eml extension; every other file uses the msg temp-name
    /// helper.
    /// </summary>
    private static string GetTempMailFileName(string file)
    {
        if (file.IsEmlFile())
            return FileExtensions.GetTempFileName(Path.GetFileName(file), "eml");
        return FileExtensions.GetTempMsgFileName(Path.GetFileName(file));
    }

    /// <summary>
    /// If the temp file is missing, the original path is reported as the file's location.
    /// </summary>
    private static string RestoreMonitoredFile(string tempFile, string file)
    {
        if (!File.Exists(tempFile))
            return file;

        try
        {
            File.Move(tempFile, file);
            return file;
        }
        catch (Exception ex)
        {
            ex.Save();
            return tempFile;
        }
    }

    /// <summary>
    /// Removes the directory only when it holds no entries; any error is swallowed.
    /// </summary>
    private static void TryDeleteEmptyDirectory(string? directory)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory) &&
                !Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads the mails selected in the mail client, skipping deleted ones and cleaning up after the
    /// read, then delegates to the collection overload.
    /// </summary>
    public async Task<EMailImportMainWindowController.ImportResult> ImportMarkedOLMailsAsync(
        ImportProfile? importProfile = null, CancellationToken cancellationToken = default)
    {
        var mails = await _mailSources.FromOutlookSelection()
            .GetMailsAsync(new MailReadOptions(skipDeleted: true, cleanupOutlookAfterRead: true));
        return await ImportMarkedOLMailsAsync(mails, importProfile, cancellationToken);
    }

    /// <summary>
    /// Importiert die übergebenen MailItems und markiert bzw. löscht sie anschließend in Outlook.
    /// </summary>
    public async Task<EMailImportMainWindowController.ImportResult> ImportMarkedOLMailsAsync(
        IReadOnlyCollection<MailItem> mails, ImportProfile? importProfile = null,
        CancellationToken cancellationToken = default)
    {
        // Null or empty input yields a zero count with a message instead of an exception.
        if (mails is null || mails.Count == 0)
            return new EMailImportMainWindowController.ImportResult(
                0, "Es wurden keine E-Mails zum Importieren gefunden.", string.Empty);

        // Read once before the loop, so every mail in this run is marked or deleted the same way.
        var moveToElledex = GlobalConfig.Instance.MoveToElledexEMail;
        var imported = 0;
        var errorTxt = string.Empty;

        foreach (var olmail in mails)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            {
                // One object space per mail: a rollback after a failure touches only this mail's
                // changes, and the space is disposed at the end of the block.
                using var os = CreateObjectSpace();
                try
                {
                    // Encryption is resolved before ImportMailAsync reads the subject and body for
                    // matching and parsing.
                    await olmail.ResolveEncryptionAsync(
                        _getApplication().ServiceProvider.MessagingService,
                        GlobalConfig.Instance.EncryptedMailStorage.ToSaveFormat());
                    // Mails that no profile accepts are neither counted nor marked in the mail
                    // client.
                    if (await ImportMailAsync(olmail, os, importProfile, _fileSystem))
                    {
                        // Abhaken bzw. Löschen, je nach Einstellung
                        olmail.MarkOrDeleteMailInOutlook(moveToElledex, GlobalConfig.Instance.DisableOlFlagComplete);
                        imported++;
                    }
                }
                catch (Exception ex)
                {
                    os.Rollback(false);
                    ex.Save();
                    errorTxt = ex.Message;
                    // The mail's owned temp files are discarded only in the failure case.
                    olmail.DiscardOwnedTempFiles();
                }
            }
        }

        // errorFiles stays empty on this path because these mails have no monitored file.
        return new EMailImportMainWindowController.ImportResult(imported, errorTxt, string.Empty);
    }

    #region Kontaktakte

    /// <summary>
    /// Active only for the configured license names and for subjects that start with seven digits.
    /// It finds the single flagged contact whose CustomerID ends with digits four to seven of the
    /// subject, then returns that contact's open yearly task or creates one. Example: subject
    /// "1234567 Beleg", received in year Y, gives mandantShort "4567" and a new task subject
    /// "Kontakt Y #4567".
    /// </summary>
    private static (Task? Task, Contact? ExistingContact) FindOrCreateKontaktakteTask(
        MailItem mail, IObjectSpace os, ImportProfile profile)
    {
        // Returning (null, null) lets the caller fall through to the normal task lookups. A null
        // GlobalConfig.Instance also lands here, because of the != true comparison.
        if (GlobalConfig.Instance?.LicenseName.EqualsAny(StringComparison.InvariantCultureIgnoreCase,
            _kontaktakteLicenseNames) != true
            || mail.Subject.Length < 7
            || !mail.Subject.Take(7).All(char.IsDigit))
        {
            return (null, null);
        }

        // First seven characters, then from index 3 on: "1234567" becomes "4567".
        var mandantShort = mail.Subject[..7][3..];
        var contactCriteria = GetMandantKontaktakteCriteria(mandantShort);

        var existingContacts = os.GetObjects<Contact>(contactCriteria).ToArray();
        // Zero matching contacts and several matching contacts both abort the import.
        if (existingContacts.Length != 1)
            throw new EmailImportException(
                $"Importprofil '{profile.Name}' Kontaktteil: Mandant nicht eindeutig zuordbar!");

        // The year comes from the receive date, otherwise the send date, otherwise the current
        // date.
        var year = (mail.ReceiveDate?.Year ?? mail.SendDate?.Year ?? DateTime.Now.Year).ToString();
        var existingContact = existingContacts.First();
        var taskCriteria = GetKontaktakteTasksCriteria(existingContact, year);

        // Only tasks that are not completed count, so once the yearly task is completed, the next
        // mail creates a new one.
        var existingTasks = os.GetObjects<Task>(taskCriteria).ToArray();
        if (existingTasks.Length == 1)
            return (existingTasks.First(), existingContact);
        if (existingTasks.Length > 1)
            throw new EmailImportException(
                $"Importprofil '{profile.Name}' Kontaktakte nicht eindeutig ermittelbar");

        var result = os.CreateObject<Task>();
        result.Contact = existingContact;
        result.Subject = $"Kontakt {year} #{mandantShort}";
        // Reuses an Index2 named after the year, or creates one with that name.
        result.Index2 = os.FirstOrDefault<Index2>(x => x.Name == year) ??
                        os.CreateObject<Index2>(x => x.Name = year.TrimToMaxLength(100)?.Trim());

        result.SetMemberValue(KontaktakteMember, true);

        return (result, existingContact);
    }

    /// <summary>
    /// Contacts whose CustomerID ends with the four digits and whose flag member is true.
    /// </summary>
    private static CriteriaOperator GetMandantKontaktakteCriteria(string mandantShort) =>
        CriteriaOperator.And(
            CriteriaOperator.FromLambda<Contact>(x => x.CustomerID.EndsWith(mandantShort)),
            new BinaryOperator(KontaktakteMember, true));

    /// <summary>
    /// Open flagged tasks of the contact whose Index2 name equals the year string.
    /// </summary>
    private static CriteriaOperator GetKontaktakteTasksCriteria(Contact contact, string year)
    {
        const TaskStatus completed = TaskStatus.Completed;
        return CriteriaOperator.And(
            CriteriaOperator.FromLambda<Task>(x =>
                x.Contact == contact &&
                x.Status != completed &&
                x.Index2 != null &&
                x.Index2.Name == year),
            new BinaryOperator(KontaktakteMember, true));
    }

    /// <summary>
    /// bool.TryParse accepts "true" and "false" in any casing; any other text counts as false. True
    /// completes the task. False reopens only a completed task: it sets InProgress, assigns the
    /// current user when none is set, and sets the due date to now. A task that is not completed
    /// stays unchanged.
    /// </summary>
    private static void ApplyIstErledigt(Task task, string value, IObjectSpace os)
    {
        var istErledigt = false;
        bool.TryParse(value, out istErledigt);
        if (istErledigt)
        {
            task.Status = TaskStatus.Completed;
        }
        else if (task.Status == TaskStatus.Completed)
        {
            task.Status = TaskStatus.InProgress;
            if (task.User is null)
                task.User = os.GetObjectByKey<ApplicationUser>(SecuritySystem.CurrentUserId);

            task.DueDate = DateTime.Now;
        }
    }

    #endregion

    /// <summary>
    /// Picks the profile, parses the body into name/value pairs and validates user field names. It
    /// then resolves the task in a fixed order: yearly contact task, OITaskID, ForeignID,
    /// TicketNumber, Oid, and finally a newly created task. Next it applies contact values, task
    /// values, branch and user, then files the mail. It returns false only when no usable profile
    /// applies; every other failure throws, so callers roll back.
    /// </summary>
    internal static async Task<bool> ImportMailAsync(MailItem mail, IObjectSpace os,
        ImportProfile? importProfile = null, IMailFileSystem? fileSystem = null)
    {
        ImportProfile? profile;
        // GetObject brings the given profile into this object space, so the references read from
        // it belong to the same space as the task.
        if (importProfile is not null)
            profile = os.GetObject(importProfile);
        else
        {
            // Alle Profile laden und in-memory nach Priorität sortieren.
            var allProfiles = await os.GetObjectsQuery<ImportProfile>()
                .ToListAsync();
            // Highest priority first; the first profile whose subject filter matches wins.
            profile = allProfiles
                .OrderByDescending(p => p.Prioritaet)
                .FirstOrDefault(x => SubjectMatches(mail, x));
        }
        // An explicitly passed profile is checked against the subject too, so passing a profile
        // never forces a non-matching mail in.
        if (profile is null || profile.Separator.IsEmptyOrWhiteSpace() || !SubjectMatches(mail, profile))
            return false;

        var listProps = GetMailImportPropValuesFromMail(mail, profile);
        ValidateUserProperties(listProps, os, profile);

        // An Email1Address mapped from the body takes precedence over the sender address. A blank
        // mapped value falls back to the sender.
        var emailSenderAddress =
            (listProps.FirstOrDefault(x =>
                x.Name.EquivalentTo("Email1Address") ||
                x.Name.EquivalentTo("Contact.Email1Address"))?.Value.IfEmptyOrWhiteSpace())
            ?? mail.SenderEmailAddress;

        var (task, existingContact) = FindOrCreateKontaktakteTask(mail, os, profile);
        // Each lookup returns null when its field is absent. Once a value is present it either
        // finds exactly one task or throws, except ForeignID without UniqueTaskRequired, which may
        // return null.
        task ??= await FindTaskAsync(listProps, os, profile, "OITaskID");
        task ??= await FindTaskAsync(listProps, os, profile, "ForeignID");
        task ??= await FindTaskAsync(listProps, os, profile, "TicketNumber");
        task ??= await FindTaskAsync(listProps, os, profile, nameof(Task.Oid));
        task ??= await CreateTaskAsync(mail, os, profile, listProps, emailSenderAddress);

        // Contact keys are only searched when the yearly path supplied no contact.
        existingContact ??= await FindContactByKeysAsync(listProps, os, profile);
        // A found contact is attached only to a task without one; a task's own contact is not
        // replaced here.
        if (existingContact is not null && task.Contact == null)
            task.Contact = existingContact;

        // Contact fields are written when the task has no contact or the profile allows
        // overwriting. ApplyContactValuesAsync prefers existingContact over task.Contact.
        if (task.Contact == null || profile.OverwriteContactValues)
            await ApplyContactValuesAsync(task, existingContact, listProps, os, profile, mail, emailSenderAddress);

        // Returns the user named in the "Benutzer der Einträge" field, who becomes the entry user
        // for filing.
        var taskUser = ApplyTaskValues(task, listProps, os, profile);

        // Set after the mapped task values, so the profile branch is the final value.
        task.Branch = profile.BranchTask;
        AssignTaskUser(task, os, profile);

        var filePathOptions = new FilePathOptions
        {
            Task = os.GetObject(task),
            Contact = task.Contact,
            EntryUser = taskUser
        };
        // The callback creates the mail entry for the task using the mover. A failure is reported
        // through filing.Filed and filing.Error rather than thrown.
        var filing = MailFilingCore.FileAndCommit(
            os, fileSystem ?? SystemMailFileSystem.Instance, null,
            mover => filePathOptions.CreateEmailTaskEntry(os, task, mail, mover), null, null);
        // If some files could not be moved back, they are appended to the message and the original
        // error becomes the inner exception. Otherwise the original error is rethrown.
        if (!filing.Filed)
        {
            // Nicht zurückverschobene Dateien werden in der Fehlermeldung aufgeführt.
            if (filing.Rollback.NotRestored.Count > 0)
                throw new InvalidOperationException(
                    filing.Error!.Message + Environment.NewLine +
                    "Nicht zurückverschoben: " +
                    string.Join("; ", filing.Rollback.NotRestored.Select(x => x.Item1.Destination)),
                    filing.Error);
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(filing.Error!).Throw();
        }

        return true;
    }

    /// <summary>
    /// Names starting with "Contact.UP" are checked on Contact only, after the prefix is stripped.
    /// Names starting with "UP" pass if either Task or Contact has the member. Example:
    /// "Contact.UPFoo" is looked up as "UPFoo" on Contact. Any unknown name stops the import before
    /// anything is created or changed.
    /// </summary>
    private static void ValidateUserProperties(List<ImportValue> listProps, IObjectSpace os, ImportProfile profile)
    {
        var session = os.AsXPObjectSpace().Session;
        var taskClassInfo = session.GetClassInfo<Task>();
        var contactClassInfo = session.GetClassInfo<Contact>();

        var falseNames = listProps
            .Select(x => x.Name)
            .Distinct()
            .Where(name => name.StartsWith("Contact.UP")
                ? contactClassInfo.FindMember(name["Contact.".Length..]) == null
                : name.StartsWith("UP") && taskClassInfo.FindMember(name) == null &&
                  contactClassInfo.FindMember(name) == null)
            .ToList();

        if (falseNames.Any())
            throw new EmailImportException(
                $"Das Importprofil '{profile.Name}' ist fehlerhaft konfiguriert!{Environment.NewLine.Repeat(2)}{falseNames.ConcatWith("; ")} existiert / existieren nicht.{Environment.NewLine.Repeat(2)}Die Anlage wird übersprungen!");
    }

    /// <summary>
    /// Takes the first non-empty value for the key and looks it up with SingleOrDefault, whose
    /// InvalidOperationException on several hits becomes a "not unique" message. A missing task
    /// throws for every key except ForeignID, which returns null unless the profile requires a
    /// unique task, so a new task can be created.
    /// </summary>
    private static async Task<Task?> FindTaskAsync(List<ImportValue> listProps, IObjectSpace os,
        ImportProfile profile, string propertyName)
    {
        var value = listProps
            .FirstOrDefault(p => p.Name == propertyName && p.Value.IsNotEmptyOrWhiteSpace())
            ?.Value;

        if (value.IsEmptyOrWhiteSpace())
            return null;

        try
        {
            // The case names equal the strings ImportMailAsync passes. A non-GUID Oid throws
            // EmailImportException. An unknown name throws NotSupportedException, which the catch
            // below does not convert.
            Task? result = propertyName switch
            {
                nameof(Task.ForeignID) => await os.GetObjectsQuery<Task>()
                    .SingleOrDefaultAsync(x => x.ForeignID == value),
                nameof(Task.TicketNumber) => await os.GetObjectsQuery<Task>()
                    .SingleOrDefaultAsync(x => x.TicketNumber == value),
                nameof(Task.Oid) =>
                    Guid.TryParse(value, out var oid)
                        ? await os.GetObjectsQuery<Task>().SingleOrDefaultAsync(x => x.Oid == oid)
                        : throw new EmailImportException(
                            $"Profil '{profile.Name}': Der Wert '{value}' für '{propertyName}' konnte nicht verarbeitet werden. Import übersprungen."),
                nameof(Task.OITaskID) => await os.GetObjectsQuery<Task>()
                    .SingleOrDefaultAsync(x => x.OITaskID == value),
                _ => throw new NotSupportedException($"Property '{propertyName}' wird nicht unterstützt.")
            };

            if (result is null && (profile.UniqueTaskRequired || propertyName != nameof(Task.ForeignID)))
                throw new EmailImportException(
                    $"Profil '{profile.Name}': Kein Vorgang für '{propertyName}' mit dem Wert '{value}' gefunden. Import übersprungen.");

            return result;
        }
        catch (InvalidOperationException)
        {
            throw new EmailImportException(
                $"Profil '{profile.Name}': Für '{propertyName}' wurde der Wert '{value}' nicht eindeutig gefunden. Import übersprungen.");
        }
    }

    /// <summary>
    /// Refuses to create anything when the profile requires an existing task. A CustomerID value
    /// fills the contact from that number; with UniqueContactRequired, two or more contacts sharing
    /// it abort the import, and Take(2) keeps the count query small. Without a contact by then, the
    /// task is filled from the subject and sender address.
    /// </summary>
    private static async Task<Task> CreateTaskAsync(MailItem mail, IObjectSpace os, ImportProfile profile,
        List<ImportValue> listProps, string emailSenderAddress)
    {
        if (profile.UniqueTaskRequired)
            throw new EmailImportException(
                $"Profil '{profile.Name}': Vorgang zu '{mail.Subject}' nicht gefunden – Import übersprungen.");

        var task = os.CreateObject<Task>();

        var customerIDItem = listProps.FirstOrDefault(i => i.Name == "CustomerID" && i.Value.IsNotEmptyOrWhiteSpace());
        if (customerIDItem != null)
        {
            if (profile.UniqueContactRequired &&
                await os.GetObjectsQuery<Contact>().Where(c => c.CustomerID == customerIDItem.Value).Take(2).CountAsync() > 1)
                throw new EmailImportException(
                    $"Profil '{profile.Name}': Kundennummer '{customerIDItem.Value}' ist mehreren Kontakten zugeordnet – Import übersprungen.");

            await task.FillTaskFromCustomerID(os, customerIDItem.Value);
        }

        if (task.Contact == null)
            await task.FillTaskFromFirstSelectedMail(os, mail.Subject, emailSenderAddress);

        return task;
    }

    /// <summary>
    /// OIContactID takes precedence over Contact.Oid. A key that is present but matches nothing
    /// throws instead of returning null; if several contacts match, the first is taken.
    /// </summary>
    private static async Task<Contact?> FindContactByKeysAsync(List<ImportValue> listProps, IObjectSpace os,
        ImportProfile profile)
    {
        var oiContactIdItem = listProps.FirstOrDefault(i => i.Name == "OIContactID" && i.Value.IsNotEmptyOrWhiteSpace());
        if (oiContactIdItem != null)
        {
            return await os.GetObjectsQuery<Contact>().FirstOrDefaultAsync(x => x.OIContactID == oiContactIdItem.Value)
                ?? throw new EmailImportException(
                    $"Profil '{profile.Name}': Kontakt mit OIContactID '{oiContactIdItem.Value}' nicht gefunden – Import übersprungen.");
        }

        var contactOidItem = listProps.FirstOrDefault(i => i.Name == "Contact.Oid" && i.Value.IsNotEmptyOrWhiteSpace());
        if (contactOidItem != null)
        {
            if (!Guid.TryParse(contactOidItem.Value, out var contactOid))
                throw new EmailImportException(
                    $"Profil '{profile.Name}': Contact.Oid '{contactOidItem.Value}' ist keine gültige GUID – Import übersprungen.");

            return await os.GetObjectsQuery<Contact>().FirstOrDefaultAsync(x => x.Oid == contactOid)
                ?? throw new EmailImportException(
                    $"Profil '{profile.Name}': Kontakt mit Oid '{contactOidItem.Value}' nicht gefunden – Import übersprungen.");
        }

        return null;
    }

    /// <summary>
    /// Writes the mapped contact fields into the existing contact, or into a new one, and finally
    /// attaches it to the task. Master-data references, fixed fields, custom UP members, titles,
    /// the three addresses and the phone numbers are handled in separate passes.
    /// </summary>
    private static async System.Threading.Tasks.Task ApplyContactValuesAsync(Task task, Contact? existingContact,
        List<ImportValue> listProps, IObjectSpace os, ImportProfile profile, MailItem mail,
        string emailSenderAddress)
    {
        var c = existingContact ?? task.Contact;

        // With no contact and UniqueContactRequired set, this branch always throws. The message is
        // more specific when the sender address belongs to several contacts. Otherwise a new
        // contact is created.
        if (c is null)
        {
            if (profile.UniqueContactRequired)
            {
                var (contact, unique) =
                    await os.GetContactFromEmailAddress(emailSenderAddress, returnOnlyIfUniqueEMail: false);
                if (contact is not null && !unique)
                    throw new EmailImportException(
                        $"Profil '{profile.Name}': Absenderadresse '{emailSenderAddress}' ist mehreren Kontakten zugeordnet – Import übersprungen.");
                throw new EmailImportException(
                    $"Profil '{profile.Name}': Kontakt zu '{mail.Subject}' nicht gefunden – Import übersprungen.");
            }
            c = os.CreateObject<Contact>();
        }

        // The sender address is written first; a mapped Email1Address in the loop below may set it
        // again.
        c.Email1Address = emailSenderAddress;

        var contactType = c.GetType();
        var masterDataSetters = BuildMasterDataSetters(c, os, profile, "Kontaktteil");

        foreach (var item in listProps)
        {
            // The "Contact." prefix is stripped, so "Contact.LastName" and "LastName" both reach
            // the contact. Names matching no branch are ignored here.
            var name = item.Name.StartsWith("Contact.") ? item.Name[8..] : item.Name;

            // Master-data references are resolved by name through GetOrCreateMasterData.
            if (masterDataSetters.TryGetValue(name, out var setter))
            {
                setter(item.Value);
            }
            else if (name == "SelectedMailingAddress")
            {
                // A mailing address that does not parse is ignored.
                if (Enum.TryParse<MailingAddress>(item.Value, out var ma))
                    c.SelectedMailingAddress = ma;
            }
            else if (name == nameof(Contact.ForeignID))
            {
                c.ForeignID = item.Value;
            }
            else if (name.EqualsAny(nameof(Contact.FirstName), nameof(Contact.LastName), nameof(Contact.MiddleName),
                         nameof(Contact.CompanyName), nameof(Contact.Department), nameof(Contact.OfficeLocation),
                         nameof(Contact.Suffix), nameof(Contact.Nickname), nameof(Contact.Email1Address),
                         nameof(Contact.Email2Address), nameof(Contact.Email3Address), nameof(Contact.Birthday),
                         nameof(Contact.WebPage), nameof(Contact.CustomerID)))
            {
                var prop = contactType.GetProperty(name);
                if (prop == null)
                    throw new EmailImportException(
                        $"Importprofil '{profile.Name}' Kontaktteil: {name} nicht gefunden - Anlage übersprungen!");

                // The check covers both DateTime and nullable DateTime, since both full names
                // contain "DateTime". Dates that do not parse are skipped.
                if (prop.PropertyType.FullName!.Contains("DateTime"))
                {
                    if (DateTime.TryParse(item.Value, out var dt))
                        c.SetPropertyValue(name, dt);
                }
                else
                {
                    c.SetPropertyValue(name, item.Value);
                }
            }
            else if (name.StartsWith("UP"))
            {
                // Unknown UP members are skipped here; ValidateUserProperties has already rejected
                // them earlier.
                var memberInfo = c.ClassInfo.FindMember(name);
                if (memberInfo.IsNotNull())
                {
                    if (memberInfo.MemberType.FullName!.Contains("DateTime"))
                    {
                        if (DateTime.TryParse(item.Value, out var dt))
                            c.SetMemberValue(name, dt);
                    }
                    else
                    {
                        c.SetMemberValue(name, item.Value);
                    }
                }
            }
        }

        // Titles are resolved or created as master data, but only their Name string is stored on
        // the contact.
        var titleItem = listProps.FirstOrDefault(p => p.Name == "Title" || p.Name == "Contact.Title");
        if (titleItem != null)
            c.Title = GetOrCreateMasterData<Title>("Title", titleItem.Value, os, profile, "Kontaktteil")?.Name;

        var titleAcademicItem = listProps.FirstOrDefault(p => p.Name == "TitleAcademic" || p.Name == "Contact.TitleAcademic");
        if (titleAcademicItem != null)
            c.TitleAcademic = GetOrCreateMasterData<TitleAcademic>("TitleAcademic", titleAcademicItem.Value, os, profile, "Kontaktteil")?.Name;

        var titlePredicateItem = listProps.FirstOrDefault(p => p.Name == "TitlePredicate" || p.Name == "Contact.TitlePredicate");
        if (titlePredicateItem != null)
            c.TitlePredicate = GetOrCreateMasterData<TitlePredicate>("TitlePredicate", titlePredicateItem.Value, os, profile, "Kontaktteil")?.Name;

        // Fields such as "BusinessAddress.City" or "Contact.HomeAddress.Street" target
        // sub-properties of the matching address.
        string[] addressPropNames = { "BusinessAddress", "HomeAddress", "OtherAddress" };
        foreach (var addressPropName in addressPropNames)
        {
            var addressItems = listProps
                .Where(p => p.Name.StartsWith(addressPropName + ".") || p.Name.StartsWith("Contact." + addressPropName + "."))
                .ToList();

            if (addressItems.Count == 0)
                continue;

            var addrProp = contactType.GetProperty(addressPropName);
            var addr = (Address)addrProp.GetValue(c);
            // The address object is created and attached on first use.
            if (addr == null)
            {
                addr = os.CreateObject<Address>();
                addrProp.SetValue(c, addr);
            }

            var subType = typeof(Address);
            foreach (var item in addressItems)
            {
                // Example: "Contact.BusinessAddress.City" becomes "BusinessAddress.City", then
                // "City".
                var subPropName = (item.Name.StartsWith("Contact.") ? item.Name[8..] : item.Name)[(addressPropName.Length + 1)..];
                if (subPropName == "Country")
                {
                    // Country is master data; the full field name is passed only for the error
                    // message.
                    addr.Country = GetOrCreateMasterData<Country>(item.Name, item.Value, os, profile, "Kontaktteil");
                }
                else
                {
                    // Unknown or read-only address properties are ignored.
                    var prop = subType.GetProperty(subPropName);
                    if (prop is not null && prop.CanWrite)
                        prop.SetValue(addr, item.Value);
                }
            }
        }

        // Numbers are compared in their pure form. An incoming number equal to an existing one
        // only changes that entry's type; otherwise a new PhoneNumber with the trimmed input is
        // added to the contact.
        foreach (var (alias, type) in _phoneAliasMap)
        {
            var item = listProps.FirstOrDefault(p => p.Name == $"Contact.{alias}" || p.Name == alias);
            if (item == null)
                continue;

            var pureIncoming = PhoneNumber.ToPureNumber(item.Value);
            if (pureIncoming.IsEmptyOrWhiteSpace())
                continue;

            var existing = c.PhoneNumbers.FirstOrDefault(n => PhoneNumber.ToPureNumber(n.Number) == pureIncoming);
            if (existing is not null)
            {
                existing.PhoneType = type;
            }
            else
            {
                var phone = os.CreateObject<PhoneNumber>();
                phone.PhoneType = type;
                phone.Number = item.Value.Trim();
                phone.Contact = c;
            }
        }

        // The profile's contact branch is the final value, set after all mapped fields.
        c.Branch = profile.BranchContact;

        task.Contact = c;
    }

    /// <summary>
    /// Skips every "Contact." name. Each remaining name goes to a master-data setter, the fixed
    /// task fields, a custom UP member, or the entry-user lookup, in that order. Returns the entry
    /// user, or null when no "Benutzer der Einträge" value is present or matches.
    /// </summary>
    private static ApplicationUser? ApplyTaskValues(Task task, List<ImportValue> listProps, IObjectSpace os,
        ImportProfile profile)
    {
        ApplicationUser? taskUser = null;
        var taskType = task.GetType();
        var masterDataSetters = BuildMasterDataSetters(task, os, profile, "Vorgangsteil");

        foreach (var prop in listProps.Where(prop => !prop.Name.StartsWith("Contact.")))
        {
            if (masterDataSetters.TryGetValue(prop.Name, out var setter))
            {
                setter(prop.Value);
            }
            else if (prop.Name.EqualsAny(nameof(Task.Subject), nameof(Task.Importance), nameof(Task.ForeignID),
                         nameof(Task.StartDate), nameof(Task.Deadline), nameof(Task.DueDate), PropertyNameIstErledigt))
            {
                var taskProp = taskType.GetProperty(prop.Name);
                // The property check is skipped for IstErledigt, which is not a real property.
                if (prop.Name != PropertyNameIstErledigt && taskProp == null && !prop.Name.StartsWith("UP"))
                    throw new EmailImportException(
                        $"Das Importprofil '{profile.Name}' (Vorgangsteil) ist fehlerhaft konfiguriert!{Environment.NewLine.Repeat(2)}{prop.Name} existiert nicht.{Environment.NewLine.Repeat(2)}Die Anlage wird übersprungen!");

                if (prop.Name == nameof(Task.Subject))
                {
                    // An existing subject is kept; a new one is cut to 150 characters.
                    if (task.Subject.IsEmptyOrWhiteSpace())
                        task.Subject = prop.Value.TrimToMaxLength(150);
                }
                else if (prop.Name == nameof(Task.Importance))
                {
                    // Enum.Parse throws on an unknown name, which aborts the import.
                    task.Importance = Enum.Parse<Importance>(prop.Value);
                }
                else if (prop.Name == PropertyNameIstErledigt)
                {
                    ApplyIstErledigt(task, prop.Value, os);
                }
                else if (taskProp!.PropertyType.FullName!.Contains("DateTime"))
                {
                    if (DateTime.TryParse(prop.Value, out var dt))
                        task.SetPropertyValue(prop.Name, dt);
                }
                else
                {
                    task.SetPropertyValue(prop.Name, prop.Value);
                }
            }
            else if (prop.Name.StartsWith("UP"))
            {
                var memberInfo = task.ClassInfo.FindMember(prop.Name);
                if (memberInfo.IsNotNull())
                {
                    if (memberInfo.MemberType.FullName!.Contains("DateTime"))
                    {
                        var dt = DateTime.Parse(prop.Value);
                        task.SetMemberValue(prop.Name, dt);
                    }
                    else
                    {
                        task.SetMemberValue(prop.Name, prop.Value);
                    }
                }
            }
            else if (prop.Name == "Benutzer der Einträge")
            {
                // Null when no user has that name.
                taskUser = os.FirstOrDefault<ApplicationUser>(x => x.UserName == prop.Value);
            }
        }

        return taskUser;
    }

    /// <summary>
    /// A user found through the criteria path takes precedence over the profile's fixed user. If
    /// neither exists, the task user stays unchanged.
    /// </summary>
    private static void AssignTaskUser(Task task, IObjectSpace os, ImportProfile profile)
    {
        var userFromCriteria = profile.UserTaskCriteria.IsNotEmptyOrWhiteSpace()
            ? ResolveUserFromTaskCriteria(task, profile.UserTaskCriteria, os)
            : null;

        if (userFromCriteria is not null)
            task.User = userFromCriteria;
        else if (profile.UserTask is not null)
            task.User = os.GetObject(profile.UserTask);
    }

    /// <summary>
    /// Reads the criteria as a dotted member path, optionally wrapped in braces such as
    /// "{Contact.X}", and walks it from the task, using XPO members first and CLR properties
    /// second. An ApplicationUser at the end is returned directly, and a non-blank string is
    /// treated as a user name. A missing segment, a null in between or any exception yields null.
    /// </summary>
    private static ApplicationUser? ResolveUserFromTaskCriteria(Task? task, string? criteria, IObjectSpace? os)
    {
        if (task is null || criteria.IsEmptyOrWhiteSpace())
            return null;

        try
        {
            var pathExpression = criteria!.Trim();
            if (pathExpression.StartsWith("{") && pathExpression.EndsWith("}"))
                pathExpression = pathExpression[1..^1];

            object? current = task;
            foreach (var segment in pathExpression.Split('.'))
            {
                if (current is null)
                    return null;

                if (current is XPBaseObject xpb && xpb.ClassInfo.GetMember(segment) is not null)
                {
                    current = xpb.GetMemberValue(segment);
                    continue;
                }

                var p = current.GetType().GetProperty(segment);
                if (p is null)
                    return null;

                current = p.GetValue(current);
            }

            if (current is ApplicationUser user)
                return user;

            if (current is string str && str.IsNotEmptyOrWhiteSpace())
                return os?.FirstOrDefault<ApplicationUser>(u => u.UserName == str);

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// One entry per static type argument, filled on first use and shared across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> _masterDataPropertiesCache = new();

    /// <summary>
    /// Caches the writable properties whose type derives from SimpleBaseObjectOid, then builds one
    /// setter per property name. Each setter resolves or creates the master-data object for a value
    /// and assigns it to this target.
    /// </summary>
    private static Dictionary<string, Action<string>> BuildMasterDataSetters<TTarget>(
        TTarget target, IObjectSpace os, ImportProfile profile, string context)
    {
        var masterDataProps = _masterDataPropertiesCache.GetOrAdd(typeof(TTarget),
            type => type.GetProperties()
                .Where(p => p.CanWrite && p.PropertyType.IsSubclassOf(typeof(SimpleBaseObjectOid)))
                .ToArray());

        var setters = new Dictionary<string, Action<string>>();
        foreach (var prop in masterDataProps)
        {
            setters[prop.Name] = value =>
                prop.SetValue(target,
                    GetOrCreateMasterData(prop.PropertyType, prop.Name, value, os, profile, context));
        }

        return setters;
    }

    /// <summary>
    /// Sucht in <paramref name="os"/> nach einem Stammdatensatz mit dem gegebenen Namen.
    /// Falls nicht vorhanden, wird entsprechend der Profil-Einstellung
    /// <see cref="ImportProfile.CreateMasterdataValuesIfNotExists"/> entweder ein neuer
    /// Datensatz angelegt oder eine <see cref="EmailImportException"/> geworfen.
    /// </summary>
    private static TMasterDataType? GetOrCreateMasterData<TMasterDataType>(string propertyName, string value,
        IObjectSpace os, ImportProfile profile, string context) where TMasterDataType : class
        => (TMasterDataType?)GetOrCreateMasterData(typeof(TMasterDataType), propertyName, value, os, profile, context);

    /// <summary>
    /// Matches names case-insensitively by comparing upper-cased values. The third argument to
    /// FindObject also searches unsaved objects in os, so a value created earlier in the same
    /// import is reused instead of duplicated. A blank value returns null, which clears the
    /// reference.
    /// </summary>
    private static object? GetOrCreateMasterData(Type masterDataType, string propertyName, string value,
        IObjectSpace os, ImportProfile profile, string context)
    {
        if (value.IsEmptyOrWhiteSpace())
            return null;

        var nameProp = masterDataType.GetProperty("Name")
                       ?? throw new InvalidOperationException($"Der Typ {masterDataType.Name} hat keine 'Name' Property.");
        // Names are stored trimmed and cut to 100 characters, and lookups use the same form.
        var trimmedValue = value.Trim().TrimToMaxLength(100)?.Trim();

        // Vergleich ohne Beachtung der Groß-/Kleinschreibung.
        string upperValue = trimmedValue.ToUpper();
        CriteriaOperator naming = CriteriaOperator.Parse(
            $"Upper([{nameProp.Name}]) = ?",
            upperValue);

        var existing = os.FindObject(masterDataType, naming, true);
        if (existing is null)
        {
            if (profile.CreateMasterdataValuesIfNotExists)
            {
                existing = os.CreateObject(masterDataType);
                nameProp.SetValue(existing, trimmedValue);
            }
            else
            {
                // The XAF display name, or the type name, is used only for the error text.
                var typeInfo = DevExpress.ExpressApp.XafTypesInfo.Instance.FindTypeInfo(masterDataType);
                var displayName = typeInfo?.FindAttribute<DevExpress.ExpressApp.DC.XafDisplayNameAttribute>()?.DisplayName
                                  ?? typeInfo?.Name
                                  ?? masterDataType.Name;

                throw new EmailImportException(
                    $"Profil '{profile.Name}' ({context}): '{value}' ({displayName}) für '{propertyName}' nicht gefunden, Anlage gesperrt – Import übersprungen.");
            }
        }

        return existing;
    }

    /// <summary>
    /// Runs the separator regex over the body, strips control characters, maps field names through
    /// the profile, and fills defaults for blank mapped values. It adds mappings with defaults that
    /// never appeared, a Subject fallback, and an IstErledigt value of false when that field is
    /// mapped but absent. Exceptions for a single match are logged, and that field is skipped.
    /// </summary>
    internal static List<ImportValue> GetMailImportPropValuesFromMail(MailItem mail, ImportProfile profil)
    {
        var result = new List<ImportValue>();
        var mappingsLookup = new Dictionary<string, MappingtItem>();
        // TryAdd keeps the first mapping when several share the same trimmed e-mail name.
        foreach (var mapping in profil.Mappings.Where(x => x.NameInEMail.IsNotEmptyOrWhiteSpace()))
            mappingsLookup.TryAdd(mapping.NameInEMail!.Trim(), mapping);

        foreach (Match match in GetFieldRegex(profil.Separator).Matches(mail.Body))
        {
            try
            {
                var fieldName = RemoveControlChars(match.Groups["Field"].Value).Trim();
                if (fieldName.IsEmpty())
                    continue;
                var valueRaw = NormalizeValue(match.Groups["Value"].Value);

                if (mappingsLookup.TryGetValue(fieldName, out var mapping))
                {
                    if (mapping.DefaultValueString.IsNotEmptyOrWhiteSpace() && valueRaw.IsEmptyOrWhiteSpace())
                        valueRaw = ResolveDefaultValue(mapping.DefaultValueString);
                    // The target name is NameInElledex, or NameInEMail when that is blank;
                    // unmapped fields keep their name from the body.
                    fieldName = mapping.NameInElledex.IfEmptyOrWhiteSpace(mapping.NameInEMail);
                }

                // Empty values are dropped, so the later lookups treat them as absent.
                if (valueRaw.IsNotEmpty())
                    result.Add(new ImportValue(fieldName, valueRaw));
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        // Vollständig feldlos übertragene Zuordnungen mit Defaultwert mit dem Defaultwert aufnehmen
        foreach (var mapping in profil.Mappings.Where(x =>
            x.DefaultValueString.IsNotEmptyOrWhiteSpace() &&
            !result.Any(y => y.Name == x.NameInElledex)))
        {
            // Mappings with a default whose target name was never filled get the default even
            // without a field in the body. A default without a target name is a configuration
            // error.
            if (mapping.NameInElledex.IsEmptyOrWhiteSpace())
                throw new EmailImportException(
                    $"Das Importprofil '{profil.Name}' ist fehlerhaft konfiguriert!{Environment.NewLine.Repeat(2)}Die Feldzuordnung '{mapping.NameInEMail}' hat den Standardwert '{mapping.DefaultValueString}', aber keinen 'Name in Elledex'.{Environment.NewLine.Repeat(2)}Die Anlage wird übersprungen!");
            result.Add(new ImportValue(mapping.NameInElledex!,
                ResolveDefaultValue(mapping.DefaultValueString)));
        }

        // The mail subject is the fallback, so ApplyTaskValues always receives a Subject entry.
        if (!result.Any(y => y.Name == "Subject"))
            result.Add(new ImportValue("Subject", mail.Subject));

        // A mapped IstErledigt that is missing from the body counts as false, which reopens a
        // completed task.
        if (profil.Mappings.Any(x => x.NameInElledex == PropertyNameIstErledigt) &&
            !result.Any(x => x.Name == PropertyNameIstErledigt))
            result.Add(new ImportValue(PropertyNameIstErledigt, false.ToString()));

        return result;
    }

    /// <summary>
    /// Splits on line feeds, removes control characters (including carriage returns), joins the
    /// lines with Environment.NewLine and trims. Example: "a\r\nb\n" becomes "a", a new line, then
    /// "b".
    /// </summary>
    private static string NormalizeValue(string value)
    {
        var sb = new StringBuilder();

        foreach (var item in value.Split('\n'))
        {
            sb.Append(RemoveControlChars(item));
            if (!sb.ToString().EndsWith(Environment.NewLine)) sb.Append(Environment.NewLine);
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// One compiled regex per separator, shared across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> _fieldRegexCache = new();

    /// <summary>
    /// The field is a run of characters without separator or line feed that ends in a word
    /// character or dot; the value runs over non-separator characters up to a line feed or the end.
    /// Because the value may span lines, "Text: a\nb\nOrt: X" yields Text = "a\nb" and Ort = "X".
    /// The separator is backslash-escaped for the pattern.
    /// </summary>
    private static Regex GetFieldRegex(string separator) =>
        _fieldRegexCache.GetOrAdd(separator, sep => new Regex(
            @"(?'Field'[^{0}\n]+(\w|\.))\s*{0}\s*(?'Value'[^{0}]+(\n|$))".FormatWith(@"\" + sep),
            RegexOptions.Compiled));

    /// <summary>
    /// Removes every character for which char.IsControl is true.
    /// </summary>
    private static string RemoveControlChars(string text) => string.Concat(text.Where(c => !char.IsControl(c)));

    /// <summary>
    /// Maps each phone field name, with or without the "Contact." prefix, to the phone type stored
    /// on the PhoneNumber.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PhoneType> _phoneAliasMap =
        new Dictionary<string, PhoneType>
        {
            { nameof(Contact.BusinessPhoneNumber), PhoneType.Business },
            { nameof(Contact.BusinessPhoneNumber2), PhoneType.Business2 },
            { nameof(Contact.MobilePhoneNumber), PhoneType.Mobile },
            { nameof(Contact.HomePhoneNumber), PhoneType.HomePhone },
            { nameof(Contact.OtherPhoneNumber), PhoneType.Other },
            { nameof(Contact.BusinessFaxNumber), PhoneType.FaxBusiness }
        };

    /// <summary>
    /// License names for which the yearly contact-task path is active; they are compared
    /// case-insensitively.
    /// </summary>
    private static readonly string[] _kontaktakteLicenseNames = new[]
    {
        "Beispielkanzlei Nord",
        "Demo Lizenz Süd"
    };

    // Löst feste Platzhalter für Standardwerte auf.
    private static string ResolveDefaultValue(string defaultValue) => defaultValue switch
    {
        "Aktuelles Jahr" => DateTime.Now.Year.ToString(),
        _ => defaultValue
    };

    /// <summary>
    /// A null mail or a blank subject never matches, not even a wildcard profile.
    /// </summary>
    internal static bool SubjectMatches(MailItem? mail, ImportProfile profile)
    {
        if (mail is null || mail.Subject.IsEmptyOrWhiteSpace())
            return false;

        return SubjectMatches(mail.Subject, profile);
    }

    /// <summary>
    /// A blank filter or "*" matches any subject. A leading "*" means ends with, a trailing "*"
    /// means starts with, and anything else means contains, all case-insensitive. Example:
    /// "Anfrage*" matches "anfrage 42".
    /// </summary>
    internal static bool SubjectMatches(string? mailSubject, ImportProfile profile)
    {
        if (profile is null)
            return false;

        if (profile.EmailSubject.IsEmptyOrWhiteSpace() || profile.EmailSubject.Equals("*"))
            return true;

        mailSubject ??= string.Empty;

        var filterExpression = profile.EmailSubject;

        if (filterExpression.StartsWith("*"))
            return mailSubject.EndsWith(filterExpression[1..], StringComparison.InvariantCultureIgnoreCase);

        if (filterExpression.EndsWith("*"))
            return mailSubject.StartsWith(filterExpression[..^1], StringComparison.InvariantCultureIgnoreCase);

        return mailSubject.Contains(filterExpression, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// One parsed field: the target name after mapping and the normalized value.
    /// </summary>
    internal record ImportValue(string Name, string Value);
}
