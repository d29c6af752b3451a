/*
 * When the user picks a navigation item, finds an open window already showing that view and clears
 * its filter. For task lists that are not user views and are on their default view variant this
 * goes through TaskFilterController, and for appointment lists through
 * AppointmentFilterController. The handler is attached to the frame's ShowNavigationItemController
 * on activation and detached on deactivation.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;
using Elledex.Module.Win.Controllers.BaseControllers;
using System;
using System.Linq;

namespace Elledex.Module.Win.Controllers
{
    public class ShowNavigationItemResetFilterController : WinWindowControllerBase
    {
        /// <summary>
        /// Kept so that OnDeactivated unsubscribes from the same instance it subscribed to.
        /// </summary>
        private ShowNavigationItemController showNavigationItemController;
        public ShowNavigationItemResetFilterController()
        {
        }
        protected override void OnActivated()
        {
            base.OnActivated();
            showNavigationItemController = Frame.GetController<ShowNavigationItemController>();
            if (showNavigationItemController != null)
            {
                showNavigationItemController.CustomShowNavigationItem += ShowNavigationItemController_CustomShowNavigationItem;
            }
        }
        protected override void OnDeactivated()
        {
            if (showNavigationItemController != null)
            {
                showNavigationItemController.CustomShowNavigationItem -= ShowNavigationItemController_CustomShowNavigationItem;
            }
            base.OnDeactivated();
        }
        private void ShowNavigationItemController_CustomShowNavigationItem(object sender, CustomShowNavigationItemEventArgs e)
        {
            SingleChoiceActionExecuteEventArgs actionArgs = e.ActionArguments;
            // Only choices carrying a ViewShortcut are handled; other navigation items pass
            // through untouched.
            if (actionArgs.SelectedChoiceActionItem.Data is ViewShortcut shortcut)
            {
                try
                {
                    // Takes the first open window whose view id matches the shortcut, skipping
                    // windows without a view. If none matches, taskWin and type stay null and
                    // neither branch runs.
                    var taskWin = WinApplication.GetWindows().FirstOrDefault(x=> x.View.IsNotNull() && x.View.Id == shortcut.ViewId);
                    var type = taskWin?.View?.ObjectTypeInfo?.Type;
                    // Model ids containing "UserView" are excluded, so those task lists keep their
                    // filter.
                    if (type == typeof(Task) && !taskWin.View.Model.Id.Contains("UserView" ))
                    {
                        var frame = taskWin.GetController<ViewVariantsTaskController>();
                        // A missing ViewVariantsTaskController counts as not on the default
                        // variant.
                        if (frame?.IsDefaultViewSelected??false)
                        {
                            var filterController = taskWin.GetController<TaskFilterController>();
                            filterController?.ClearFilter.DoExecute();
                            return;
                        }
                    }
                    // taskWin is non-null here, because type can only be non-null when a window
                    // was found.
                    if (type == typeof(Appointment))
                    {
                        var appointmentFilterController = taskWin.GetController<Time.Module.Controllers.AppointmentFilterController>();
                        appointmentFilterController?.ClearFilter.DoExecute();
                    }
                }
                catch (Exception)
                {

                }
             
            }
        }
    }
}
