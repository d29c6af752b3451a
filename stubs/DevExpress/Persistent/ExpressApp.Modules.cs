// Stand-in for the small platform-independent XAF modules (CloneObject, ViewVariantsModule, TreeListEditors, Scheduler, Dashboards, AuditTrail): only the members Elledex uses.
using System;

namespace DevExpress.ExpressApp.CloneObject
{
    /// <summary>Adds the Clone action (copies objects with DevExpress.Persistent.Base.Cloner).</summary>
    public sealed partial class CloneObjectModule : ModuleBase
    {
        public CloneObjectModule() { }
    }
}

namespace DevExpress.ExpressApp.ViewVariantsModule
{
    /// <summary>Lets users switch between view variants of a view.</summary>
    public sealed partial class ViewVariantsModule : ModuleBase
    {
        public ViewVariantsModule() { }
        public bool ShowAdditionalNavigation { get; set; }
        public bool GenerateVariantsNode { get; set; } = true;
    }

    /// <summary>Options of the view variants module (application builder).</summary>
    public partial class ViewVariantsOptions
    {
        public bool ShowAdditionalNavigation { get; set; }
        public bool GenerateVariantsNode { get; set; } = true;
    }
}

namespace DevExpress.ExpressApp.TreeListEditors
{
    /// <summary>The platform-independent tree list editors module (required by the WinForms one).</summary>
    public partial class TreeListEditorsModuleBase : ModuleBase
    {
        public TreeListEditorsModuleBase()
        {
            AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.HCategory));
        }
    }
}

namespace DevExpress.ExpressApp.Scheduler
{
    /// <summary>The platform-independent scheduler module (required by the WinForms one): exports Event and Resource.</summary>
    public partial class SchedulerModuleBase : ModuleBase
    {
        public SchedulerModuleBase()
        {
            AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.Event));
            AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.Resource));
        }
    }
}

namespace DevExpress.ExpressApp.Dashboards
{
    /// <summary>The dashboards module; DashboardDataType is the persistent class dashboards are stored in.</summary>
    public sealed partial class DashboardsModule : ModuleBase
    {
        public DashboardsModule() { }
        public Type DashboardDataType { get; set; } = typeof(DevExpress.Persistent.BaseImpl.DashboardData);
        public bool GenerateNavigationItem { get; set; }
        public bool HideDirectDataSourceConnections { get; set; }
    }

    /// <summary>Platform-independent options of the dashboards module (application builder).</summary>
    public partial class DashboardsOptions
    {
        public Type DashboardDataType { get; set; } = typeof(DevExpress.Persistent.BaseImpl.DashboardData);
        public bool GenerateNavigationItem { get; set; }
        public bool HideDirectDataSourceConnections { get; set; }
        public bool AsyncMode { get; set; }
    }
}

namespace DevExpress.ExpressApp.AuditTrail
{
    /// <summary>Records object changes (see DevExpress.Persistent.BaseImpl.AuditTrail.AuditTrailService).</summary>
    public sealed partial class AuditTrailModule : ModuleBase
    {
        public AuditTrailModule()
        {
            AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.AuditDataItemPersistent));
            AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.AuditedObjectWeakReference));
        }

        public Type AuditDataItemPersistentType { get; set; } = typeof(DevExpress.Persistent.BaseImpl.AuditDataItemPersistent);

        /// <summary>The sessions of the application's XPO object spaces are audited.</summary>
        public override void Setup(XafApplication application)
        {
            base.Setup(application);
            application.ObjectSpaceCreated += (s, e) =>
            {
                if (e.ObjectSpace is DevExpress.ExpressApp.Xpo.XPObjectSpace os)
                    DevExpress.Persistent.BaseImpl.AuditTrail.AuditTrailService.GetService(application.ServiceProvider).BeginSessionAudit(os.Session);
            };
        }
    }
}
