/*
 * Adds a detail-view action that finds the global provider config matching the user config's
 * provider type in a separate object space and tests the entered credentials against it, showing a
 * success message at the bottom for 4000 ms. While the view is active, each commit of its object
 * space makes the main window's PhoneProviderController reinitialize.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers.BaseControllers;
namespace Elledex.Phone.Module.Win.Controllers;

using Elledex.Extensions;
using Elledex.Module.Win.Controllers;

public class PhoneProviderUserConfigController : BusinessObjectDetailViewController<PhoneProviderUserConfig>
{
    private SimpleAction PhoneProviderUserConfigTest;

    public PhoneProviderUserConfigController()
    {
        PhoneProviderUserConfigTest = new SimpleAction(this, nameof(PhoneProviderUserConfigTest), DevExpress.Persistent.Base.PredefinedCategory.View)
        {
            Caption = "Teste Telefonie-Zugangsdaten",
            ImageName = "BO_Phone",
            ToolTip = "Testet die hier eingegebenen Zugangsdaten."
        };
        PhoneProviderUserConfigTest.Execute += PhoneProviderUserConfigTest_Execute;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        // Subscribed here and removed in OnDeactivated, so a deactivated view no longer triggers
        // reinitialization.
        ObjectSpace.Committed += ObjectSpace_Committed;
    }

    protected override void OnDeactivated()
    {
        ObjectSpace.Committed -= ObjectSpace_Committed;
        base.OnDeactivated();
    }
        
    private void ObjectSpace_Committed(object sender, EventArgs e)
    {
        // The null-conditionals make this a no-op when there is no main window or no such
        // controller.
        Application.MainWindow?.GetController<PhoneProviderController>()?.Reinitialize();
    }

    private void PhoneProviderUserConfigTest_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        var userConfig = CurrentObject!;
        PhoneProviderConfig globalConfig;
        using (var os = Application.CreateObjectSpace(typeof(PhoneProviderConfig)))
        {
            globalConfig = PhoneProviderController.FindConfig(os, userConfig.ProviderType)!;
        }

        // The success message is only reached when this call returns without throwing.
        PhoneProviderController.TestPhoneProviderConnection(globalConfig, userConfig);

        Application.ShowViewStrategy.ShowMessage(
            "Verbindung erfolgreich hergestellt.",
            DevExpress.ExpressApp.InformationType.Success,
            4000,
            DevExpress.ExpressApp.InformationPosition.Bottom);
    }
}
