/*
 * Handles drops of Outlook contacts or of the mails selected in Outlook. For mails, the selection
 * is read and mails already filed are detected. The user then chooses to link them, open their
 * tasks, or skip them. The remaining mails have their encryption resolved and are either dropped
 * onto the task referenced in their body or sent through AddFileToTaskAction to the task selection
 * dialog. Modifier keys at drop time decide attachment extraction (Alt) and whether the mail is
 * deleted from or marked in Outlook afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Mail;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Services;
using Elledex.Module.Win.Drop;
using Elledex.Module.Win.Services;

namespace Elledex.Module.Win.Controllers;

public partial class FileImportController
{
    /// <summary>
    /// Contacts are tried first, and the drop is treated as mails only when the contact import
    /// declines. False means neither applied and the drop was not handled here.
    /// </summary>
    public async Task<bool> TryHandleDragDropContactOrMailAsync(DragEventArgs e)
    {
        if (await TryImportContactAsync(e))
        {
            return true;
        }

        if (await ImportMailsAndOpenTaskAsync(e))
        {
            return true;
        }

        return false;
    }

    private async Task<bool> ImportMailsAndOpenTaskAsync(DragEventArgs e)
    {
        // Only drops carrying the RenPrivateMessages data format count as Outlook mails; any other
        // drop returns false with no side effects.
        if (!e.Data!.GetDataPresent("RenPrivateMessages"))
        {
            return false;
        }

        try
        {
            var keyStates = DropModifiersWin.From(e);
            var storeInOEWithoutProposal = GlobalConfig.Instance.MoveToElledexEMail;
            // With "move to Elledex e-mail" configured, mails are deleted from Outlook unless
            // Ctrl overrides it; Shift always requests deletion.
            var storeInOEPressedBecauseNotInProposal = storeInOEWithoutProposal && !keyStates.CtrlPressedAndAllowed;
            // E.g. MoveToElledexEMail on with no keys gives delete true; with Ctrl it gives false
            // unless Shift is also held. With the setting off, only Shift gives true.
            var deleteMailItemAfterAddingToTask = storeInOEPressedBecauseNotInProposal || keyStates.ShiftPressedAndAllowed;
            // One object space serves all lookups of tasks referenced in mail bodies in the loop
            // below, and it is disposed when the method exits.
            using var objectSpaceForEmails = Application.CreateObjectSpace<Elledex.Module.BusinessObjects.Task>();

            var mails = await MailSources.FromOutlookSelection().GetMailsAsync(
                new MailReadOptions(extractAttachments: keyStates.AltPressedAndAllowed, dropCompressedRtfBody: true));
            // A null or empty selection returns false, so the drop counts as not handled.
            if (mails is not { Count: > 0 })
            {
                return false;
            }

            // FindFiledMailsAsync returns an empty dictionary on lookup errors; every mail is then
            // imported as new.
            var filed = await FindFiledMailsAsync(mails).ConfigureAwait(true);
            var alreadyFiled = mails.Where(filed.ContainsKey).ToList();
            var toLink = new List<MailItem>();
            if (alreadyFiled.Count > 0)
            {
                // One question covers all already filed mails, and the answer applies to each of
                // them.
                var choice = await AskLinkOrShowAsync(alreadyFiled.Select(x => (x.Subject, (IReadOnlyList<FiledMailTask>)filed[x])).ToList()).ConfigureAwait(true);
                if (choice == FiledMailLinkChoice.Link)
                {
                    toLink.AddRange(alreadyFiled);
                }
                else if (choice == FiledMailLinkChoice.Show)
                {
                    // Show: each mail is marked or deleted in Outlook as in a normal import, its
                    // temp files are freed, and the tasks it was filed in are opened. An Outlook
                    // failure is only saved, so the other mails still go on.
                    foreach (var mail in alreadyFiled)
                    {
                        try
                        {
                            mail.MarkOrDeleteMailInOutlook(deleteMailItemAfterAddingToTask, GlobalConfig.Instance.DisableOlFlagComplete);
                        }
                        catch (Exception exception)
                        {
                            exception.Save();
                        }

                        mail.DiscardOwnedTempFiles();
                    }
                    OpenFiledTasksInstead(alreadyFiled.Select(x => (x.Subject, (IReadOnlyList<FiledMailTask>)filed[x])).ToList());
                }
                else
                {
                    // Any other answer skips these mails and only frees their temp files; they are
                    // neither imported nor linked.
                    foreach (var mail in alreadyFiled)
                    {
                        mail.DiscardOwnedTempFiles();
                    }
                }
            }

            var saveFormat = GlobalConfig.Instance.EncryptedMailStorage.ToSaveFormat();
            // Except removes the same MailItem instances found above, so only mails not already
            // filed are imported as new.
            var toImport = mails.Except(alreadyFiled).ToList();
            foreach (var mail in toImport)
            {
                await mail.ResolveEncryptionAsync(Application.ServiceProvider.MessagingService, saveFormat,
                    keyStates.AltPressedAndAllowed, isFileImport: true);

                Elledex.Module.BusinessObjects.Task? taskWithMailLinkInBody = null;
                // The first referenced id that matches a task by Oid text or OITaskID wins.
                foreach (var oi in OutlookExtensions.GetOITaskIDsFromMailBody(mail.Body))
                {
                    var foundTask = objectSpaceForEmails.FindObject<Elledex.Module.BusinessObjects.Task>(
                        CriteriaOperator.FromLambda<Elledex.Module.BusinessObjects.Task>(x => x.Oid.ToString() == oi || x.OITaskID == oi));
                    if (foundTask is not null)
                    {
                        taskWithMailLinkInBody = foundTask;
                        break;
                    }
                }
                if (taskWithMailLinkInBody is not null)
                {
                    var window = Windows.FirstOrDefaultWindowDetailViewFromTaskID(taskWithMailLinkInBody.Oid);
                    // If the task is not open, it is opened and the window looked up again. If it
                    // still is not found, the mail is skipped rather than sent to the dialog.
                    if (window is null)
                    {
                        Application.OpenDetailView(taskWithMailLinkInBody);
                        window = Windows.FirstOrDefaultWindowDetailViewFromTaskID(taskWithMailLinkInBody.Oid);
                    }
                    if (window != null)
                    {
                        await DragDropExtensions.DoDragDrop(e, window, null, [mail], taskWithMailLinkInBody).ConfigureAwait(true);
                    }
                    continue;
                }

                var para = new AddFileToTaskActionParameter(mail.SourceFilePath!)
                {
                    ExtractAttachments = keyStates.AltPressedAndAllowed,
                    MailItemToDeleteOrMarkAfterAddingToTask = mail,
                    DeleteMailItemAfterAddingToTask = deleteMailItemAfterAddingToTask
                };
                // The mail travels in the parameter so that the add flow can mark or delete it in
                // Outlook once it has been added.
                RunInUIThread(() => AddFileToTaskAction.DoExecute(para));
            }

            // Already filed: link the mail into the entries it has been filed in.
            foreach (var mail in toLink)
            {
                try
                {
                    var para = new AddFileToTaskActionParameter(mail.SourceFilePath!)
                    {
                        MailItemToDeleteOrMarkAfterAddingToTask = mail,
                        DeleteMailItemAfterAddingToTask = deleteMailItemAfterAddingToTask,
                        LinkSource = FiledMailRules.PickEntryToLink(filed[mail]),
                        FiledIn = filed[mail],
                        MailSubject = mail.Subject
                    };
                    // Linking runs after all new imports. A failure for one mail frees its temp
                    // files and is reported, and the loop goes on.
                    await LinkMailAsync(para, mail.Body).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    mail.DiscardOwnedTempFiles();
                    ex.ShowWithoutThrowException(Application, "Die E-Mail konnte nicht verlinkt werden.");
                }
            }

            return true;
        }
        catch (UserFriendlyException)
        {
            throw;
        }
        catch (Exception e1)
        {
            e1.ShowAndThrowUserFriendlyException("Es gab ein Problem beim Hinzufügen der E-Mail. Bitte versuchen Sie es erneut oder fügen Sie dem geöffnetem Vorgang hinzu.");
            return false;
        }
    }
}
