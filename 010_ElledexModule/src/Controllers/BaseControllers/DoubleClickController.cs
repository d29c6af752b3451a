/*
 * Lets derived controllers replace the default handling of a list item being processed (for
 * example, a double click) through an abstract `CustomProcessSelectedItem` handler. On activation
 * the frame's `ListViewProcessCurrentObjectController` is looked up and the handler is attached to
 * it. On deactivation the handler is detached through the same stored reference.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;

namespace Elledex.Module.Controllers.BaseControllers;

public abstract class DoubleClickController<TObjectType> : BusinessObjectViewController<TObjectType> where TObjectType : class
{
    private ListViewProcessCurrentObjectController processCurrentObjectController;
    protected abstract void CustomProcessSelectedItem(object sender, CustomProcessListViewSelectedItemEventArgs e);
    public DoubleClickController()
    {
        // `Nesting.Any` activates the controller for both root and nested views, so nested list
        // editors get the custom handling too.
        TargetViewNesting = Nesting.Any;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        // The reference is kept so deactivation detaches from the same instance. If the frame has
        // no such controller, nothing is attached.
        processCurrentObjectController = Frame.GetController<ListViewProcessCurrentObjectController>();
        if (processCurrentObjectController != null)
        {
            processCurrentObjectController.CustomProcessSelectedItem += CustomProcessSelectedItem;
        }
    }
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }
    protected override void OnDeactivated()
    {
        if (processCurrentObjectController != null)
        {
            processCurrentObjectController.CustomProcessSelectedItem -= CustomProcessSelectedItem;
        }

        base.OnDeactivated();
    }
}
