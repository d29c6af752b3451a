using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.ExpressApp.FileAttachments.Win;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Controllers
{
    /// <summary>
    /// Drops on the task entry list are filed the Elledex way (copied into the task's document
    /// folder as entries of the task) instead of as plain attachments.
    /// </summary>
    public partial class FileAttachmentListViewEventsController
    {
        /// <summary>The drag data of the running drag; the drop itself only passes the file names.</summary>
        private DragEventArgs lastDragEventArgs;

        private void FileAttachmentListViewController_CustomDragOver(object sender, CustomDragOverEventArgs e)
        {
            lastDragEventArgs = e.DragEventArgs;
            e.DragEventArgs.Effect = e.DragEventArgs.CheckDragOver(Application);
            e.Handled = true;
        }

        /// <summary>
        /// Takes the dropped files over: the list is emptied so no plain attachment objects are
        /// created, and the files are filed into the task the list belongs to. Without a saved
        /// parent task the drop is left to the default handling.
        /// </summary>
        private async void FileAttachmentListViewController_CustomizeDragDropFileNames(object sender, CustomizeDragDropFileNamesEventArgs e)
        {
            var task = View.GetParentTask();
            var dragEventArgs = lastDragEventArgs;
            if (task is null || dragEventArgs is null || e.FileNames is null)
                return;

            var fileNames = e.FileNames.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            e.FileNames.Clear();
            try
            {
                await dragEventArgs.DoDragDrop(Frame, fileNames, null, task);
            }
            catch (Exception ex)
            {
                ex.ShowWithoutThrowException(Application, "Die Dateien konnten nicht abgelegt werden.");
            }
        }

        /// <summary>
        /// An entry created from a dropped file belongs to the task the list is shown for.
        /// </summary>
        private void FileAttachmentListViewController_CustomizeFileAttachmentObjectCreated(object sender, CustomizeFileAttachmentObjectCreatedEventArgs e)
        {
            if (e.FileAttachmentObject is TaskEntry entry && entry.Task is null)
            {
                var task = View.GetParentTask();
                if (task is not null)
                    entry.Task = ObjectSpace.GetObject(task);
            }
        }
    }
}
