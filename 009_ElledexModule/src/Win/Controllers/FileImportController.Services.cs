/*
 * Imports dropped or watched mail files and links mails that were already filed.
 * ImportMailFilesAsync reads each file into a MailItem and splits off the mails already filed. The
 * user chooses to link, show or skip those; the rest are imported one by one, and the chosen ones
 * are linked last. Linking looks for a task referenced in the mail body. With one, it links
 * directly through IMailLinkService; without one, it goes through AddFileToTaskAction so the user
 * picks the task. Temp copies travel with the mail and are discarded on failure and skip paths.
 * CheckNewFile filters files from the watched folder and routes mails to import and other files to
 * task selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Mail;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Services;
using Elledex.Module.Win.Drop;
using Elledex.Module.Win.Forms;
using Elledex.Module.Win.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Elledex.Module.Win.Controllers;

public partial class FileImportController
{
    private Task ImportMsgFileAndOpenTaskAsync(string filePath, Elledex.Module.Drop.DropModifiers keyStates)
    {
        // The watched file is passed as not a temp copy, so its path goes on as the original file
        // path.
        return ImportMailFilesAsync([new MailDropFile(filePath, false)], keyStates);
    }

    /// <summary>
    /// Imports the given mail files (eml or msg) into tasks.
    /// </summary>
    public Task ImportMailFilesAndOpenTaskAsync(IEnumerable<MailDropFile> files, Elledex.Module.Drop.DropModifiers keyStates)
    {
        return ImportMailFilesAsync(files, keyStates);
    }

    /// <summary>
    /// Imports the given mail files through the filing module.
    /// </summary>
    private async Task ImportMailFilesAsync(IEnumerable<MailDropFile> files, Elledex.Module.Drop.DropModifiers keyStates)
    {
        // read holds the mails still to import; entries found to be filed are removed from it
        // below.
        var read = new List<(MailItem Mail, MailDropFile File)>();
        // Mails that have already been filed into a task. They are offered to be linked instead of re-filed.
        var toLink = new List<(MailItem Mail, MailDropFile File, IReadOnlyList<FiledMailTask> FiledIn)>();
        // Already filed mails, so that their temp files can be discarded when an error occurs.
        var alreadyFiledMails = new List<MailItem>();
        try
        {
            var readOptions = new MailReadOptions(dropCompressedRtfBody: true);
            // A null sequence is treated as empty.
            foreach (var file in files ?? [])
            {
                try
                {
                    var reader = MailSources.FromFile(file.Path);
                    var items = await reader.GetMailsAsync(readOptions).ConfigureAwait(true);
                    var mail = items.FirstOrDefault()
                        ?? throw new InvalidOperationException($"Die E-Mail konnte nicht gelesen werden: {file.Path}");
                    // A temp-copy source becomes owned by the mail, and an ownership flag the
                    // reader already set is kept.
                    mail.OwnsSourceFile |= file.IsTempCopy;
                    read.Add((mail, file));
                }
                catch (Exception exception)
                {
                    // A file that fails to read is reported on its own and skipped, and the rest
                    // go on. Its temp copy is discarded directly because no mail owns it yet.
                    if (file.IsTempCopy)
                    {
                        MailTempFolder.Discard(file.Path);
                    }
                    exception.ShowWithoutThrowException(Application, STR_ErrorText);
                }
            }
            if (read.Count == 0)
            {
                return;
            }

            var filed = await FindFiledMailsAsync(read.Select(x => x.Mail).ToList()).ConfigureAwait(true);
            var alreadyFiled = read.Where(x => filed.ContainsKey(x.Mail)).ToList();
            // Tuples compare by value, so Remove drops exactly these entries from read.
            foreach (var entry in alreadyFiled)
            {
                read.Remove(entry);
                alreadyFiledMails.Add(entry.Mail);
            }
            if (alreadyFiled.Count > 0)
            {
                var choice = await AskLinkOrShowAsync(alreadyFiled.Select(x => (x.Mail.Subject, (IReadOnlyList<FiledMailTask>)filed[x.Mail])).ToList()).ConfigureAwait(true);
                if (choice == FiledMailLinkChoice.Link)
                {
                    toLink.AddRange(alreadyFiled.Select(x => (x.Mail, x.File, (IReadOnlyList<FiledMailTask>)filed[x.Mail])));
                }
                else if (choice == FiledMailLinkChoice.Show)
                {
                    // Show: originals that are not temp copies go to the recycle bin, since the
                    // mail is already in its task; temp copies are only discarded.
                    foreach (var (mail, file) in alreadyFiled)
                    {
                        mail.DiscardOwnedTempFiles();
                        if (!file.IsTempCopy)
                        {
                            MoveToRecycleBin(file.Path);
                        }
                    }
                    OpenFiledTasksInstead(alreadyFiled.Select(x => (x.Mail.Subject, (IReadOnlyList<FiledMailTask>)filed[x.Mail])).ToList());
                }
                else
                {
                    // Skip: only the temp files are freed, and originals stay where they are.
                    foreach (var (mail, _) in alreadyFiled)
                    {
                        mail.DiscardOwnedTempFiles();
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // An unexpected error frees the temp files of every mail read so far, pending or
            // already filed, and stops. The mails to link are among alreadyFiledMails.
            foreach (var entry in read)
            {
                entry.Mail.DiscardOwnedTempFiles();
            }
            foreach (var mail in alreadyFiledMails)
            {
                mail.DiscardOwnedTempFiles();
            }
            exception.ShowWithoutThrowException(Application, STR_ErrorText);
            return;
        }
        // Imports run one after another, awaited, outside the try. The original path is null for
        // temp copies, so they are not handled as originals.
        foreach (var entry in read)
        {
            var mail = entry.Mail;
            var file = entry.File;
            await ImportMailFileAsync(mail, file.Path, file.IsTempCopy ? null : file.Path, keyStates).ConfigureAwait(true);
        }

        foreach (var entry in toLink)
        {
            var mail = entry.Mail;
            var file = entry.File;
            var recordedIn = entry.FiledIn;
            try
            {
                // The mail's own source path is preferred, and the dropped path is used when it is
                // blank.
                var para = new AddFileToTaskActionParameter(mail.SourceFilePath.IsNotEmptyOrWhiteSpace() ? mail.SourceFilePath! : file.Path)
                {
                    OriginalFilePath = file.IsTempCopy ? null : file.Path,
                    TempCopyOwner = mail,
                    LinkSource = FiledMailRules.PickEntryToLink(recordedIn),
                    FiledIn = recordedIn,
                    MailSubject = mail.Subject
                };
                await LinkMailAsync(para, mail.Body).ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                mail.DiscardOwnedTempFiles();
                exception.ShowWithoutThrowException(Application, STR_ErrorText);
            }
        }
    }

    /// <summary>
    /// Asks the user whether the given already filed mails should be linked into their task entries again or simply
    /// opened instead.
    /// </summary>
    private async Task<FiledMailLinkChoice> AskLinkOrShowAsync(IReadOnlyCollection<(string MailSubject, IReadOnlyList<FiledMailTask> FiledIn)> mails)
    {
        // FiledMailRules builds the question and options and parses the answer, so the three
        // choices are defined there.
        var answer = await Application.ServiceProvider.MessagingService
            .GetUserChoiceAsync(FiledMailRules.AskLinkOrShow(mails), "Bereits abgelegt", FiledMailRules.LinkInTaskOptions).ConfigureAwait(true);
        return FiledMailRules.ParseLinkChoice(answer);
    }

    /// <summary>
    /// Returns the id of the task referenced in the mail body, or null when the mail does not point to a task.
    /// </summary>
    private Guid? FindTaskOidFromMailBody(string body)
    {
        using var os = Application.CreateObjectSpace<Elledex.Module.BusinessObjects.Task>();
        // The first id that matches a task by Oid text or OITaskID wins; the object space is only
        // used for this lookup and is disposed on return.
        foreach (var oi in OutlookExtensions.GetOITaskIDsFromMailBody(body))
        {
            var task = os.FindObject<Elledex.Module.BusinessObjects.Task>(
                CriteriaOperator.FromLambda<Elledex.Module.BusinessObjects.Task>(x => x.Oid.ToString() == oi || x.OITaskID == oi));
            if (task is not null)
            {
                return task.Oid;
            }
        }
        return null;
    }

    /// <summary>
    /// Links the already filed mail into the task referenced in its body, or lets the user choose the task when the
    /// body references none.
    /// </summary>
    private async Task LinkMailAsync(AddFileToTaskActionParameter parameter, string mailBody)
    {
        // With no entry to link from, the user is told and temp copies are discarded; Outlook is
        // left untouched.
        if (parameter.LinkSource is null)
        {
            Application.ServiceProvider.MessagingService
                .ShowInfoBox($"{parameter.MailSubject}: Es wurde kein Eintrag zum Verlinken gefunden.", "Hinweis");
            DiscardTempCopies(parameter);
            return;
        }

        var taskOid = FindTaskOidFromMailBody(mailBody);
        if (taskOid is not null)
        {
            parameter.HandedOver = true;
            // If the mail is already filed in the referenced task, nothing is linked, but the
            // finish step still runs: the original is moved, temp files are discarded, and Outlook
            // is marked or deleted.
            if (FiledMailRules.Decide(parameter.FiledIn, taskOid.Value) == FiledMailDecision.AlreadyInTarget)
            {
                Application.ServiceProvider.MessagingService
                    .ShowInfoBox(MailFilingFollowUp.DescribeAlreadyFiled([parameter.MailSubject]), "Hinweis");
                FinishLinkedMail(parameter);
                return;
            }
            await LinkMailInTaskAsync(taskOid.Value, parameter).ConfigureAwait(true);
        }
        else
        {
            // With no reference, the task selection dialog opens with LinkSource set, and after
            // accept AddFileToTaskWorker routes it to linking.
            RunInUIThread(() => AddFileToTaskAction.DoExecute(parameter));
        }
    }

    /// <summary>
    /// Links the mail into the given task from the already filed entry.
    /// </summary>
    private async Task LinkMailInTaskAsync(Guid taskOid, AddFileToTaskActionParameter parameter)
    {
        try
        {
            MailLinkResult result;
            using (var waitForm = new WaitForm(Frame))
            {
                waitForm.SetText("E-Mail wird verlinkt …", parameter.MailSubject ?? "", true);
                // Only the chosen source entry is linked; the values of result.Linked are passed
                // on as the entry ids to show.
                result = await Application.ServiceProvider.GetRequiredService<IMailLinkService>().LinkAsync(
                    taskOid, [parameter.LinkSource!.EntryOid]).ConfigureAwait(true);
            }
            // An empty Linked without an error still counts as a failure, and the fallback text
            // then says the entry is gone or unreadable.
            if (result.Error is not null || result.Linked.Count == 0)
            {
                result.Error?.Save();
                Application.ServiceProvider.MessagingService.ShowInfoBox(
                    $"Die E-Mail konnte nicht verlinkt werden:{Environment.NewLine}{result.Error?.Message ?? "Der Eintrag der Mail ist nicht mehr vorhanden oder nicht lesbar."}",
                    "Hinweis");
                DiscardTempCopies(parameter);
                return;
            }

            ShowTaskAfterFiling(taskOid, result.Linked.Values.ToList());
            FinishLinkedMail(parameter);
        }
        catch (Exception ex)
        {
            DiscardTempCopies(parameter);
            ex.ShowWithoutThrowException(Application, "Die E-Mail konnte nicht verlinkt werden.");
        }
    }

    /// <summary>
    /// Moves the original file to the recycle bin, discards the temp copies and marks or deletes the mail within Outlook.
    /// </summary>
    private static void FinishLinkedMail(AddFileToTaskActionParameter parameter)
    {
        // Order: the original goes to the recycle bin, then temp copies are discarded, then
        // Outlook; an Outlook failure is only saved.
        MoveToRecycleBin(parameter.OriginalFilePath);
        DiscardTempCopies(parameter);
        try
        {
            parameter.MailItemToDeleteOrMarkAfterAddingToTask?.MarkOrDeleteMailInOutlook(
                parameter.DeleteMailItemAfterAddingToTask, GlobalConfig.Instance.DisableOlFlagComplete);
        }
        catch (Exception e)
        {
            e.Save();
        }
    }

    private void AddFileToTaskAction_Execute(object? sender, ParametrizedActionExecuteEventArgs e)
    {
        // Executions without the expected parameter type are ignored.
        if (e.ParameterCurrentValue is not AddFileToTaskActionParameter para)
        {
            return;
        }
        try
        {
            AddFileToTask_DialogTaskSelection(para, e);
        }
        catch (Exception ex)
        {
            ex.ShowWithoutThrowException(Application, STR_ErrorText);
        }
    }

    #region old obsolete code
    /// <summary>
    /// Prüft eine neue Datei im überwachten Ordner. E-Mails werden importiert, andere Dateien über die Auswahl des
    /// Vorgangs hinzugefügt.
    /// </summary>
    protected void CheckNewFile(string filePath, ParametrizedActionExecuteEventArgs e)
    {
        try
        {
            var f = new FileInfo(filePath);
            // E.g. Report.pdf.crdownload (name contains crdownload), ~$Offer.docx (leading ~),
            // desktop.ini and any hidden or read-only file are skipped.
            if (!f.Exists
                || f.Extension.EqualsAny("tmp", "temp", "$$$", "partial", "crdownload")
                || f.Name.ContainsAny("tmp", "temp", "$$$", "partial", "crdownload")
                || f.Name.EqualsAny(StringComparison.CurrentCultureIgnoreCase, "desktop.ini", "elledex.ico")
                || f.Name.StartsWith("~")
                || f.Name.StartsWith("#IP#")
                || f.Name.StartsWith("OutlookElledexUpdate")
                || f.Attributes.HasFlag(FileAttributes.Device)
                || f.Attributes.HasFlag(FileAttributes.Hidden)
                || f.Attributes.HasFlag(FileAttributes.ReadOnly)
                || f.Attributes.HasFlag(FileAttributes.System)
                || f.Attributes.HasFlag(FileAttributes.Temporary)
               )
            {
                return;
            }

            // The watcher reports both Created and Changed events, so the same file can arrive in
            // later batches; LastFile skips a repeat of the path just handled.
            if (LastFile?.FullName == f.FullName)
            {
                return;
            }

            LastFile = f;

            if (MailFormatDetector.HasMailExtension(f.FullName))
            {
                // There is no drag event here, so the modifier keys are read from the keyboard at
                // pickup time.
                var keyStates = DropModifiersWin.FromKeyboard();
                ImportMsgFileAndOpenTaskAsync(f.FullName, keyStates);
            }
            else
            {
                AddFileToTask_DialogTaskSelection(new AddFileToTaskActionParameter(f.FullName), e);
            }
        }
        catch (Exception ex)
        {
            ex.ShowWithoutThrowException(Application, STR_ErrorText);
        }
    }
    #endregion old obsolete code
}
