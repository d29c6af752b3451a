/*
 * Adds a file chosen in the task selection dialog to an existing task. There are three routes: a
 * set LinkSource goes to mail linking, a mail file goes to asynchronous filing, and any other file
 * is copied in as a document entry. Asynchronous filing targets the open task window or, for a
 * saved task with no window, the task by id. Document entries use the open window's own object
 * space if there is one. Otherwise they use the dialog's object space, which is committed, and the
 * task is then shown. Only the synchronous routes reach the Outlook mark-or-delete step at the
 * end; the others return before it.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Mail;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects.Config;
using Microsoft.Extensions.DependencyInjection;

namespace Elledex.Module.Win.Controllers;

public partial class FileImportController
{
    private void AddFileToTaskWorker(DialogControllerAcceptingEventArgs e, IObjectSpace os, AddFileToTaskActionParameter parameter, Elledex.Module.BusinessObjects.Task task, Elledex.Module.BusinessObjects.FilePathOptions fpo)
    {
        // Runs before any branch, so every later path sees the generated file name, including the
        // snapshots passed to asynchronous filing.
        fpo.GetFilePath(); //Achtung, dies löst die Generierung des Filenames aus

        //FilePathOptions auf ein Task (hinzufügen)
        if (parameter.FilePath == LastFile?.FullName
            || (parameter.OriginalFilePath is not null && parameter.OriginalFilePath == LastFile?.FullName))
        {
            // Clearing LastFile lets the duplicate check in CheckNewFile accept a file with this
            // path again later.
            LastFile = null;
        }

        // LinkSource is only set for mails already found to be filed, and those are linked rather
        // than copied. The Outlook step at the end is skipped on this path.
        if (parameter.LinkSource is not null)
        {
            LinkMailAfterDialog(e, os, parameter, task);
            return;
        }

        var isMailFile = MailFormatDetector.HasMailExtension(parameter.FilePath);

        //Gibt es dieses Fenster bereits, dann müssen wir hier arbeiten.
        var window = Windows.FirstOrDefaultWindowDetailViewFromTaskID(task.Oid);
        // The async filing is not awaited, so this method returns at once. It passes a snapshot of
        // fpo, not the object itself.
        if (window is not null && isMailFile)
        {
            _ = FileMsgInWindowAfterDialogAsync(window, parameter, fpo.ToSnapshot());
            return;
        }
        else if (isMailFile && window is null && !os.IsNewObject(task))
        {
            // Der Vorgang ist in der Datenbank vorhanden, hat im Augenblick aber kein Fenster.
            _ = FileMsgInTaskWithoutWindowAsync(task.Oid, parameter, fpo.ToSnapshot());
            return;
        }
        else
        {
            // Non-mail files, and mail files of a task not yet saved, arrive here, because saved
            // tasks without a window took the window-less filing path above.
            if (window is not null)
            {
                RunInUIThread(() =>
                {
                    // The window's own object space and task are used so its open edits and tabs
                    // stay consistent; the grid's top row and focused row are restored afterwards.
                    window.TaskWindowAddBefore(out var windowObjectSpace, out var windowTask, out var topRowIndex, out var dataSourceRowIndex);
                    // TemplatePath is the source the entry copies from, so it is set to the chosen
                    // file right before the copy.
                    fpo.TemplatePath = parameter.FilePath;

                    windowTask.CreateDocumentTaskEntryCopyFileToDestination(windowObjectSpace, fpo, true);
                    windowObjectSpace.CommitChanges();
                    // Runs only after the commit, so the original leaves only once the entry is
                    // saved; nothing happens when OriginalFilePath is empty or equals FilePath.
                    MoveOriginalToRecycleBin(parameter.OriginalFilePath, parameter.FilePath);
                    window.TaskWindowAddAfter(topRowIndex, dataSourceRowIndex);
                });
            }
            else
            {
                // Without a window, a mail file here belongs to a task that is still new, so it is
                // read and filed into the dialog's object space.
                if (isMailFile)
                {
                    var mail = MailFileReader.Read(parameter.FilePath, new MailReadOptions(extractAttachments: parameter.ExtractAttachments));
                    fpo.CreateEmailTaskEntry(os, task, mail, Application.ServiceProvider.GetRequiredService<IMailFileSystem>());
                }
                else
                {
                    fpo.TemplatePath = parameter.FilePath;

                    task.CreateDocumentTaskEntryCopyFileToDestination(os, fpo, true);
                }
                os.CommitChanges();
                MoveOriginalToRecycleBin(parameter.OriginalFilePath, parameter.FilePath);
                if (isMailFile)
                {
                    // Mail temp copies are released only after the commit and the recycle-bin
                    // move.
                    DiscardTempCopies(parameter);
                }

                // Shows the task through the accept action's arguments once the new entry is
                // committed.
                Application.CreateDetailView(task, e.AcceptActionArgs);
            }
        }
        // Reached only by the synchronous document and new-task routes; the mail-filing routes
        // mark Outlook themselves once filing has finished.
        parameter.MailItemToDeleteOrMarkAfterAddingToTask?.MarkOrDeleteMailInOutlook(parameter.DeleteMailItemAfterAddingToTask, GlobalConfig.Instance.DisableOlFlagComplete);
    }
}
