/*
 * Opens a detail view for the record behind a double-clicked row of a dashboard grid. The
 * double-click handler is attached to the viewer if it exists at activation, and again whenever
 * the viewer item creates its control. The handler reads the Oid measure at the clicked point and,
 * if it parses as a Guid, runs OpenDetailViewAction with it. The action looks up the key as a
 * Task, then a Contact, then an Appointment, and passes the first one found to
 * Application.CreateDetailView.
 */
using System;
using System.Linq;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWin;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Dashboards.Win;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp.Editors;

namespace Elledex.Module.Win.Controllers;

public class DashboardShowDetailViewController : ObjectViewController<DetailView, IDashboardData>
{
    /// <summary>
    /// Declared with a string parameter type but executed from code with a Guid; its Enabled and
    /// Active states decide whether a double-click does anything.
    /// </summary>
    readonly ParametrizedAction OpenDetailViewAction;
    public DashboardShowDetailViewController()
    {
        OpenDetailViewAction = new ParametrizedAction(this, this.GetActionID(nameof(OpenDetailViewAction)), "Dashboard", typeof(string));
        OpenDetailViewAction.Caption = "OpenDetailView";
        OpenDetailViewAction.SelectionDependencyType = SelectionDependencyType.RequireSingleObject;
        OpenDetailViewAction.Execute += OpenDetailViewAction_Execute;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        WinDashboardViewerViewItem dashboardViewer = View.FindItem("DashboardViewer") as WinDashboardViewerViewItem;
        if (dashboardViewer is not null)
        {
            if (dashboardViewer.Viewer is not null)
            {
                dashboardViewer.Viewer.DashboardItemDoubleClick += Viewer_DashboardItemDoubleClick;
            }
            // The viewer control may not exist yet at activation, so the handler is also attached
            // once the item creates it.
            dashboardViewer.ControlCreated += DashboardViewerViewItem_ControlCreated;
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
                dashboardViewer.Viewer.DashboardItemDoubleClick -= Viewer_DashboardItemDoubleClick;
            }
        }
        base.OnDeactivated();
    }

    private void DashboardViewerViewItem_ControlCreated(object sender, EventArgs e)
    {
        (sender as WinDashboardViewerViewItem).Viewer.DashboardItemDoubleClick += Viewer_DashboardItemDoubleClick;
    }

    private bool IsGridDashboardItem(DevExpress.DashboardCommon.Dashboard dashboard, string dashboardItemName)
    {
        // Only grid items qualify; clicks on charts or other item types are ignored.
        return dashboard.Items.SingleOrDefault(item => item.ComponentName == dashboardItemName) is GridDashboardItem;
    }

    private static string GetOid(DashboardItemMouseActionEventArgs e)
    {
        DevExpress.DashboardCommon.ViewerData.AxisPoint axisPoint = e.GetAxisPoint();
        // Without an axis point at the click there is no row to read from.
        if (axisPoint is null)
        {
            return null;
        }
        DevExpress.DashboardCommon.ViewerData.MultiDimensionalData slice = e.Data.GetSlice(axisPoint);
        DevExpress.DashboardCommon.ViewerData.MeasureDescriptor measure =
            slice.GetMeasures().SingleOrDefault(item => item.DataMember == "Oid");
        if (measure is null)
        {
            return null;
        }
        MeasureValue measureValue = slice?.GetValue(measure);
        return measureValue?.Value?.ToString();
    }
    private void Viewer_DashboardItemDoubleClick(object sender, DashboardItemMouseActionEventArgs e)
    {
        var dashboard = ((DashboardViewer)sender).Dashboard;
        // Guid.TryParse fails on null or on non-Guid text, so a click without a usable key does
        // nothing.
        if (IsGridDashboardItem(dashboard, e.DashboardItemName) &&
            (bool)OpenDetailViewAction.Enabled &&
            (bool)OpenDetailViewAction.Active &&
            Guid.TryParse(GetOid(e), out Guid oid))
        {
            OpenDetailViewAction.DoExecute(oid);
        }
    }

    private void OpenDetailViewAction_Execute(object sender, ParametrizedActionExecuteEventArgs e)
    {
        var parameterValue = e.ParameterCurrentValue;
        // The lookup order decides which type opens when several share a key: Task first, then
        // Contact, then Appointment. If none matches, the item is null.
        var item = (ObjectSpace.GetObjectByKey<Task>(parameterValue)
            ?? (object)ObjectSpace.GetObjectByKey<Contact>(parameterValue)
            ?? (object)ObjectSpace.GetObjectByKey<Appointment>(parameterValue)) as XPBaseObject;
        Application.CreateDetailView(item, e);
    }

    private DetailView CreateDetailView<T>(T item, ParametrizedActionExecuteEventArgs e) where T : XPBaseObject =>
        item is null ? null : Application.CreateDetailView(item, e);
}
