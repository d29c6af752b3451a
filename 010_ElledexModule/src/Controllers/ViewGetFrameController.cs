/*
 * Keeps process-wide static maps from each view to the frame showing it, and from a list view's
 * edit view to that list view, so code holding only a View can look up either one through GetFrame
 * or GetListView. Entries are added when a frame is assigned, when the view changes, or when list
 * view controls are created. They are removed when the views dispose.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using System.Collections.Generic;

namespace Elledex.Module.Controllers;

public class ViewGetFrameController : ViewController
{
    private System.ComponentModel.IContainer components;
    static Dictionary<DevExpress.ExpressApp.View, DevExpress.ExpressApp.Frame> viewFrame = new();
    static Dictionary<DevExpress.ExpressApp.View, DevExpress.ExpressApp.View> editViewListView = new();
    public ViewGetFrameController()
    {
        InitializeComponent();
        RegisterActions(components);
    }
    public static DevExpress.ExpressApp.Frame GetFrame(View view)
    {
        // Returns null for a null view, for an unregistered view, or for a view whose frame has
        // since switched to another view.
        DevExpress.ExpressApp.Frame frame = null;
        if (view != null)
        {
            viewFrame.TryGetValue(view, out frame);
        }
        return frame;
    }
    public static View GetListView(View view)
    {
        View listView = null;
        if (view != null)
        {
            editViewListView.TryGetValue(view, out listView);
        }
        return listView;
    }
    protected override void OnFrameAssigned()
    {
        base.OnFrameAssigned();

        if (View != null)
        {
            viewFrame[View] = Frame;
            View.Disposing += View_Disposing;
        }
    }
    protected override void OnViewChanged()
    {
        base.OnViewChanged();
        if (View != null)
        {
            viewFrame[View] = Frame;
            View.Disposing += View_Disposing;
        }
    }
    protected override void OnViewChanging(View view)
    {
        if (View != null)
        {
            // The outgoing view keeps its key but maps to null until its Disposing handler removes
            // it.
            viewFrame[View] = null;
        }
        base.OnViewChanging(view);
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();

        if (View is ListView && ((ListView)View).EditView != null)
        {
            editViewListView[((ListView)View).EditView] = View;
            ((ListView)View).EditView.Disposing += EditView_Disposing;
        }
    }
    void View_Disposing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // The edit view's entry in the second map is removed together with the frame entry.
        if (View is ListView && ((ListView)View).EditView != null)
        {
            editViewListView.Remove(((ListView)View).EditView);
        }

        viewFrame.Remove(sender as View);
    }

    void EditView_Disposing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        editViewListView.Remove(sender as View);
    }

    protected override void Dispose(bool disposing)
    {
        // components is the container created in InitializeComponent, whose actions were
        // registered in the constructor.
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
    }
}
