/*
 * Renames the frame's delete action to the caption of the view's object class followed by
 * "löschen". The caption is set both when the controller activates and again once the view
 * controls exist.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Utils;

namespace Elledex.Module.Win.Controllers;

public class DeleteCaptionViewController : ViewController
{
    public DeleteCaptionViewController()
    {
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        UpdateDeleteActionCaption();
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        UpdateDeleteActionCaption();
    }

    /// <summary>
    /// Does nothing when the frame has no delete controller or the view has no type info. Example:
    /// a class caption "Invoice" gives "Invoice löschen" as both caption and tooltip.
    /// </summary>
    private void UpdateDeleteActionCaption()
    {
        var deleteAction = Frame.GetController<DeleteObjectsViewController>()?.DeleteAction;
        if (deleteAction == null) return;

        var type = View?.ObjectTypeInfo;
        if (type == null) return;

        var caption = CaptionHelper.GetClassCaption(type.FullName);
        deleteAction.Caption = $"{caption} löschen";
        deleteAction.ToolTip = $"{caption} löschen";
    }
}
