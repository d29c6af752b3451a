using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Controllers
{
    public partial class TaskEntryAddFileControllerWin
    {
        /// <summary>
        /// The task the entry list belongs to, with pending changes committed first so new entries
        /// attach to a saved task. Throws a user-friendly message when there is no task.
        /// </summary>
        private Task SaveCurrentTask()
        {
            var task = (View as ObjectView)?.GetCurrentTask();
            if (task is null)
                throw new UserFriendlyException("Es ist kein Vorgang geöffnet, dem die Datei zugeordnet werden kann.");
            ObjectSpace.CommitChangesWithConflictCheck(task, Frame);
            return task;
        }

        /// <summary>
        /// Adds an entry that links to a chosen folder; nothing is copied. Cancelling the dialog
        /// adds nothing.
        /// </summary>
        private void AddFolder_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            using var dialog = new FolderBrowserDialog { ShowNewFolderButton = false };
            if (dialog.ShowDialog() != DialogResult.OK || dialog.SelectedPath.IsEmptyOrWhiteSpace())
                return;
            AddLinkEntry(dialog.SelectedPath);
        }

        /// <summary>
        /// Adds an entry that links to a chosen file where it lies; the file is not copied into the
        /// task's document folder. Cancelling the dialog adds nothing.
        /// </summary>
        private void LinkFile_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            using var dialog = new OpenFileDialog { Multiselect = false };
            if (dialog.ShowDialog() != DialogResult.OK || dialog.FileName.IsEmptyOrWhiteSpace())
                return;
            AddLinkEntry(dialog.FileName);
        }

        private void AddLinkEntry(string path)
        {
            var task = SaveCurrentTask();
            task.CreateDocumentTaskEntryIncomming(ObjectSpace, path);
            ObjectSpace.CommitChangesWithConflictCheck(task, Frame);
            Frame.RefreshTaskEntriesCollection();
        }
    }
}
