/*
 * Shows the current timer appointment of a Task in a right-docked panel using
 * Appointment_Timer_DetailView, and only while TimeModule is active. The controller subscribes to
 * CurrentTimerChanged of TaskTimerController. It replaces, clears or drops the panel's view
 * depending on the new appointment and on the sender's object space. dockPanelView, dockPanelFrame
 * and dockPanelCurrentObject come from the base class. The one-argument CreateDockPanelView
 * ignores its ID and loads the current timer for the current task's Oid.
 */
using DevExpress.ExpressApp;
using DevExpress.XtraBars.Docking;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers;
using Elledex.Module.Win.Controllers.DockPanels;
using Elledex.Time.Module;

namespace Elledex.Module.Win.Controllers
{
    public class TimerDockPanelController : DockPanelDetailViewController<DetailView, Elledex.Module.BusinessObjects.Task, Appointment>
    {
        Elledex.Time.Module.Controllers.TaskTimerController _taskTimerController;

        protected override string DockPanelID { get { return "{52EF1659-188F-4022-8468-7FC5760AE052}"; } }
        protected override string DockPanelImageUri { get { return "Appointment"; } }
        protected override string DockPanelText { get { return "Timer Informationen"; } }
        protected override DockingStyle DefaultDockingStyle => DockingStyle.Right;

        public TimerDockPanelController()
        {
        }

        protected override void OnActivated()
        {
            // Returning before base.OnActivated means neither the base panel setup nor the timer
            // subscription happens.
            if (!this.SetActive<TimeModule>())
                return;

            base.OnActivated();

            _taskTimerController = Frame.GetController<Elledex.Time.Module.Controllers.TaskTimerController>();

            // Without a TaskTimerController in the frame, the panel never reacts to timer changes.
            if (_taskTimerController is not null)
                _taskTimerController.CurrentTimerChanged += taskTimerController_CurrentTimerChanged;
        }

        private void taskTimerController_CurrentTimerChanged(object sender, Appointment e)
        {
            try
            {
                //Dispose bereits disponierter DetailView
                if (dockPanelView.IsNull() || dockPanelView.IsDisposed)
                {
                    // A missing or disposed view is only forgotten here; no new view is built,
                    // even when e carries a timer.
                    dockPanelView = null;
                }
                else if (e.IsNull() && dockPanelView.IsNotNull())
                {
                    try
                    {
                        // A null timer clears the view's current object but keeps the view.
                        if (dockPanelView.CurrentObject is not null)
                            dockPanelView.CurrentObject = null;
                    }
                    catch { }
                }
                else if (sender is IObjectSpace os && !os.IsDisposed && !os.IsDisposedObject(e))
                {
                    try
                    {
                        // dockPanelCurrentObject is set before the view is built. The two-argument
                        // call uses the base overload, so the override below is not involved.
                        dockPanelCurrentObject = e;
                        dockPanelView = CreateDockPanelView("Appointment_Timer_DetailView", os);
                        dockPanelFrame.SetView(dockPanelView);
                    }
                    catch (ObjectDisposedException)
                    {
                        // If something is disposed while the view is being built, the view is
                        // reset and dropped.
                        try
                        {
                            dockPanelView?.CurrentObject = null;
                        }
                        catch { }
                        dockPanelView = null;
                    }
                }
                else
                {
                    // Reached when the sender is not an object space, or when the object space or
                    // e is disposed; the view is cleared and forgotten.
                    try
                    {
                        dockPanelView?.CurrentObject = null;
                    }
                    catch { }
                    dockPanelView = null;
                }
            }
            catch (Exception ex)
            {
                // Any other failure is passed to ShowAndThrowUserFriendlyException.
                ex.ShowAndThrowUserFriendlyException();
            }
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }

        protected override void OnDeactivated()
        {
            // Detaching here keeps a deactivated controller from handling later timer changes.
            if (_taskTimerController is not null)
                _taskTimerController.CurrentTimerChanged -= taskTimerController_CurrentTimerChanged;
            _taskTimerController = null;

            base.OnDeactivated();
        }

        protected override DetailView CreateDockPanelView(string defaultDetailViewId)
        {
            try
            {
                // The defaultDetailViewId argument is ignored. The timer and its object space are
                // both looked up by the Oid of the current Task, so a null CurrentObject ends in
                // the catch below.
                dockPanelCurrentObject = Elledex.Time.Module.Controllers.TaskTimerController.GetCurrentTimer(CurrentObject.Oid);
                return base.CreateDockPanelView("Appointment_Timer_DetailView", Elledex.Time.Module.Controllers.TaskTimerController.GetCurrentTimerObjectSpace(CurrentObject.Oid));
            }
            catch (Exception ex)
            {
                ex.ShowAndThrowUserFriendlyException();
            }
            // Reached only if the catch handler returns instead of throwing; callers then receive
            // null.
            return null;
        }
    }
}
