/*
 * Hooks the Windows Forms file attachments module while a task entry view is active. It replaces
 * the default "open file" behaviour with opening the document's full path in the system's default
 * program.
 */
using System;

using DevExpress.ExpressApp;
using DevExpress.ExpressApp.FileAttachments.Win;

using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers
{
    public class FileAttachmentsEventsController : BusinessObjectViewController<TaskEntry>
    {
        private FileAttachmentsWindowsFormsModule fileAttachmentsModule;
        public FileAttachmentsEventsController()
        {
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            // The module instance is kept so that OnDeactivated removes the handlers from the same
            // object.
            fileAttachmentsModule = Application.Modules.FindModule<FileAttachmentsWindowsFormsModule>();
            fileAttachmentsModule.CustomOpenFileWithDefaultProgram += OnCustomOpenFile;
            fileAttachmentsModule.CustomSaveFiles += fileAttachmentsModule_CustomSaveFiles;
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }

        protected override void OnDeactivated()
        {
            fileAttachmentsModule.CustomOpenFileWithDefaultProgram -= OnCustomOpenFile;
            fileAttachmentsModule.CustomSaveFiles -= fileAttachmentsModule_CustomSaveFiles;
            fileAttachmentsModule = null;
            base.OnDeactivated();
        }

        private void OnCustomOpenFile(object sender, CustomFileOperationEventArgs e)
        {
            try
            {
                // FileData is read as a Document, and its FullName is the path that gets opened.
                FileLinkObject.OpenFileWithDefaultProgram((e.FileData as Document).FullName);
            }
            catch (Exception ex)
            {
                // Any failure, including a FileData that is not a Document, is rethrown as a
                // UserFriendlyException carrying only the original message.
                throw new UserFriendlyException(ex.Message);
            }
#pragma warning disable 612
            // Reached only when opening succeeded; it marks the event handled so that the module
            // skips its own open logic.
            e.Handled = true;
#pragma warning restore 612
        }

        private void fileAttachmentsModule_CustomSaveFiles(object sender, CustomFileListOperationEventArgs e)
        {
        }
    }
}
