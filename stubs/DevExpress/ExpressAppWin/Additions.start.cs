// Stand-in for the DevExpress XAF WinForms system module (DevExpress.ExpressApp.Win.SystemModule): its model extension of the options (tabbed MDI layout).
using DevExpress.ExpressApp.Model;

namespace DevExpress.ExpressApp.Win.SystemModule
{
    public sealed partial class SystemWindowsFormsModule
    {
        /// <summary>The application's Options get RestoreTabbedMdiLayout.</summary>
        public override void ExtendModelInterfaces(ModelInterfaceExtenders extenders)
        {
            base.ExtendModelInterfaces(extenders);
            extenders.Add<IModelOptions, IModelOptionsTabbedMdiLayout>();
        }
    }
}
