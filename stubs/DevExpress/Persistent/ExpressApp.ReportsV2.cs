// Stand-in for the XAF reports module (DevExpress.ExpressApp.ReportsV2, DevExpress.Persistent.Base.ReportsV2): only the members Elledex uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Updating;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Base.ReportsV2;
using DevExpress.Persistent.BaseImpl;
using DevExpress.XtraReports.UI;

namespace DevExpress.Persistent.Base.ReportsV2
{
    /// <summary>A stored report layout.</summary>
    public partial interface IReportDataV2
    {
        string DisplayName { get; set; }
        byte[] Content { get; set; }
        Type DataType { get; set; }
        bool IsInplaceReport { get; set; }
        Type PredefinedReportType { get; set; }
        bool IsPredefined { get; }
    }
}

namespace DevExpress.Persistent.BaseImpl
{
    public partial class ReportDataV2 : IReportDataV2
    {
    }
}

namespace DevExpress.ExpressApp.ReportsV2
{
    public enum ReportStoreModes
    {
        XML,
        DOM,
        CodeDOM,
    }

    /// <summary>Options of the reports module (application builder).</summary>
    public partial class ReportsOptions
    {
        public bool EnableInplaceReports { get; set; } = true;
        public Type ReportDataType { get; set; } = typeof(ReportDataV2);
        public ReportStoreModes ReportStoreMode { get; set; } = ReportStoreModes.XML;
        public bool ShowAdditionalNavigation { get; set; }
    }

    /// <summary>Loads and saves report layouts from/to IReportDataV2 objects.</summary>
    public partial interface IReportStorage
    {
        XtraReport LoadReport(IReportDataV2 reportData);
        void SaveReport(IReportDataV2 reportData, XtraReport report);
    }

    /// <summary>Stores the layout as the report's XML/REPX serialization in Content.</summary>
    public partial class ReportStorageBase : IReportStorage
    {
        /// <summary>
        /// LoadReport never reads Content: it builds a new instance of PredefinedReportType, or a
        /// blank XtraReport, and copies only DisplayName. The XAF storage, by contrast, restores
        /// the saved layout from Content.
        /// </summary>
        public virtual XtraReport LoadReport(IReportDataV2 reportData)
        {
            if (reportData == null) throw new ArgumentNullException(nameof(reportData));
            XtraReport report = reportData.PredefinedReportType != null
                ? (XtraReport)Activator.CreateInstance(reportData.PredefinedReportType)
                : new XtraReport();
            report.DisplayName = reportData.DisplayName;
            return report;
        }

        public virtual void SaveReport(IReportDataV2 reportData, XtraReport report)
        {
            // No report layout is serialized by the reports stand-in.
        }
    }

    public static partial class ReportDataProvider
    {
        static IReportStorage defaultStorage = new ReportStorageBase();

        public static IReportStorage GetReportStorage(IServiceProvider serviceProvider)
        {
            return serviceProvider?.GetService(typeof(IReportStorage)) as IReportStorage ?? defaultStorage;
        }

        public static IReportStorage ReportsStorage
        {
            get => defaultStorage;
            set => defaultStorage = value ?? new ReportStorageBase();
        }
    }

    /// <summary>Connects a report to XAF data before it is printed or previewed.</summary>
    public partial class ReportsDataSourceHelper
    {
        public event EventHandler<BeforeShowPreviewEventArgs> BeforeShowPreview;

        /// <summary>Applies the parameters object, criteria and sorting to the report's data source.</summary>
        public virtual void SetupBeforePrint(XtraReport report, object parametersObject, CriteriaOperator criteria, bool canApplyCriteria, DevExpress.Xpo.SortProperty[] sortProperty, bool canApplySortProperty)
        {
            if (report == null) return;
            if (canApplyCriteria && !ReferenceEquals(criteria, null))
                report.FilterString = criteria.ToString();
            // Left out by the stand-in: bind the report to a CollectionDataSource of the object space, with parameters and sorting.
            BeforeShowPreview?.Invoke(this, new BeforeShowPreviewEventArgs(report));
        }
    }

    public partial class BeforeShowPreviewEventArgs : EventArgs
    {
        public BeforeShowPreviewEventArgs(XtraReport report) { Report = report; }
        public XtraReport Report { get; }
    }

    /// <summary>The reports module.</summary>
    public sealed partial class ReportsModuleV2 : ModuleBase
    {
        ReportsDataSourceHelper reportsDataSourceHelper;

        public ReportsModuleV2()
        {
            AdditionalExportedTypes.Add(typeof(ReportDataV2));
        }

        public Type ReportDataType { get; set; } = typeof(ReportDataV2);
        public bool EnableInplaceReports { get; set; } = true;
        public ReportStoreModes ReportStoreMode { get; set; } = ReportStoreModes.XML;
        public bool ShowAdditionalNavigation { get; set; }

        public ReportsDataSourceHelper ReportsDataSourceHelper
        {
            get => reportsDataSourceHelper ??= new ReportsDataSourceHelper();
            set => reportsDataSourceHelper = value;
        }

        public static ReportsModuleV2 FindReportsModule(IEnumerable<ModuleBase> modules)
        {
            return modules?.OfType<ReportsModuleV2>().FirstOrDefault();
        }
    }

    /// <summary>Module updater that stores predefined reports (report classes) as ReportDataV2 objects.</summary>
    public partial class PredefinedReportsUpdater : ModuleUpdater
    {
        readonly XafApplication application;
        readonly List<(Type ReportType, string DisplayName, Type DataType, bool IsInplaceReport)> reports = new List<(Type, string, Type, bool)>();

        public PredefinedReportsUpdater(XafApplication application, IObjectSpace objectSpace, Version currentDBVersion) : base(objectSpace, currentDBVersion)
        {
            this.application = application;
        }

        /// <summary>When true, several updaters may add predefined reports without removing each other's.</summary>
        public bool UseMultipleUpdaters { get; set; }

        public void AddPredefinedReport<T>(string displayName, Type dataType = null, bool isInplaceReport = false) where T : XtraReport
        {
            reports.Add((typeof(T), displayName, dataType, isInplaceReport));
        }

        public override void UpdateDatabaseAfterUpdateSchema()
        {
            base.UpdateDatabaseAfterUpdateSchema();
            var existing = ObjectSpace.GetObjects(typeof(ReportDataV2)).OfType<ReportDataV2>().Where(r => r.PredefinedReportType != null).ToList();
            foreach (var (reportType, displayName, dataType, isInplace) in reports)
            {
                var data = existing.FirstOrDefault(r => r.PredefinedReportType == reportType) ?? ObjectSpace.CreateObject<ReportDataV2>();
                data.PredefinedReportType = reportType;
                data.DisplayName = displayName;
                data.DataType = dataType;
                data.IsInplaceReport = isInplace;
            }
            if (!UseMultipleUpdaters)
            {
                foreach (var stale in existing.Where(r => reports.All(x => x.ReportType != r.PredefinedReportType)))
                    stale.Delete();
            }
            ObjectSpace.CommitChanges();
        }
    }

    /// <summary>Copies the selected predefined reports into editable (non-predefined) reports.</summary>
    public partial class CopyPredefinedReportsController : ViewController
    {
        public CopyPredefinedReportsController()
        {
            TargetObjectType = typeof(ReportDataV2);
            CopyPredefinedReportAction = new SimpleAction(this, "CopyPredefinedReport", "RecordEdit");
            CopyPredefinedReportAction.Caption = "Copy Predefined Report";
            CopyPredefinedReportAction.Execute += (s, e) => CopyPredefinedReports(e);
        }

        public SimpleAction CopyPredefinedReportAction { get; }

        protected virtual void CopyPredefinedReports(SimpleActionExecuteEventArgs e)
        {
            var objectSpace = View?.ObjectSpace;
            if (objectSpace == null) return;
            foreach (var source in e.SelectedObjects.OfType<ReportDataV2>())
            {
                if (source.PredefinedReportType == null) continue;
                var copy = objectSpace.CreateObject<ReportDataV2>();
                copy.DisplayName = source.DisplayName;
                copy.DataType = source.DataType;
                copy.IsInplaceReport = source.IsInplaceReport;
                // This stub's SaveReport writes nothing, so each copy keeps only its name, data
                // type and in-place flag and has no layout in Content. With the XAF storage, the
                // loaded predefined layout would be serialized into the copy.
                var report = ReportDataProvider.GetReportStorage(Application?.ServiceProvider).LoadReport(source);
                ReportDataProvider.GetReportStorage(Application?.ServiceProvider).SaveReport(copy, report);
            }
            // The copies are saved at once and found by name afterwards.
            objectSpace.CommitChanges();
        }
    }
}
