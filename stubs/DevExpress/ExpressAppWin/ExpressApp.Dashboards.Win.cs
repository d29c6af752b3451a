// Stand-in for the DevExpress XAF Dashboards module for WinForms (DevExpress.ExpressApp.Dashboards.Win): only the members Elledex calls.
using System;
using System.ComponentModel;
using DevExpress.DashboardWin;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Win.ApplicationBuilder;
using DevExpress.ExpressApp.Win.SystemModule;
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.ExpressApp.Dashboards.Win
{
    [ToolboxItemFilter("Xaf.Platform.Win")]
    public sealed partial class DashboardsWindowsFormsModule : ModuleBase
    {
        public DashboardsWindowsFormsModule()
        {
            RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Dashboards.DashboardsModule));
            RequiredModuleTypes.Add(typeof(SystemWindowsFormsModule));
        }
    }

    /// <summary>Options of <see cref="DashboardsApplicationBuilderExtensions.AddDashboards"/>.</summary>
    public partial class DashboardsOptions
    {
        /// <summary>The persistent type that stores dashboards.</summary>
        public Type DashboardDataType { get; set; }

        public DevExpress.XtraBars.Ribbon.RibbonFormStyle DesignerFormStyle { get; set; }

        public bool AsyncMode { get; set; }

        public bool HideDirectDataSourceConnections { get; set; } = true;

        public bool GenerateNavigationItem { get; set; }
    }

    public static partial class DashboardsApplicationBuilderExtensions
    {
        /// <summary>Adds the Dashboards module; the options are registered as a service.</summary>
        public static IModuleBuilder<IWinApplicationBuilder> AddDashboards(this IModuleBuilder<IWinApplicationBuilder> builder, Action<DashboardsOptions> configureOptions = null)
        {
            var options = new DashboardsOptions();
            configureOptions?.Invoke(options);
            builder.Context.Services.AddSingleton(options);
            return builder.Add<DashboardsWindowsFormsModule>();
        }
    }

    /// <summary>View item that shows a dashboard in a <see cref="DashboardViewer"/>.</summary>
    public partial class WinDashboardViewerViewItem : ViewItem
    {
        public WinDashboardViewerViewItem(Type objectType, string id) : base(objectType, id)
        {
        }

        /// <summary>The viewer, null until the control is created.</summary>
        public DashboardViewer Viewer { get; private set; }

        protected override object CreateControlCore()
        {
            Viewer = new DashboardViewer();
            return Viewer;
        }
    }
}
