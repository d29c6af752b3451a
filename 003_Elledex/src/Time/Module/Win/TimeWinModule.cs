using DevExpress.ExpressApp;

namespace Elledex.Time.Module.Win;

/// <summary>
/// Windows Forms part of the time recording: loads the licensed TimeModule on top of the
/// Elledex Windows Forms module.
/// </summary>
public sealed class TimeWinModule : ModuleBase
{
    public TimeWinModule()
    {
        RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.SystemModule.SystemModule));
        RequiredModuleTypes.Add(typeof(Elledex.Module.Win.ElledexWindowsFormsModule));
        RequiredModuleTypes.Add(typeof(TimeModule));
    }
}
