using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using System;
using System.Linq;

namespace Elledex.Module.Controllers.BugFixes
{
    public class FixResetViewSettingsController : ResetViewSettingsController
    {
        protected override void OnActivated()
        {
            base.OnActivated();
        }


        // Solution: manually remove a controller so that it disposes its local variables, such as Action (Q798168). The following code manually removes the SchedulerListViewController.
        protected override void ResetViewSettings()
        {
            // The lookup is by type name, so the type does not have to be referenced. If no such
            // controller is in the frame, the reset runs unchanged.
            var controllerType = Frame.Controllers.GetKeys().FirstOrDefault(x => x.Name == "SchedulerListViewController");
            if (controllerType != null)
            {
                Frame.Controllers.Remove(controllerType);
            }
            base.ResetViewSettings();
        }
    }
}
