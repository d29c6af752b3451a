/*
 * Hides the add-from-file action of the file attachment list controller in every view this
 * controller activates for.
 */
using DevExpress.ExpressApp;

namespace Elledex.Module.Win.Controllers.HideControllers;

public class FileAttachmentListViewHideController : ViewController
{
    public FileAttachmentListViewHideController()
    {
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        // The key names this controller's own entry in the action's Active list. Other entries
        // that decide visibility stay separate from it.
        var key = "FileAttachmentListViewHideController.Active";

        Frame.GetController<DevExpress.ExpressApp.FileAttachments.Win.FileAttachmentListViewController>()?.AddFromFileAction?.Active?.SetItemValue(key, false);
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }
}
