/*
 * Adds drag-and-drop handling to file attachment list views of task entries by hooking events of
 * the frame's FileAttachmentListViewController. The handlers are attached on activation and
 * detached on deactivation.
 */
using System.Windows.Forms;

using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.FileAttachments.Win;
using DevExpress.Xpo;

using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Drop;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Module.Win.Extensions;

namespace Elledex.Module.Win.Controllers
{
    public partial class FileAttachmentListViewEventsController : BusinessObjectListViewController<TaskEntry>
    {
        /// <summary>
        /// Kept so that OnDeactivated detaches from the same instance it attached to.
        /// </summary>
        private FileAttachmentListViewController fileAttachmentListViewController;

        public FileAttachmentListViewEventsController()
        {
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            // If the frame has no such controller, no handlers are attached and deactivation skips
            // the removal.
            fileAttachmentListViewController = Frame.GetController<FileAttachmentListViewController>();
            if (fileAttachmentListViewController != null)
            {
                // Hooks drag-over checks, the file names used for dropped items, and the handling
                // of newly created attachment objects.
                fileAttachmentListViewController.CustomDragOver += FileAttachmentListViewController_CustomDragOver;
#pragma warning disable DX0001
                fileAttachmentListViewController.CustomizeDragDropFileNames += FileAttachmentListViewController_CustomizeDragDropFileNames;
                fileAttachmentListViewController.CustomizeFileAttachmentObjectCreated += FileAttachmentListViewController_CustomizeFileAttachmentObjectCreated;
            }
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }
        protected override void OnDeactivated()
        {
            if (fileAttachmentListViewController != null)
            {
                fileAttachmentListViewController.CustomizeDragDropFileNames -= FileAttachmentListViewController_CustomizeDragDropFileNames;
                fileAttachmentListViewController.CustomDragOver -= FileAttachmentListViewController_CustomDragOver;
                fileAttachmentListViewController.CustomizeFileAttachmentObjectCreated -= FileAttachmentListViewController_CustomizeFileAttachmentObjectCreated;
                // Cleared so that a later deactivation without reactivation does not detach the
                // handlers a second time.
                fileAttachmentListViewController = null;
            }
            base.OnDeactivated();
        }
#pragma warning restore DX0001
    }
}
