/*
 * Hides the standard delete action in every object view of email drafts. The action is switched
 * off under its own key on activation, and the key is removed on deactivation, so other views in
 * the frame get the action back.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Controllers;

public class EmailDraftDeleteController : ObjectViewController<ObjectView, EmailDraftDocument>
{
    protected override void OnActivated()
    {
        base.OnActivated();
        var deleteController = Frame.GetController<DeleteObjectsViewController>();
        if (deleteController != null)
            deleteController.DeleteAction.Active["HideEmailDraftDelete"] = false;
    }

    protected override void OnDeactivated()
    {
        var deleteController = Frame.GetController<DeleteObjectsViewController>();
        if (deleteController != null)
            deleteController.DeleteAction.Active.RemoveItem("HideEmailDraftDelete");
        base.OnDeactivated();
    }
}
