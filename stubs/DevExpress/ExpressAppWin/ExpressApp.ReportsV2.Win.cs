// Stand-in for the DevExpress XAF Reports V2 module for WinForms (DevExpress.ExpressApp.ReportsV2.Win): only the members Elledex calls.
using System;
using System.ComponentModel;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.ReportsV2;
using DevExpress.ExpressApp.Win.ApplicationBuilder;
using DevExpress.ExpressApp.Win.SystemModule;
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.ExpressApp.ReportsV2.Win
{
    [ToolboxItemFilter("Xaf.Platform.Win")]
    public sealed partial class ReportsWindowsFormsModuleV2 : ModuleBase
    {
        public ReportsWindowsFormsModuleV2()
        {
            RequiredModuleTypes.Add(typeof(ReportsModuleV2));
            RequiredModuleTypes.Add(typeof(SystemWindowsFormsModule));
        }
    }

    /// <summary>Options of <see cref="ReportsApplicationBuilderExtensions.AddReports"/>.</summary>
    public partial class ReportsOptions
    {
        public bool EnableInplaceReports { get; set; } = true;

        /// <summary>The persistent type that stores reports.</summary>
        public Type ReportDataType { get; set; }

        public ReportStoreModes ReportStoreMode { get; set; }

        public bool ShowAdditionalNavigation { get; set; }
    }

    public static partial class ReportsApplicationBuilderExtensions
    {
        /// <summary>Adds the Reports V2 module; the options are registered as a service.</summary>
        public static IModuleBuilder<IWinApplicationBuilder> AddReports(this IModuleBuilder<IWinApplicationBuilder> builder, Action<ReportsOptions> configureOptions = null)
        {
            var options = new ReportsOptions();
            configureOptions?.Invoke(options);
            builder.Context.Services.AddSingleton(options);
            return builder.Add<ReportsWindowsFormsModuleV2>();
        }
    }
}
