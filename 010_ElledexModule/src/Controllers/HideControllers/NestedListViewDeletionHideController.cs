/*
 * Hides the Delete action in every nested list view whose object type is not TaskEntry,
 * PhoneNumber or ContactLink, by adding a keyed false entry to the action's Active list.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Module.BusinessObjects;
using System;

namespace Elledex.Module.Controllers.HideControllers;

public class NestedListViewDeletionHideController : ViewController
{
    public NestedListViewDeletionHideController()
    {
        TargetViewType = ViewType.ListView;
        TargetViewNesting = Nesting.Nested;
    }
    protected override void OnActivated()
    {
        base.OnActivated();
        if (View.ObjectTypeInfo.Type != typeof(TaskEntry)
                && View.ObjectTypeInfo.Type != typeof(PhoneNumber)
                && View.ObjectTypeInfo.Type != typeof(ContactLink)
                )
        {
            string controllerActive = "NestedListViewDeletionHideController.Active";
            // Active is a keyed boolean list, so the action stays hidden while this key holds
            // false; if the frame has no delete controller, the step is skipped.
            Frame.GetController<DeleteObjectsViewController>()?.DeleteAction.Active.SetItemValue(controllerActive, false);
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
