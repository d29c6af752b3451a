/*
 * Adds an Edit-category button to the GlobalConfig detail view that opens the list of
 * PhoneProviderConfig records. Execute creates a fresh object space for that type and shows the
 * list in a new modal window, so edits there do not go through the config view's object space.
 */
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Extensions;

namespace Elledex.Module.Controllers;

public class GlobalConfigPhoneProviderConfigController : BusinessObjectDetailViewController<GlobalConfig>
{
    public SimpleAction PhoneProviderConfig;
    public GlobalConfigPhoneProviderConfigController()
    {
        PhoneProviderConfig = new SimpleAction(this, this.GetActionID(nameof(PhoneProviderConfig)), PredefinedCategory.Edit);
        PhoneProviderConfig.Caption = "Telefon Konfiguration";
        PhoneProviderConfig.ImageName = "BO_Phone";
        PhoneProviderConfig.ToolTip = "Öffnet die Liste der Telefonie-Provider-Konfigurationen.";

        this.PhoneProviderConfig.Execute += PhoneProviderConfig_Execute;
    }

    private void PhoneProviderConfig_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        var objectSpace = Application.CreateObjectSpace(typeof(PhoneProviderConfig));
        // The true argument makes the list a root view over the object space created above.
        var listView = Application.CreateListView(objectSpace, typeof(PhoneProviderConfig), true);
        e.ShowViewParameters.CreatedView = listView;
        e.ShowViewParameters.TargetWindow = DevExpress.ExpressApp.TargetWindow.NewModalWindow;
    }
}
