/*
 * Lets the frames of nested list views reach the frame of the detail view that contains them. When
 * a detail view activates, each `ListPropertyEditor` in it either already has a frame or reports
 * one later through `FrameChanged`. Either way, the nested frame's `MasterFrameController`
 * instances are handed the outer controller's `Frame` as their `MasterFrame`. This works only when
 * this controller is registered in both the outer and the nested frames.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using Elledex.Extensions;
using System;

namespace Elledex.Module.Controllers.BaseControllers;

/// <summary>
/// Provides the MasterFrame field that can be used by nested detail view's Frames
/// to access the Frame containing such nested views
/// </summary>
public class MasterFrameController : ViewController
{

    /// <summary>
    /// This is null until an enclosing detail view's controller assigns it. It stays null for root
    /// views.
    /// </summary>
    public Frame MasterFrame;

    private void AssignMasterFrame(Frame parentFrame)
    {
        MasterFrame = parentFrame;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        try
        {
            // Only detail views contain list property editors, so other views leave `MasterFrame`
            // untouched.
            if (View.IsOfTypeOrInherits<DetailView>())
            {
                foreach (ListPropertyEditor lpe in ((DetailView)View).GetItems<ListPropertyEditor>())
                {
                    if (lpe.Frame is not null)
                    {
                        PushFrameToNestedController(lpe.Frame);
                    }
                    else
                    {
                        // An editor whose frame is not created yet is handled later, when
                        // `lpe_FrameChanged` receives its frame.
                        lpe.FrameChanged += lpe_FrameChanged;
                    }
                }
            }
        }
        catch (Exception)
        {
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

    private void lpe_FrameChanged(object sender, EventArgs e)
    {
        // The sender is the `ListPropertyEditor` subscribed in `OnActivated`, so this cast holds
        // for that subscription.
        PushFrameToNestedController (((ListPropertyEditor)sender).Frame);
    }

    private void PushFrameToNestedController(Frame frame)
    {
        try
        {
            foreach (Controller controller in frame.Controllers)
            {
                // Controllers that pass this check are cast to `MasterFrameController` and given
                // this controller's own `Frame`.
                if (controller.IsOfTypeOrInherits(typeof(MasterFrameController)))
                {
                    ((MasterFrameController)controller).AssignMasterFrame(Frame);
                }
            }
        }
        catch
        {
        }
    }
}
