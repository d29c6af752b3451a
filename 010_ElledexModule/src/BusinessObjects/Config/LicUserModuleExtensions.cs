/*
 * Activates a controller only when a module of type T is loaded in the application, recording this
 * under the Lic key of its Active list.
 */
using DevExpress.ExpressApp;

namespace Elledex.Module.BusinessObjects.Config;

public static class LicUserModuleExtensions
{
    public static bool SetActive<T>(this ViewController controller) where T : class, ILicModule
    {
        // The cast makes the call resolve to the Controller overload instead of recursing.
        return SetActive<T>((Controller)controller);
    }

    public static bool SetActive<T>(this Controller controller) where T : class, ILicModule
    {
        var module = controller.Application.Modules.OfType<T>().FirstOrDefault();
        var enabled = module?.IsNotNull() ?? false;
        controller.Active.SetItemValue("Lic", enabled);
        return enabled;
    }
}
