/*
 * Adds a simple action to the main window. When executed, it calls Clear on the dock manager of
 * the main form.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.Persistent.Base;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers
{

    public class ResetDockPanelsController : MainWinWindowController
    {
        private SimpleAction ResetDockPanelsAction;

        public ResetDockPanelsController()
        {
            ResetDockPanelsAction = new SimpleAction(this, "ResetDockPanelsController.ResetDockPanelsAction", (PredefinedCategory)19)
            {
                Caption = "Registerkarten zurücksetzen"
            };
            ResetDockPanelsAction.ImageName = "Action_ResetViewSettings";
            // The handler below is attached once, in the constructor, for the lifetime of the
            // action.
            ResetDockPanelsAction.Execute += ResetDockPanelsAction_Execute;
        }

        protected override void OnActivated()
        {
            base.OnActivated();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }

        /// <summary>
        /// If the main window is not a WinWindow, or its form does not hold a DockManager, the
        /// null-conditional chain makes the action do nothing.
        /// </summary>
        private void ResetDockPanelsAction_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            (((Application.MainWindow as WinWindow)?.Form as DevExpress.ExpressApp.Win.Templates.IDockManagerHolder)?.DockManager)?.Clear();
        }
    }
}
