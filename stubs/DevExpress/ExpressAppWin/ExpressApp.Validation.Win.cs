// Stand-in for the DevExpress XAF Validation module for WinForms (DevExpress.ExpressApp.Validation.Win): only the members Elledex calls.
using System.ComponentModel;
using DevExpress.ExpressApp.Win.SystemModule;

namespace DevExpress.ExpressApp.Validation.Win
{
    [ToolboxItemFilter("Xaf.Platform.Win")]
    public sealed partial class ValidationWindowsFormsModule : ModuleBase
    {
        public ValidationWindowsFormsModule()
        {
            RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Validation.ValidationModule));
            RequiredModuleTypes.Add(typeof(SystemWindowsFormsModule));
        }
    }
}
