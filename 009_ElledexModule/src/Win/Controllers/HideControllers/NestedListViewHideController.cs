/*
 * Hides open, navigation and export actions in nested list views under one shared key. Contact and
 * Task views are skipped.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.ExpressApp.Editors;

namespace Elledex.Module.Win.Controllers.HideControllers;

public class NestedListViewHideController : ViewController
{
    public NestedListViewHideController()
    {
        // Root views never activate this controller, so their actions are left alone.
        TargetViewNesting = Nesting.Nested;
    }

    protected override void OnActivated()
    {
        base.OnActivated();

        // Contact and Task views return before anything is hidden. They keep their open,
        // previous/next and export actions.
        if (View.ObjectTypeInfo.Type == typeof(Contact) || View.ObjectTypeInfo.Type == typeof(BusinessObjects.Task)) return;

        var key = "NestedListViewHideController.Active";
        Frame.GetController<DevExpress.ExpressApp.Win.SystemModule.OpenObjectController>()?.OpenObjectAction.Active.SetItemValue(key, false);
        Frame.GetController<DevExpress.ExpressApp.FileAttachments.Win.FileAttachmentController>()?.OpenAction.Active.SetItemValue(key, false);
        // Previous and next both come from the navigation controller, looked up once for each
        // action. If that controller is absent, both lines do nothing.
        Frame.GetController<RecordsNavigationController>()?.PreviousObjectAction.Active.SetItemValue(key, false);
        Frame.GetController<RecordsNavigationController>()?.NextObjectAction.Active.SetItemValue(key, false);
        Frame.GetController<WinExportController>()?.ExportAction.Active.SetItemValue(key, false);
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
