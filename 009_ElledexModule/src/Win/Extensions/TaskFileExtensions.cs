/*
 * Adds a file to a task as a document entry. A dialog collects where and how the file is stored; a
 * background job then copies or moves it and saves a new or edited task entry. The async method
 * turns the dialog's callback into an awaitable result through a completion source, which is
 * completed by the dialog, by the background job or by application shutdown.
 */
using System.Threading.Tasks;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Utils;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Win.Controllers;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.Win.Extensions
{
    public static class TaskFileExtensions
    {
        /// <summary>
        /// Adds a document to the current Task, using dialog for further information to this doc
        /// </summary>
        public static async Task<FilePathOptions> CreateOrMoveDocumentTaskEntryWithDialogAndViewRefresh(
            this Task task,
            Frame frame,
            string fileToAdd,
            ActionBaseEventArgs? e = null,
            string subject = "",
            bool deleteFileAfterAdding = false,
            TaskEntry? entryToEdit = null,
            FilePathOptions? fpoPresets = null,
            Action? actionAccepting = null,
            IObjectSpace? os = null,
            Action? setProgressInVisible = null)
        {
            // Example: with an empty subject and fileToAdd "C:\in\Offer.pdf", the name becomes
            // "Offer.pdf" before any e-mail prefix is stripped.
            var fileName = subject;
            if (string.IsNullOrEmpty(fileName))
                fileName = Path.GetFileName(fileToAdd);
            fileName = fileName.RemoveEmailPrefix();

            // The configured document origins folder is preferred; the local files path is used
            // when it is empty.
            var dir = GlobalConfig.Instance.DocumentOriginsDir;
            if (string.IsNullOrEmpty(dir))
                dir = GlobalConfig.Instance.LocalElledexFilesPath;

            setProgressInVisible?.Invoke();

            XafApplication application = frame.Application;

            // Awaiting this completion source throws TaskCanceledException when the dialog is
            // declined or the application closes first.
            var fpoTcs = new TaskCompletionSource<FilePathOptions>();
            FilePathOptionsViewDialog? filePathDialog = null;

            // Application Closed
            void OnApplicationClosedSetCanceled(object? s, EventArgs ev)
            {
                fpoTcs.TrySetCanceled();
            }
            application.Closed += OnApplicationClosedSetCanceled;

            filePathDialog = DocumentForTaskAddDialog.openFilePathDialog(application,
                task, fileToAdd, dir,
                fileName,
                (fpo) =>
                {
                    setProgressInVisible?.Invoke();

                    if (!fpo.Accepted)
                    {
                        fpoTcs.TrySetCanceled();
                        return;
                    }

                    actionAccepting?.Invoke();

                    // The dialog can switch to another task; the detail view and everything after
                    // it then use that task.
                    if (fpo.NewTask != null)
                        task = fpo.NewTask;

                    // The detail view is only created when the call came from an action with event
                    // arguments.
                    if (e != null)
                        e.ShowViewParameters.CreatedView = application.CreateDetailView(task);

                    // do work outside UI
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        // An object space is created inside the background job only when the
                        // caller did not pass one.
                        if (os == null)
                            os = application.CreateObjectSpace(typeof(Task));
                        // The copy and the commit both run inside the opened SQL connection
                        // context.
                        using (Elledex.Module.BusinessObjects.SqlConnection.OpenSqlConnectionContext())
                        {
                            os.CreateDocumentTaskEntryCopyFileToDestination(fpo, deleteFileAfterAdding);
                        }

                        // Detach event attached before
                        application.Closed -= OnApplicationClosedSetCanceled;

                        // And release
                        filePathDialog = null;
                    }).ContinueWith(t =>
                    {
                        setProgressInVisible?.Invoke();

                        // central error handling
                        if (t.Exception != null)
                        {
                            // Flatten unwraps nested aggregate exceptions, so the caller sees the
                            // first real inner exception.
                            var ex = t.Exception.Flatten().InnerException ?? t.Exception;
                            // An earlier cancellation from application shutdown is kept and not
                            // overwritten.
                            if (!fpoTcs.Task.IsCompleted)
                                fpoTcs.TrySetException(ex);
                        }
                        else
                            fpoTcs.TrySetResult(fpo);
                    });

                    // This refresh runs right after the background job is scheduled and does not
                    // wait for it to finish.
                    if (ExistingForms.AppointmentTaskForm != null)
                    {
                        ExistingForms.AppointmentTaskForm.RefreshContent();
                    }
                },
                false, false, fpoPresets, entryToEdit: entryToEdit);

            // Maximize the form and focus it
            if (filePathDialog != null)
            {
                // filePathDialog holds the form returned by openFilePathDialog; it is maximized
                // and brought to the front.
                filePathDialog.WindowState = System.Windows.Forms.FormWindowState.Maximized;
                filePathDialog.Activate();
            }

            var result = await fpoTcs.Task;
            return result;
        }

        /// <summary>
        /// Copies or moves the chosen file, then loads the edited entry or creates a new entry with
        /// its own Document on the chosen task, fills the contact, path and subject, and commits.
        /// </summary>
        public static void CreateDocumentTaskEntryCopyFileToDestination(this IObjectSpace os, FilePathOptions fpo, bool deleteFile)
        {
            var destinationFile = fpo.GetFilePath();

            var editActive = fpo.TaskEntryToEdit != null;
            // When editing an existing entry, true is always passed as the move flag, regardless
            // of deleteFile.
            CopyFileToDestination(fpo.TemplatePath, destinationFile, editActive || deleteFile);

            TaskEntry? newEntry = null!;
            if (editActive)
            {
                // The edited entry is fetched into this object space so that the changes below can
                // be committed here.
                newEntry = os.GetObject<TaskEntry>(fpo.TaskEntryToEdit);
            }
            else
            {
                newEntry = os.CreateObject<TaskEntry>();
                Document newFile = os.CreateObject<Document>();
                newEntry.File = newFile;

                newEntry.IsMarked = fpo.IsMarked;
                // Files taken from the file import folder (case-insensitive prefix match) are
                // marked Incoming; every other source is Outgoing.
                if (fpo.TemplatePath.StartsWithInvariantCultureIgnoreCase(FileImportController.GetFileImportFolderPath()))
                    newEntry.Direction = EntryDirection.Incoming;
                else
                    newEntry.Direction = EntryDirection.Outgoing;

                // The task is reloaded in this object space before the entry is added; the entry
                // is saved by the commit below.
                os.GetObject<Task>(fpo.Task).Entries.Add(newEntry); // add to Task and save - move to OK/Accepted of dialog
            }

            newEntry.Contact = os.GetObject<Contact>(fpo.Contact);
            // For an edited entry, the existing File is reused and expected to be non-null.
            newEntry.File!.FullName = destinationFile;
            newEntry.File.FileName = Path.GetFileName(destinationFile);
            // The subject is cut to 1000 characters.
            newEntry.File.Subject = fpo.DocumentSubject.TrimToMaxLength(1000);

            os.CommitChanges();
        }


        private static void CopyFileToDestination(string sourceFilePath, string destinationFilePath, bool deleteFileAfterAdding = false)
        {
            bool move = false;
            // Paths ending in "msg" in any letter case use the e-mail move setting; all other
            // files use the file move setting.
            if (sourceFilePath.ToLower().EndsWith("msg"))
            {
                move = GlobalConfig.Instance.MoveToElledexEMail;
            }
            else
            {
                move = GlobalConfig.Instance.MoveToElledexFile;
            }

            // The file is moved when the configuration or the caller asks for it; otherwise it is
            // copied.
            sourceFilePath.MoveOrCopyFile(destinationFilePath, move || deleteFileAfterAdding);
        }
    }
}
