// Stand-in for the DevExpress XAF Scheduler module for WinForms (DevExpress.ExpressApp.Scheduler.Win): only the members Elledex calls.
using System;
using System.ComponentModel;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.ApplicationBuilder;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.XtraScheduler;

namespace DevExpress.ExpressApp.Scheduler.Win
{
    [ToolboxItemFilter("Xaf.Platform.Win")]
    public sealed partial class SchedulerWindowsFormsModule : DevExpress.ExpressApp.Scheduler.SchedulerModuleBase
    {
        public SchedulerWindowsFormsModule()
        {
            RequiredModuleTypes.Add(typeof(SystemWindowsFormsModule));
        }
    }

    public static partial class SchedulerApplicationBuilderExtensions
    {
        public static IModuleBuilder<IWinApplicationBuilder> AddScheduler(this IModuleBuilder<IWinApplicationBuilder> builder)
        {
            return builder.Add<SchedulerWindowsFormsModule>();
        }
    }

    public partial class ResourceDataSourceCreatedEventArgs : EventArgs
    {
        public ResourceDataSourceCreatedEventArgs(object dataSource)
        {
            DataSource = dataSource;
        }

        /// <summary>The collection of resources shown by the scheduler; handlers may replace it.</summary>
        public object DataSource { get; set; }
    }

    /// <summary>List editor that shows events in a <see cref="SchedulerControl"/>.</summary>
    public partial class SchedulerListEditor : ListEditor
    {
        public SchedulerListEditor(IModelListView model) : base(model)
        {
        }

        /// <summary>The scheduler, null until the controls are created.</summary>
        public SchedulerControl SchedulerControl { get; private set; }

        /// <summary>Raised when the resources' data source has been created.</summary>
        public event EventHandler<ResourceDataSourceCreatedEventArgs> ResourceDataSourceCreated;

        protected virtual void OnResourceDataSourceCreated(ResourceDataSourceCreatedEventArgs e) => ResourceDataSourceCreated?.Invoke(this, e);

        protected override object CreateControlsCore()
        {
            SchedulerControl = new SchedulerControl();
            CreateResources();
            return SchedulerControl;
        }
    }
}
