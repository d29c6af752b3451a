/*
 * Hides the clear-filter action in list views whose ID ends in _DP. The view's object type decides
 * which filter controller is used: Task or Appointment.
 */
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;

namespace Elledex.Module.Win.Controllers.HideControllers;

public class DockPanelListViewHideController : ViewController
{
    public DockPanelListViewHideController()
    {
    }

    protected override void OnActivated()
    {
        base.OnActivated();

        // Only views with the _DP suffix are touched. Any other view only runs the base
        // activation.
        if (View.Id.EndsWith("_DP"))
        {
            var key = "DockPanelListViewHideController.Active";
            // If the frame lacks the filter controller or its ClearFilter action, the
            // null-conditional chain does nothing. Any other object type leaves every action as it
            // is.
            if (View.ObjectTypeInfo.Type == typeof(BusinessObjects.Task))
                Frame.GetController<TaskFilterController>()?.ClearFilter?.Active.SetItemValue(key, false);
            else if (View.ObjectTypeInfo.Type == typeof(Appointment))
                Frame.GetController<Time.Module.Controllers.AppointmentFilterController>()?.ClearFilter?.Active.SetItemValue(key, false);
        }
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }
}
