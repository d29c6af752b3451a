/*
 * Deactivates the whole Show-in-Document controller, not just one of its actions, wherever this
 * controller activates.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Office.Win;

namespace Elledex.Module.Win.Controllers.HideControllers;

public class ShowInDocumentHideController : ViewController
{
    protected override void OnActivated()
    {
        base.OnActivated();

        string key = "ShowInDocumentHideController.Active";
        Frame.GetController<ShowInDocumentController>()?.Active.SetItemValue(key, false);
    }
}
