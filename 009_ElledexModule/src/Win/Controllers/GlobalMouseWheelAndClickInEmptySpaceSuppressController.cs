/*
 * Stops editors in detail views from reacting to the mouse wheel while the pointer is over them.
 * When the view's controls are created, the control tree is walked and every BaseEdit gets
 * handlers: entering or leaving an editor switches one shared message filter on or off, wheel
 * events on the editor are marked handled, and mouse-down on read-only editors is swallowed. The
 * filter is registered with the application after the handlers are attached and is removed again
 * on deactivation.
 */
using DevExpress.ExpressApp;
using DevExpress.XtraEditors;
using System.Windows.Forms;

namespace Elledex.Module.Win.Controllers;

/// <summary>
/// This controller suppresses mouse wheel events for edit controls 
/// globally, but only while the mouse is over the element.
/// </summary>
public class GlobalMouseWheelAndClickInEmptySpaceSuppressController : ViewController
{
    /// <summary>
    /// One instance is shared by all editors' enter and leave handlers, so the same object must be
    /// passed to both AddMessageFilter and RemoveMessageFilter.
    /// </summary>
    private readonly MouseWheelFilter wheelFilter = new();

    public GlobalMouseWheelAndClickInEmptySpaceSuppressController()
    {
        TargetViewType = ViewType.DetailView;
    }

    protected override void OnActivated()
    {
        base.OnActivated();

        View.ControlsCreated += View_ControlsCreated;
    }

    private void View_ControlsCreated(object sender, System.EventArgs e)
    {
        // Views whose control is not a WinForms Control get neither handlers nor the filter.
        if (View.Control is not Control control) return;

        AttachHandlersRecursive(control);

        // While Active is false the filter lets every message through, so registering it here has
        // no effect until the pointer enters an editor.
        System.Windows.Forms.Application.AddMessageFilter(wheelFilter);
    }

    private void AttachHandlersRecursive(Control control)
    {
        if (control is BaseEdit edit)
        {
            // Suppression follows the pointer: entering an editor turns the shared filter on, and
            // leaving it turns the filter off.
            edit.MouseEnter += (s, e) => wheelFilter.Active = true;
            edit.MouseLeave += (s, e) => wheelFilter.Active = false;

            edit.MouseWheel += (s, e) => ((HandledMouseEventArgs)e).Handled = true;
            edit.MouseDown += (s, e) =>
            {
                // Marking mouse-down as handled on a read-only editor keeps the click from
                // reaching the editor's own handling.
                if (edit.Properties.ReadOnly == true)
                    DevExpress.Utils.DXMouseEventArgs.GetMouseArgs(e).Handled = true;
            };
        }

        // Recursing into every child reaches editors nested inside layout containers.
        foreach (Control ChildCtrl in control.Controls)
        {
            AttachHandlersRecursive(ChildCtrl);
        }
    }

    protected override void OnDeactivated()
    {
        wheelFilter.Active = false;
        // The filter and the handler are added again when the next view's controls are created.
        System.Windows.Forms.Application.RemoveMessageFilter(wheelFilter);
        View.ControlsCreated -= View_ControlsCreated;

        base.OnDeactivated();
    }


}

public class MouseWheelFilter : IMessageFilter
{
    public bool Active { get; set; }

    /// <summary>
    /// Returning true drops the message before it is dispatched to any window, for the whole
    /// application while Active is set.
    /// </summary>
    public bool PreFilterMessage(ref Message m)
    {
        if (Active && m.Msg == 0x020A) // WM_MOUSEWHEEL
        {
            return true; // suppress scroll
        }

        return false;
    }
}
