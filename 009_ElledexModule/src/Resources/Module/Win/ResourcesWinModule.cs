using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Resources.Module.Win;

/// <summary>
/// Licensed module (licence switch "ModulResources") for planning with resources in the
/// Windows Forms scheduler.
/// </summary>
public sealed class ResourcesWinModule : ModuleBase, ILicModule
{
    public ResourcesWinModule()
    {
        RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.SystemModule.SystemModule));
        RequiredModuleTypes.Add(typeof(Elledex.Module.Win.ElledexWindowsFormsModule));
    }

    public string LicModuleName => "ModulResources";
}
