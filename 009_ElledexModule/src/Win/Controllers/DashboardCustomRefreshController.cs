/*
 * Takes over the object space refresh of DashboardData detail views. A refresh reloads the data of
 * the view's DashboardViewer item instead. The default refresh runs only when that item is missing
 * or reloading throws. Calling TryRefreshDatasource with showErrors false attaches a handler that
 * cancels connection errors, and a later call with showErrors true removes it. Data loading errors
 * are marked handled from control creation on, and the handlers are detached on deactivation.
 */
using DevExpress.DashboardCommon;
using DevExpress.DashboardWin;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Dashboards.Win;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;
using System.ComponentModel;

namespace Elledex.Module.Win.Controllers;

public class DashboardCustomRefreshController : BusinessObjectDetailViewController<DashboardData>
{
    public DashboardCustomRefreshController() : base()
    {
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        ObjectSpace.CustomRefresh += ObjectSpace_CustomRefresh;
    }

    private void ObjectSpace_CustomRefresh(object sender, HandledEventArgs e)
    {
        // Handled is true only when the reload was started, so otherwise the object space performs
        // its own refresh.
        e.Handled = TryRefreshDatasource();
    }

    /// <summary>
    /// Tracks whether the suppressing handler is attached, so repeated silent refreshes attach it
    /// only once.
    /// </summary>
    private bool supressConnectionError = false;

    public bool TryRefreshDatasource(bool showErrors = true)
    {
        try
        {
            if (View.FindItem("DashboardViewer") is WinDashboardViewerViewItem dashboardViewer)
            {
                if (showErrors)
                {
                    dashboardViewer.Viewer.ConnectionError -= Viewer_ConnectionError_SupressDialog;
                    supressConnectionError = false;
                }
                else
                {
                    if (!supressConnectionError)
                    {
                        dashboardViewer.Viewer.ConnectionError += Viewer_ConnectionError_SupressDialog;
                    }
                    supressConnectionError = true;
                }
                // ReloadDataAsync is not awaited, so true means the reload was started, not that
                // it succeeded.
                dashboardViewer?.Viewer.ReloadDataAsync();
                return true;
            }
        }
        catch { }
        return false;
    }

    private void Viewer_ConnectionError_SupressDialog(object sender, DevExpress.DashboardCommon.DashboardConnectionErrorEventArgs e)
    {
        // Sets both flags on every connection error while silent refreshes are switched on.
        e.Cancel = true;
        e.Handled = true;
    }
    private void Viewer_DataLoadingError(object sender, DataLoadingErrorEventArgs e)
    {
        e.Handled = true;
    }

    protected override void OnDeactivated()
    {
        try
        {
            if (View.FindItem("DashboardViewer") is WinDashboardViewerViewItem dashboardViewer && dashboardViewer.View is not null)
            {
                dashboardViewer.Viewer.ConnectionError -= Viewer_ConnectionError_SupressDialog;
                dashboardViewer.Viewer.DataLoadingError -= Viewer_DataLoadingError;
            }
        }
        catch { }
        ObjectSpace.CustomRefresh -= ObjectSpace_CustomRefresh;
        base.OnDeactivated();
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        try
        {
            if (View.FindItem("DashboardViewer") is WinDashboardViewerViewItem dashboardViewer && dashboardViewer.View is not null)
            {
                dashboardViewer.Viewer.DataLoadingError += Viewer_DataLoadingError;
            }
        }
        catch { }
    }
}
