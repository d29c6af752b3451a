/*
 * Turns off the New action on object views while the licence is invalid; the controller
 * deactivates itself when the licence is valid or an import is active.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.SystemModule;

namespace Elledex.Module.Win.Controllers;

public class LhcDisableControllerController : ObjectViewController
{
    public LhcDisableControllerController()
    {
        if (ElledexModule.IsLhcValid || Elledex.Module.BusinessObjects.BaseObjects.CUBaseObject.IsImportActive)
        {
            Active.SetItemValue("Lic", false);
        }
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        if (!ElledexModule.IsLhcValid)
        {
            // The "Lic" key is added to WinNewObjectViewController's Active list, which disables
            // it for this frame.
            Frame.GetController<WinNewObjectViewController>().Active.SetItemValue("Lic", false);
        }
    }
}
