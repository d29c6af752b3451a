// Stand-in for the DevExpress dashboard viewer (DevExpress.DashboardWin, DevExpress.DashboardCommon, .ViewerData): only the members
// Elledex calls. Plain stand-ins: no dashboard is rendered.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DevExpress.DashboardCommon.ViewerData
{
    /// <summary>A point (row/column) of a dashboard item's data.</summary>
    public partial class AxisPoint
    {
        public object Value { get; set; }
        public string DisplayText { get; set; }
    }

    public partial class MeasureDescriptor
    {
        public string ID { get; set; }
        public string DataMember { get; set; }
        public string Name { get; set; }
    }

    /// <summary>The data of a dashboard item: measures and their values per axis point.</summary>
    public partial class MultiDimensionalData
    {
        private readonly List<MeasureDescriptor> measures = new List<MeasureDescriptor>();
        private readonly Dictionary<(AxisPoint, MeasureDescriptor), MeasureValue> values = new Dictionary<(AxisPoint, MeasureDescriptor), MeasureValue>();

        public AxisPoint Point { get; private set; }

        public IList<MeasureDescriptor> GetMeasures() => measures;

        public void SetValue(AxisPoint point, MeasureDescriptor measure, object value)
        {
            if (!measures.Contains(measure)) measures.Add(measure);
            // DisplayText of the stored value stays null in this stub, whereas the library
            // supplies formatted text.
            values[(point, measure)] = new MeasureValue { Value = value };
        }

        /// <summary>The part of the data belonging to one axis point.</summary>
        public MultiDimensionalData GetSlice(AxisPoint point)
        {
            var slice = new MultiDimensionalData { Point = point };
            foreach (var entry in values.Where(v => v.Key.Item1 == point)) slice.SetValue(point, entry.Key.Item2, entry.Value.Value);
            return slice;
        }

        public MeasureValue GetValue(MeasureDescriptor measure) =>
            values.Where(v => v.Key.Item2 == measure && (Point == null || v.Key.Item1 == Point)).Select(v => v.Value).FirstOrDefault();
    }
}

namespace DevExpress.DashboardCommon
{
    public partial class MeasureValue
    {
        public object Value { get; set; }
        public string DisplayText { get; set; }
    }

    public partial class DashboardItem
    {
        public string ComponentName { get; set; }
        public string Name { get; set; }
    }

    public partial class GridDashboardItem : DashboardItem { }

    public partial class Dashboard : IDisposable
    {
        public List<DashboardItem> Items { get; } = new List<DashboardItem>();
        public string Title { get; set; }

        public void Dispose() { }
    }

    public partial class DashboardConnectionErrorEventArgs : CancelEventArgs
    {
        public DashboardConnectionErrorEventArgs(string dataSourceName, Exception exception)
        {
            DataSourceName = dataSourceName;
            Exception = exception;
        }

        public string DataSourceName { get; }
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public delegate void DashboardConnectionErrorEventHandler(object sender, DashboardConnectionErrorEventArgs e);

    public partial class DataLoadingErrorEventArgs : EventArgs
    {
        public DataLoadingErrorEventArgs(Exception exception) { Exception = exception; }

        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public delegate void DataLoadingErrorEventHandler(object sender, DataLoadingErrorEventArgs e);
}

namespace DevExpress.DashboardWin
{
    using DevExpress.DashboardCommon;
    using DevExpress.DashboardCommon.ViewerData;

    public partial class DashboardItemMouseActionEventArgs : EventArgs
    {
        private readonly AxisPoint axisPoint;

        public DashboardItemMouseActionEventArgs(string dashboardItemName, MultiDimensionalData data, AxisPoint axisPoint)
        {
            DashboardItemName = dashboardItemName;
            Data = data;
            this.axisPoint = axisPoint;
        }

        public string DashboardItemName { get; }
        public MultiDimensionalData Data { get; }

        public AxisPoint GetAxisPoint() => axisPoint;
    }

    public delegate void DashboardItemMouseActionEventHandler(object sender, DashboardItemMouseActionEventArgs e);

    public partial class DashboardItemControlEventArgs : EventArgs
    {
        public DashboardItemControlEventArgs(string dashboardItemName, Control control)
        {
            DashboardItemName = dashboardItemName;
            Control = control;
        }

        public string DashboardItemName { get; }
        public Control Control { get; }
        public DevExpress.XtraGrid.GridControl GridControl => Control as DevExpress.XtraGrid.GridControl;
    }

    public delegate void DashboardItemControlUpdatedEventHandler(object sender, DashboardItemControlEventArgs e);

    /// <summary>Shows a dashboard. The stand-in renders nothing; it only holds the dashboard and raises reload events.</summary>
    public partial class DashboardViewer : UserControl
    {
        public Dashboard Dashboard { get; set; }
        public bool AsyncMode { get; set; }

        /// <summary>
        /// This stub never raises the double-click, connection-error and data-loading-error events,
        /// unlike the viewer, which raises them on user double-clicks and failed loads.
        /// </summary>
        public event DashboardItemMouseActionEventHandler DashboardItemDoubleClick;
        public event DashboardItemControlUpdatedEventHandler DashboardItemControlUpdated;
        public event DashboardConnectionErrorEventHandler ConnectionError;
        public event DataLoadingErrorEventHandler DataLoadingError;

        public Task ReloadDataAsync()
        {
            ReloadData();
            return Task.CompletedTask;
        }

        public void ReloadData()
        {
            if (Dashboard == null) return;
            foreach (var item in Dashboard.Items)
                DashboardItemControlUpdated?.Invoke(this, new DashboardItemControlEventArgs(item.ComponentName, null));
        }

    }
}
