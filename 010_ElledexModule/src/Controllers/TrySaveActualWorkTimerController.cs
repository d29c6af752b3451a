/*
 * Sets the task's actual work timer just before a save by hooking the Executing event of the Save,
 * Save and Close, and Save and New actions of the frame's ModificationsController. The handlers
 * are added when the view controls are created and removed on deactivation.
 */
using System.ComponentModel;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers
{
    // View Controller listed for each view in the documentation (https://docs.devexpress.com/eXpressAppFramework/112654/express-app-framework-building-blocks-concepts-and-creation/controllers-in-xaf-applications/view-controllers?v=20121)
    // For more details on Controllers see https://docs.devexpress.com/eXpressAppFramework/113141/express-app-framework-controllers
    public class TrySaveActualWorkTimerController : BusinessObjectDetailViewController<Task>
    {
        public TrySaveActualWorkTimerController()
            : base()
        {
        }
        protected override void OnActivated()
        {
            base.OnActivated();
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();

            // Save, Save and Close, and Save and New all share one handler, so every way of saving
            // from this view sets the timer first.
            DevExpress.ExpressApp.SystemModule.ModificationsController mc = Frame.GetController<DevExpress.ExpressApp.SystemModule.ModificationsController>();
            if (mc != null)
            {
                mc.SaveAction.Executing += SaveAction_Executing;
                mc.SaveAndCloseAction.Executing += SaveAction_Executing;
                mc.SaveAndNewAction.Executing += SaveAction_Executing;
            }
        }

        protected override void OnDeactivated()
        {
            // The controller is fetched again and the same three handlers are removed, which
            // matches what OnViewControlsCreated added.
            DevExpress.ExpressApp.SystemModule.ModificationsController mc = Frame.GetController<DevExpress.ExpressApp.SystemModule.ModificationsController>();
            if (mc != null)
            {
                mc.SaveAction.Executing -= SaveAction_Executing;
                mc.SaveAndCloseAction.Executing -= SaveAction_Executing;
                mc.SaveAndNewAction.Executing -= SaveAction_Executing;
            }
            base.OnDeactivated();
        }

        private void SaveAction_Executing(object sender, CancelEventArgs e)
        {
            // Runs before the save action itself. It does nothing when no task is shown and never
            // cancels the save.
            CurrentObject?.TrySetActualWorkTimer();
        }

    }

}
