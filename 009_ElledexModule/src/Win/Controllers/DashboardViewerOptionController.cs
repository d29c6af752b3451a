/*
 * Adjusts the grid items in dashboard viewers of detail views that show IDashboardData. Whenever
 * an item control is updated and it is a grid, its columns are best-fit, row multi-selection is
 * turned off and LoadRowAppearance is applied. The update handler is attached to an existing
 * viewer at activation. It is attached again, with AsyncMode switched on, when the viewer item
 * creates its control.
 */
using DevExpress.DashboardWin;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Dashboards.Win;
using DevExpress.Persistent.Base;
using DevExpress.XtraGrid;
using Elledex.Extensions;
using System;

namespace Elledex.Module.Win.Controllers;

public class DashboardViewerOptionController : ObjectViewController<DetailView, IDashboardData>
{
    public DashboardViewerOptionController()
    {
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        WinDashboardViewerViewItem dashboardViewer = View.FindItem("DashboardViewer") as WinDashboardViewerViewItem;
        if (dashboardViewer is not null)
        {
            if (dashboardViewer.Viewer is not null)
            {
                dashboardViewer.Viewer.DashboardItemControlUpdated += Viewer_DashboardItemControlUpdated;
            }
            dashboardViewer.ControlCreated += DashboardViewerViewItem_ControlCreated;
        }

    }

    private void Viewer_DashboardItemControlUpdated(object sender, DevExpress.DashboardWin.DashboardItemControlEventArgs e)
    {
        // Other item types arrive without a grid control and are left unchanged.
        if (e.GridControl.IsNotNull())
        {
            var gridView = e.GridControl.MainView as DevExpress.XtraGrid.Views.Grid.GridView;
            gridView.BestFitColumns();
            gridView.OptionsSelection.MultiSelect = false;
            gridView.LoadRowAppearance();
        }
    }

    protected override void OnDeactivated()
    {
        WinDashboardViewerViewItem dashboardViewer = View.FindItem("DashboardViewer") as WinDashboardViewerViewItem;
        if (dashboardViewer is not null)
        {
            dashboardViewer.ControlCreated -= DashboardViewerViewItem_ControlCreated;
            if (dashboardViewer.Viewer is not null)
            {
                dashboardViewer.Viewer.DashboardItemControlUpdated -= Viewer_DashboardItemControlUpdated;
            }
        }
        base.OnDeactivated();
    }

    void DashboardViewerViewItem_ControlCreated(object sender, EventArgs e)
    {
        var control = sender as WinDashboardViewerViewItem;
        control.Viewer.DashboardItemControlUpdated += Viewer_DashboardItemControlUpdated;
        // Switches every newly created viewer control to asynchronous mode.
        control.Viewer.AsyncMode = true;
    }
}
