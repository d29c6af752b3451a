/*
 * Files mail files into tasks through IMailFilingService and turns the service's result into
 * follow-up steps. These steps are: moving the original to the recycle bin, discarding temp
 * copies, refreshing or opening the task, and marking or deleting the mail in Outlook.
 * FileMsgInWindowAfterDialogAsync files into a task whose detail window is open and refreshes that
 * window. FileMsgInTaskWithoutWindowAsync files by task id under a wait form and then shows the
 * task. Both touch Outlook last and only when no exception occurred; on an error the mail's temp
 * files are discarded and the error is shown. The other helpers cover file cleanup, the lookup of
 * filed mails and the outcome of the link-or-show choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Mail;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Services;
using Elledex.Module.Win.Forms;
using Elledex.Module.Win.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Elledex.Module.Win.Controllers;

public partial class FileImportController
{
    private async Task FileMsgInWindowAfterDialogAsync(Frame window, AddFileToTaskActionParameter parameter, Elledex.Module.BusinessObjects.FilePathOptionsSnapshot snapshot)
    {
        MailItem? mail = null;
        // followUp is assigned inside the try, and every catch path returns, so it is always set
        // when read after the try.
        MailFilingFollowUp followUp;
        try
        {
            mail = await ReadMailAsync(parameter).ConfigureAwait(true);
            followUp = await FileMailInWindowAsync(window, mail, snapshot).ConfigureAwait(true);
            // When the window was closed before filing, the flags are all false (NothingToDo), so
            // nothing is moved or discarded.
            if (followUp.MoveOriginalToRecycleBin)
            {
                MoveOriginalToRecycleBin(parameter.OriginalFilePath, parameter.FilePath);
            }
            if (followUp.DiscardTempFiles)
            {
                DiscardTempCopies(parameter);
            }
        }
        catch (Exception exception)
        {
            // mail is null if reading failed; only the temp files of a mail that was read are
            // discarded.
            mail?.DiscardOwnedTempFiles();
            exception.ShowWithoutThrowException(Application, STR_ErrorText);
            return;
        }
        // Outlook is touched only after the filing has finished.
        if (followUp.MarkInOutlook)
        {
            MarkInOutlookAfterFiling(parameter);
        }
    }

    private async Task FileMsgInTaskWithoutWindowAsync(Guid taskOid, AddFileToTaskActionParameter parameter, Elledex.Module.BusinessObjects.FilePathOptionsSnapshot snapshot)
    {
        MailItem? mail = null;
        MailFilingFollowUp followUp;
        try
        {
            MailFilingResult result;
            // The wait form covers reading and filing only; it is closed before any message box
            // from ApplyFilingResult appears.
            using (var waitForm = new WaitForm(Frame))
            {
                waitForm.SetText("E-Mail wird abgelegt …", Path.GetFileName(parameter.FilePath), true);
                mail = await ReadMailAsync(parameter).ConfigureAwait(true);
                // The watched-folder check lets the filing service tell whether a directory is the
                // import folder or one of the configured import folders.
                var request = new MailFilingRequest(taskOid, mail, snapshot, CreateWatchedFolderCheck());
                result = await Application.ServiceProvider.GetRequiredService<IMailFilingService>().FileAsync(request).ConfigureAwait(true);
            }

            followUp = ApplyFilingResult(mail, result);
            if (followUp.MoveOriginalToRecycleBin)
            {
                MoveOriginalToRecycleBin(parameter.OriginalFilePath, parameter.FilePath);
            }
            if (followUp.DiscardTempFiles)
            {
                DiscardTempCopies(parameter);
            }

            if (followUp.ShowTask)
            {
                // The new entry ids are passed so the refreshed or opened view can take them in.
                ShowTaskAfterFiling(taskOid, result.EntryOids);
            }
        }
        catch (Exception exception)
        {
            mail?.DiscardOwnedTempFiles();
            exception.ShowWithoutThrowException(Application, STR_ErrorText);
            return;
        }
        if (followUp.MarkInOutlook)
        {
            MarkInOutlookAfterFiling(parameter);
        }
    }

    /// <summary>
    /// Discards the temp files of the mail items referenced by the parameter.
    /// </summary>
    private static void DiscardTempCopies(AddFileToTaskActionParameter parameter)
    {
        // Both the mail to mark and a separate temp-copy owner may hold temp files, and either may
        // be null.
        parameter.MailItemToDeleteOrMarkAfterAddingToTask?.DiscardOwnedTempFiles();
        parameter.TempCopyOwner?.DiscardOwnedTempFiles();
    }

    /// <summary>
    /// Discards the temp files when the dialog is closed without the file having been handed over.
    /// </summary>
    private static void DiscardTempCopiesWhenClosedWithoutHandover(View dialogView, AddFileToTaskActionParameter parameter)
    {
        // The handler removes itself on the first Closed, so it runs once. HandedOver is read at
        // close time, so the accept path must set it before the view closes.
        EventHandler handler = null!;
        handler = (_, _) =>
        {
            dialogView.Closed -= handler;
            if (!parameter.HandedOver)
            {
                DiscardTempCopies(parameter);
            }
        };
        dialogView.Closed += handler;
    }

    private async Task<MailItem> ReadMailAsync(AddFileToTaskActionParameter parameter)
    {
        var reader = MailSources.FromFile(parameter.FilePath);
        var mails = await reader.GetMailsAsync(new MailReadOptions(extractAttachments: parameter.ExtractAttachments)).ConfigureAwait(true);
        // A file that yields no mail throws, and the callers' catch blocks report the error.
        return mails.FirstOrDefault()
            ?? throw new InvalidOperationException($"Die E-Mail konnte nicht gelesen werden: {parameter.FilePath}");
    }

    /// <summary>
    /// Refreshes the opened task window or opens the task in a new window.
    /// </summary>
    private void ShowTaskAfterFiling(Guid taskOid, IReadOnlyList<Guid> entryOids)
    {
        try
        {
            var window = Windows.FirstOrDefaultWindowDetailViewFromTaskID(taskOid);
            // An open window whose object space is not disposed is refreshed in place. Otherwise
            // the task is loaded into a new object space and shown in a new detail view.
            if (window is not null
                && window.View?.ObjectSpace is { IsDisposed: false } openedObjectSpace)
            {
                new WinTaskViewUpdater(window, openedObjectSpace, (Elledex.Module.BusinessObjects.Task)window.View.CurrentObject).Refresh(entryOids);
                return;
            }
            var objectSpace = Application.CreateObjectSpace(typeof(Elledex.Module.BusinessObjects.Task));
            try
            {
                var task = objectSpace.GetObjectByKey<Elledex.Module.BusinessObjects.Task>(taskOid);
                // If the task no longer exists, the new object space is disposed and nothing is
                // shown.
                if (task is null)
                {
                    objectSpace.Dispose();
                    return;
                }
                // From here the detail view holds objectSpace; it is disposed here only if
                // creating or showing the view throws.
                Application.ShowViewStrategy.ShowViewFromCommonView(Application.CreateDetailView(objectSpace, task), null!);
            }
            catch
            {
                objectSpace.Dispose();
                throw;
            }
        }
        catch (Exception exception)
        {
            // The message says the mail was filed, so a failure to open the task is not reported
            // as a failed filing.
            exception.ShowWithoutThrowException(Application, "Die E-Mail wurde abgelegt, der Vorgang konnte aber nicht geöffnet werden.");
        }
    }

    private void MarkInOutlookAfterFiling(AddFileToTaskActionParameter parameter)
    {
        try
        {
            parameter.MailItemToDeleteOrMarkAfterAddingToTask?.MarkOrDeleteMailInOutlook(
                parameter.DeleteMailItemAfterAddingToTask, GlobalConfig.Instance.DisableOlFlagComplete);
        }
        catch (Exception exception)
        {
            exception.ShowWithoutThrowException(Application, "Die E-Mail wurde abgelegt, konnte aber in Outlook nicht markiert oder gelöscht werden.");
        }
    }

    /// <summary>
    /// Determines the follow-up decisions of a filing result and reports failures and already filed mails to the user.
    /// </summary>
    private MailFilingFollowUp ApplyFilingResult(MailItem mail, MailFilingResult result)
    {
        // A failed result has its error saved and shown, and the follow-up from For(result) is
        // returned unchanged. An already filed mail is reported, yet its follow-up still applies.
        var followUp = MailFilingFollowUp.For(result);
        if (followUp.DiscardTempFiles)
        {
            mail.DiscardOwnedTempFiles();
        }
        if (!result.Filed)
        {
            result.Error.Save();
            Application.ServiceProvider.MessagingService.ShowInfoBox($"Die E-Mail konnte nicht abgelegt werden:{Environment.NewLine}{DragDropExtensions.DescribeFilingFailure(mail, result)}", "Hinweis");
            return followUp;
        }
        if (result.AlreadyFiled)
        {
            Application.ServiceProvider.MessagingService.ShowInfoBox(MailFilingFollowUp.DescribeAlreadyFiled([mail.Subject]), "Hinweis");
        }
        return followUp;
    }

    private void ReportWindowClosed(MailItem mail)
    {
        mail.DiscardOwnedTempFiles();
        Application.ServiceProvider.MessagingService.ShowInfoBox("Das Fenster des Vorgangs wurde geschlossen. Die E-Mail wurde nicht abgelegt.", "Hinweis");
    }

    /// <summary>
    /// Files the mail into the task of an opened task window and returns the follow-up decisions.
    /// </summary>
    private async Task<MailFilingFollowUp> FileMailInWindowAsync(Frame window, MailItem mail, Elledex.Module.BusinessObjects.FilePathOptionsSnapshot snapshot)
    {
        var windowObjectSpace = window.View;
        // If the window closed or its object space was disposed while the mail was being read,
        // nothing is filed, and NothingToDo keeps every follow-up flag false.
        if (windowObjectSpace is null || windowObjectSpace.ObjectSpace.IsDisposed)
        {
            ReportWindowClosed(mail);
            return NothingToDo;
        }
        var taskObjectSpace = windowObjectSpace.ObjectSpace;
        // The task and its object space are taken before the await. The space is checked again
        // afterwards, because the window may close while filing runs.
        var task = (Elledex.Module.BusinessObjects.Task)windowObjectSpace.CurrentObject;
        try
        {
            var request = new MailFilingRequest(task.Oid, mail, snapshot, CreateWatchedFolderCheck());
            var result = await Application.ServiceProvider.GetRequiredService<IMailFilingService>().FileAsync(request).ConfigureAwait(true);
            var followUp = ApplyFilingResult(mail, result);
            if (followUp.ShowTask && !taskObjectSpace.IsDisposed)
            {
                try
                {
                    // A refresh failure is only saved: the mail is already filed, so the follow-up
                    // is still returned.
                    new WinTaskViewUpdater(window, taskObjectSpace, task).Refresh(result.EntryOids);
                }
                catch (Exception exception)
                {
                    exception.Save();
                }
            }
            return followUp;
        }
        catch
        {
            // Temp files are discarded before rethrowing, so the caller's error report leaves none
            // behind.
            mail.DiscardOwnedTempFiles();
            throw;
        }
    }

    /// <summary>
    /// Moves the original file to the recycle bin unless it is the current file.
    /// </summary>
    private static void MoveOriginalToRecycleBin(string? originalFilePath, string currentFilePath)
    {
        // E.g. an original C:\In\a.msg and a current c:\in\A.MSG count as the same file under
        // OrdinalIgnoreCase, so nothing is moved.
        if (string.IsNullOrEmpty(originalFilePath)
            || string.Equals(originalFilePath, currentFilePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        MoveToRecycleBin(originalFilePath);
    }

    /// <summary>
    /// All four follow-up flags false; returned when the task window was gone before filing.
    /// </summary>
    private static readonly MailFilingFollowUp NothingToDo = new(false, false, false, false);

    /// <summary>
    /// Moves a file to the recycle bin. Failures are only logged.
    /// </summary>
    private static void MoveToRecycleBin(string? filePath)
    {
        // A null or empty path, or a missing file, is skipped. OnlyErrorDialogs shows no progress
        // dialog, and errors are saved, not thrown.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            return;
        }
        try
        {
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(filePath,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }
        catch (Exception exception)
        {
            exception.Save();
        }
    }

    /// <summary>
    /// Returns which of the given mails have already been filed, with the tasks they have been filed in. On errors an
    /// empty result is returned.
    /// </summary>
    private async Task<IReadOnlyDictionary<MailItem, IReadOnlyList<FiledMailTask>>> FindFiledMailsAsync(IReadOnlyCollection<MailItem> mails)
    {
        var finder = Application.ServiceProvider.GetRequiredService<IFiledMailFinder>();
        try
        {
            return await finder.FindAsync(mails).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ex.Save();
            return new Dictionary<MailItem, IReadOnlyList<FiledMailTask>>();
        }
    }

    private void OpenFiledTasksInstead(IReadOnlyCollection<(string MailSubject, IReadOnlyList<FiledMailTask> FiledIn)> mails)
    {
        // Every task any of the mails was filed in is opened, so a mail filed into two tasks opens
        // both.
        Application.OpenTasks(mails.SelectMany(x => x.FiledIn).Select(x => x.TaskOid));
        Application.ServiceProvider.MessagingService.ShowInfoBox(FiledMailRules.DescribeOpenedInstead(mails), "Bereits abgelegt");
    }
}
