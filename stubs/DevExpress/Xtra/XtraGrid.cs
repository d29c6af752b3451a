// Stand-in for the DevExpress grid (DevExpress.XtraGrid, .Columns, .Views.Base, .Views.Grid, .Views.*.ViewInfo):
// only the members Elledex calls. GridControl is a UserControl that shows the rows of its DataSource in a DataGridView (those that fit the main view's filter).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data.Filtering;
using DevExpress.Utils;
using DevExpress.Utils.Menu;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;

namespace DevExpress.XtraGrid
{
    /// <summary>The grid control: holds the views and shows the DataSource rows in an inner DataGridView.</summary>
    public partial class GridControl : UserControl
    {
        private readonly DataGridView dataGridView;
        private object dataSource;
        private IList filteredRows;
        private BaseView mainView;

        public GridControl()
        {
            dataGridView = new GridRows(this)
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AutoGenerateColumns = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
            };
            Controls.Add(dataGridView);
            dataGridView.CurrentCellChanged += (s, e) =>
            {
                if (MainView is ColumnView cv && dataGridView.CurrentCell != null) cv.FocusedRowHandle = dataGridView.CurrentCell.RowIndex;
            };
            dataGridView.SelectionChanged += (s, e) => (MainView as ColumnView)?.SelectRows(dataGridView.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index));
            dataGridView.CellClick += (s, e) => (MainView as GridView)?.RaiseRowClick(e.RowIndex, 1);
            dataGridView.CellDoubleClick += (s, e) => (MainView as GridView)?.RaiseRowClick(e.RowIndex, 2);
            dataGridView.MouseClick += (s, e) => MainView?.RaiseClick(new DXMouseEventArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta));
            dataGridView.MouseDoubleClick += (s, e) => MainView?.RaiseDoubleClick(new DXMouseEventArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta));
            dataGridView.MouseDown += (s, e) => MainView?.RaiseMouseDown(e);
            dataGridView.MouseMove += (s, e) => MainView?.RaiseMouseMove(e);
            dataGridView.KeyDown += (s, e) => MainView?.RaiseKeyDown(e);
            dataGridView.KeyUp += (s, e) => MainView?.RaiseKeyUp(e);
            dataGridView.CellFormatting += (s, e) => (MainView as GridView)?.FormatCell(e);
            dataGridView.DataBindingComplete += (s, e) => MainView?.LayoutChanged();
            MainView = new GridView();
        }

        /// <summary>The inner DataGridView that displays the rows.</summary>
        public DataGridView DataGridView => dataGridView;

        /// <summary>The grid has the focus while its rows (or an editor in them) have it.</summary>
        public override bool Focused => ContainsFocus;

        public object DataSource
        {
            get => dataSource;
            set
            {
                dataSource = value;
                dataGridView.DataSource = value;
                RefreshDataSource();
            }
        }

        /// <summary>
        /// Only stored in this stub and never read. The rows always come from DataSource itself, or
        /// from GetList when it is an IListSource. In DevExpress, DataMember picks which list of
        /// the source the grid shows.
        /// </summary>
        public string DataMember { get; set; }

        public BaseView MainView
        {
            get => mainView;
            set
            {
                if (mainView == value) return;
                mainView = value;
                if (value != null)
                {
                    value.GridControl = this;
                    if (!Views.Contains(value)) Views.Add(value);
                }
            }
        }

        public BaseView DefaultView => MainView;
        public BaseView FocusedView { get => MainView; set => MainView = value; }
        public List<BaseView> Views { get; } = new List<BaseView>();

        /// <summary>The view at the given client point (the main view when the point lies inside the control).</summary>
        public BaseView GetViewAt(Point point) => ClientRectangle.Contains(point) ? MainView : null;

        /// <summary>Re-reads the data source and refreshes the views; with a filter on the main view the rows show only the
        /// objects that fit it.</summary>
        public void RefreshDataSource()
        {
            var filter = mainView?.DataController.FilterCriteria;
            filteredRows = filter is null ? null : new ArrayList(AllRows().Cast<object>().Where(o => CriteriaOperator.Fit(filter, o)).ToList());
            var shown = filteredRows ?? dataSource;
            if (dataGridView.DataSource != shown) dataGridView.DataSource = shown;
            (dataGridView.DataSource as CurrencyManager)?.Refresh();
            dataGridView.Refresh();
            mainView?.OnDataSourceChanged();
        }

        public void BeginUpdate() => dataGridView.SuspendLayout();

        public void EndUpdate()
        {
            dataGridView.ResumeLayout();
            dataGridView.Refresh();
        }


        /// <summary>Writes the visible columns and all rows of the main view to an .xlsx file (header row first).</summary>
        public void ExportToXlsx(string filePath)
        {
            var workbook = new DevExpress.Spreadsheet.Workbook();
            var sheet = workbook.Worksheets.Add("Sheet");
            var view = MainView as ColumnView;
            var columns = view?.VisibleColumns.ToList() ?? new List<GridColumn>();
            if (columns.Count == 0)
                columns = dataGridView.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible)
                    .Select(c => new GridColumn { FieldName = c.DataPropertyName, Caption = c.HeaderText }).ToList();
            for (int c = 0; c < columns.Count; c++) sheet.Cells[0, c].Value = columns[c].GetCaption();
            int rowCount = view?.DataRowCount ?? 0;
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < columns.Count; c++)
                {
                    object value = view.GetRowCellValue(r, columns[c]);
                    sheet.Cells[r + 1, c].Value = value switch
                    {
                        null => new DevExpress.Spreadsheet.CellValue(null),
                        bool b => b,
                        DateTime d => d,
                        IConvertible n when value is byte || value is short || value is int || value is long || value is float || value is double || value is decimal => n.ToDouble(System.Globalization.CultureInfo.InvariantCulture),
                        _ => view.GetRowCellDisplayText(r, columns[c]),
                    };
                }
            }
            workbook.SaveDocument(filePath);
        }

        /// <summary>The rows the views show: those that fit the main view's filter.</summary>
        internal IList GetRows() => filteredRows ?? AllRows();

        private IList AllRows()
        {
            object source = dataSource;
            if (source is IListSource listSource) source = listSource.GetList();
            if (source is IList list) return list;
            if (source is IEnumerable enumerable) return enumerable.Cast<object>().ToList();
            return Array.Empty<object>();
        }
    }
}

namespace DevExpress.XtraGrid.Columns
{
    public enum FixedStyle { None, Left, Right }

    public partial class OptionsColumn
    {
        public bool AllowEdit { get; set; } = true;
        public bool ReadOnly { get; set; }
        public bool AllowFocus { get; set; } = true;
        public bool AllowSort { get; set; } = true;
        public bool AllowMove { get; set; } = true;
        public bool ShowCaption { get; set; } = true;
    }

    public partial class OptionsColumnFilter
    {
        public bool AllowFilter { get; set; } = true;
        public bool AllowAutoFilter { get; set; } = true;
    }

    /// <summary>The filter condition of a column.</summary>
    public partial class ColumnFilterInfo
    {
        public ColumnFilterInfo() { }
        public ColumnFilterInfo(CriteriaOperator filterCriteria) { FilterCriteria = filterCriteria; }
        public ColumnFilterInfo(string filterString) { FilterString = filterString; }

        public static ColumnFilterInfo Empty => new ColumnFilterInfo();

        public CriteriaOperator FilterCriteria { get; set; }
        public string FilterString { get; set; }
    }

    /// <summary>A column of a grid view, bound to FieldName of the row objects.</summary>
    public partial class GridColumn
    {
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Visible and VisibleIndex are independent here. In DevExpress, a column is visible
        /// exactly when its VisibleIndex is not negative. Neither property changes what the
        /// DataGridView shows, because that control generates its own columns from the row
        /// properties.
        /// </summary>
        public bool Visible { get; set; } = true;
        public int VisibleIndex { get; set; }
        public int AbsoluteIndex { get; internal set; }
        public int Width { get; set; } = 75;
        public FixedStyle Fixed { get; set; }
        public ColumnView View { get; internal set; }
        public RepositoryItem ColumnEdit { get; set; }
        public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
        public OptionsColumnFilter OptionsFilter { get; } = new OptionsColumnFilter();
        public FormatInfo DisplayFormat { get; } = new FormatInfo();
        public ColumnFilterInfo FilterInfo { get; set; } = new ColumnFilterInfo();
        /// <summary>
        /// SortIndex and GroupIndex are only stored in this stub, so rows keep the data-source
        /// order and are never grouped. In DevExpress, setting them sorts and groups the view's
        /// rows.
        /// </summary>
        public int SortIndex { get; set; } = -1;
        public int GroupIndex { get; set; } = -1;
        public object Tag { get; set; }
        public string ToolTip { get; set; }
        public Type ColumnType { get; set; } = typeof(object);

        public string GetCaption() => string.IsNullOrEmpty(Caption) ? FieldName : Caption;


        public override string ToString() => GetCaption();
    }

    public partial class GridColumnCollection : Collection<GridColumn>
    {
        private readonly ColumnView view;

        public GridColumnCollection(ColumnView view) { this.view = view; }

        public GridColumn this[string fieldName] => ColumnByFieldName(fieldName);

        public GridColumn ColumnByFieldName(string fieldName) => this.FirstOrDefault(c => c.FieldName == fieldName);


        public GridColumn AddField(string fieldName)
        {
            var column = new GridColumn { FieldName = fieldName, Visible = true };
            Add(column);
            return column;
        }

        public GridColumn AddVisible(string fieldName, string caption = null)
        {
            var column = AddField(fieldName);
            column.Caption = caption;
            return column;
        }

        protected override void InsertItem(int index, GridColumn item)
        {
            base.InsertItem(index, item);
            item.View = view;
            for (int i = 0; i < Count; i++) this[i].AbsoluteIndex = i;
        }
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    using DevExpress.XtraGrid;

    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);

    public partial class FocusedRowChangedEventArgs : EventArgs
    {
        public FocusedRowChangedEventArgs(int prevFocusedRowHandle, int focusedRowHandle)
        {
            PrevFocusedRowHandle = prevFocusedRowHandle;
            FocusedRowHandle = focusedRowHandle;
        }

        public int PrevFocusedRowHandle { get; }
        public int FocusedRowHandle { get; }
    }

    public delegate void FocusedRowObjectChangedEventHandler(object sender, FocusedRowObjectChangedEventArgs e);

    public partial class FocusedRowObjectChangedEventArgs : EventArgs
    {
        public FocusedRowObjectChangedEventArgs(int focusedRowHandle, object row)
        {
            FocusedRowHandle = focusedRowHandle;
            Row = row;
        }

        public int FocusedRowHandle { get; }
        public object Row { get; }
    }

    public delegate void FocusedColumnChangedEventHandler(object sender, FocusedColumnChangedEventArgs e);

    public partial class FocusedColumnChangedEventArgs : EventArgs
    {
        public FocusedColumnChangedEventArgs(GridColumn prevFocusedColumn, GridColumn focusedColumn)
        {
            PrevFocusedColumn = prevFocusedColumn;
            FocusedColumn = focusedColumn;
        }

        public GridColumn PrevFocusedColumn { get; }
        public GridColumn FocusedColumn { get; }
    }

    public delegate void CustomColumnDisplayTextEventHandler(object sender, CustomColumnDisplayTextEventArgs e);

    public partial class CustomColumnDisplayTextEventArgs : EventArgs
    {
        public CustomColumnDisplayTextEventArgs(int listSourceRowIndex, GridColumn column, object value, string displayText)
        {
            ListSourceRowIndex = listSourceRowIndex;
            Column = column;
            Value = value;
            DisplayText = displayText;
        }

        public int ListSourceRowIndex { get; }
        public GridColumn Column { get; }
        public object Value { get; }
        public string DisplayText { get; set; }
    }

    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

    public partial class CellValueChangedEventArgs : EventArgs
    {
        public CellValueChangedEventArgs(int rowHandle, GridColumn column, object value)
        {
            RowHandle = rowHandle;
            Column = column;
            Value = value;
        }

        public int RowHandle { get; }
        public GridColumn Column { get; }
        public object Value { get; }
    }

    /// <summary>Holds the filter of a view's data.</summary>
    public partial class BaseGridController
    {
        public CriteriaOperator FilterCriteria { get; set; }
    }

    /// <summary>A view of the grid's data; raises the mouse and keyboard events of the grid control.</summary>
    public abstract partial class BaseView : Component
    {
        private int layoutUpdateCount;

        public GridControl GridControl { get; internal set; }
        public BaseGridController DataController { get; } = new BaseGridController();
        public string Name { get; set; }
        public bool IsDisposing { get; private set; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();

        public event EventHandler Click;
        public event EventHandler DoubleClick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event MouseEventHandler MouseDown;
        public event MouseEventHandler MouseMove;
        /// <summary>
        /// The grid never raises this event in this stub, because the DataGridView's MouseUp is not
        /// forwarded to RaiseMouseUp. DevExpress raises it when a mouse button is released over the
        /// view.
        /// </summary>
        public event MouseEventHandler MouseUp;
        public event EventHandler Layout;
        public event EventHandler DataSourceChanged;

        internal void RaiseClick(EventArgs e) => Click?.Invoke(this, e);
        internal void RaiseDoubleClick(EventArgs e) => DoubleClick?.Invoke(this, e);
        internal void RaiseKeyDown(KeyEventArgs e) => KeyDown?.Invoke(this, e);
        internal void RaiseKeyUp(KeyEventArgs e) => KeyUp?.Invoke(this, e);
        internal void RaiseMouseDown(MouseEventArgs e) => MouseDown?.Invoke(this, e);
        internal void RaiseMouseMove(MouseEventArgs e) => MouseMove?.Invoke(this, e);
        internal void RaiseMouseUp(MouseEventArgs e) => MouseUp?.Invoke(this, e);

        internal virtual void OnDataSourceChanged() => DataSourceChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Recomputes the layout and raises Layout.</summary>
        public virtual void LayoutChanged()
        {
            if (layoutUpdateCount > 0) return;
            GridControl?.DataGridView.Invalidate();
            Layout?.Invoke(this, EventArgs.Empty);
        }

        public void BeginUpdate() => layoutUpdateCount++;

        public void EndUpdate()
        {
            if (layoutUpdateCount > 0) layoutUpdateCount--;
            if (layoutUpdateCount == 0) LayoutChanged();
        }

        public void BeginDataUpdate() => BeginUpdate();

        public void EndDataUpdate()
        {
            EndUpdate();
            RefreshData();
        }

        public virtual void RefreshData() => GridControl?.RefreshDataSource();

        public void Invalidate() => GridControl?.DataGridView.Invalidate();

        public bool Focus() => GridControl != null && GridControl.DataGridView.Focus();


        protected override void Dispose(bool disposing)
        {
            IsDisposing = true;
            base.Dispose(disposing);
        }
    }

    /// <summary>A view with columns and rows. Row handles are the indexes of the rows in the data source.</summary>
    public partial class ColumnView : BaseView
    {
        public const int InvalidRowHandle = -2147483648;

        private int focusedRowHandle = InvalidRowHandle;
        private GridColumn focusedColumn;
        private BaseEdit activeEditor;
        private CriteriaOperator activeFilterCriteria;
        private readonly HashSet<int> selectedRows = new HashSet<int>();
        private int selectionUpdateCount;

        public ColumnView()
        {
            Columns = new GridColumnCollection(this);
        }

        /// <summary>
        /// These columns only feed export, display text, formatting and hit info. The DataGridView
        /// builds its own columns through AutoGenerateColumns, so Width, Fixed, Caption and the
        /// column options change nothing on screen. In DevExpress, the view's columns define the
        /// shown layout.
        /// </summary>
        public GridColumnCollection Columns { get; }

        public IEnumerable<GridColumn> VisibleColumns => Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex);

        public ColumnViewOptionsBehavior OptionsBehavior { get; } = new ColumnViewOptionsBehavior();
        public ColumnViewOptionsSelection OptionsSelection { get; } = new ColumnViewOptionsSelection();
        public ColumnViewOptionsFind OptionsFind { get; } = new ColumnViewOptionsFind();
        public ColumnViewOptionsFilter OptionsFilter { get; } = new ColumnViewOptionsFilter();

        public event FocusedRowChangedEventHandler FocusedRowChanged;
        public event FocusedRowObjectChangedEventHandler FocusedRowObjectChanged;
        public event FocusedColumnChangedEventHandler FocusedColumnChanged;
        public event EventHandler SelectionChanged;
        public event EventHandler RowCountChanged;
        public event CancelEventHandler ShowingEditor;
        public event EventHandler ShownEditor;
        public event EventHandler HiddenEditor;
        public event CustomColumnDisplayTextEventHandler CustomColumnDisplayText;

        internal bool HasCustomColumnDisplayText => CustomColumnDisplayText != null;
        public event CellValueChangedEventHandler CellValueChanged;
        public event EventHandler ColumnFilterChanged;
        /// <summary>
        /// Never raised in this stub, because no filter editor is ever built. DevExpress raises it
        /// when the view creates its filter editor control.
        /// </summary>
        public event FilterControlEventHandler FilterEditorCreated;

        internal void RaiseSelectionChanged() => SelectionChanged?.Invoke(this, EventArgs.Empty);

        internal override void OnDataSourceChanged()
        {
            base.OnDataSourceChanged();
            RowCountChanged?.Invoke(this, EventArgs.Empty);
            if (focusedRowHandle >= DataRowCount) FocusedRowHandle = DataRowCount > 0 ? DataRowCount - 1 : InvalidRowHandle;
        }

        private IList Rows => GridControl?.GetRows() ?? Array.Empty<object>();

        public int DataRowCount => Rows.Count;

        /// <summary>
        /// Always equals DataRowCount, because this stub never creates group rows. In a DevExpress
        /// grid view, RowCount also counts group rows.
        /// </summary>
        public virtual int RowCount => DataRowCount;

        public int FocusedRowHandle
        {
            get => focusedRowHandle;
            set
            {
                if (focusedRowHandle == value) return;
                int previous = focusedRowHandle;
                focusedRowHandle = value;
                var grid = GridControl?.DataGridView;
                if (grid != null && value >= 0 && value < grid.Rows.Count && grid.Columns.Count > 0
                    && (grid.CurrentCell == null || grid.CurrentCell.RowIndex != value))
                {
                    int col = grid.CurrentCell?.ColumnIndex ?? grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.Visible)?.Index ?? 0;
                    grid.CurrentCell = grid.Rows[value].Cells[col];
                }
                FocusedRowChanged?.Invoke(this, new FocusedRowChangedEventArgs(previous, value));
                FocusedRowObjectChanged?.Invoke(this, new FocusedRowObjectChangedEventArgs(value, GetRow(value)));
            }
        }

        /// <summary>The row object of the focused row (null when no data row is focused).</summary>
        public object FocusedRowObject => GetRow(FocusedRowHandle);

        public GridColumn FocusedColumn
        {
            get => focusedColumn;
            set
            {
                if (focusedColumn == value) return;
                var previous = focusedColumn;
                focusedColumn = value;
                FocusedColumnChanged?.Invoke(this, new FocusedColumnChangedEventArgs(previous, value));
            }
        }

        public int TopRowIndex
        {
            get => GridControl?.DataGridView.FirstDisplayedScrollingRowIndex ?? 0;
            set
            {
                var grid = GridControl?.DataGridView;
                if (grid != null && value >= 0 && value < grid.Rows.Count) grid.FirstDisplayedScrollingRowIndex = value;
            }
        }

        public object GetRow(int rowHandle)
        {
            var rows = Rows;
            return rowHandle >= 0 && rowHandle < rows.Count ? rows[rowHandle] : null;
        }


        /// <summary>
        /// Returns the handle itself, which is the index in the filtered row list, not in the data
        /// source. With a filter active, the two differ. In DevExpress, this method maps a handle
        /// to the row's index in the underlying source.
        /// </summary>
        public int GetDataSourceRowIndex(int rowHandle) => rowHandle >= 0 && rowHandle < DataRowCount ? rowHandle : -1;

        public int GetRowHandle(int dataSourceIndex) => dataSourceIndex >= 0 && dataSourceIndex < DataRowCount ? dataSourceIndex : InvalidRowHandle;

        public bool IsValidRowHandle(int rowHandle) => rowHandle >= 0 && rowHandle < DataRowCount;


        /// <summary>Reads the value of the column's field from the row object.</summary>
        public object GetRowCellValue(int rowHandle, GridColumn column) => column == null ? null : GetRowCellValue(rowHandle, column.FieldName);

        public object GetRowCellValue(int rowHandle, string fieldName)
        {
            var row = GetRow(rowHandle);
            if (row == null || string.IsNullOrEmpty(fieldName)) return null;
            return TypeDescriptor.GetProperties(row).Find(fieldName, false)?.GetValue(row);
        }

        public void SetRowCellValue(int rowHandle, GridColumn column, object value)
        {
            var row = GetRow(rowHandle);
            if (row == null || column == null) return;
            TypeDescriptor.GetProperties(row).Find(column.FieldName, false)?.SetValue(row, value);
            CellValueChanged?.Invoke(this, new CellValueChangedEventArgs(rowHandle, column, value));
        }

        /// <summary>The text shown for a cell; CustomColumnDisplayText handlers can replace it.</summary>
        public string GetRowCellDisplayText(int rowHandle, GridColumn column)
        {
            object value = GetRowCellValue(rowHandle, column);
            string text = column?.ColumnEdit?.GetDisplayText(column.DisplayFormat, value) ?? column?.DisplayFormat.GetDisplayText(value) ?? Convert.ToString(value);
            var args = new CustomColumnDisplayTextEventArgs(GetDataSourceRowIndex(rowHandle), column, value, text);
            CustomColumnDisplayText?.Invoke(this, args);
            return args.DisplayText;
        }

        public CriteriaOperator ActiveFilterCriteria
        {
            get => activeFilterCriteria;
            set
            {
                activeFilterCriteria = value;
                DataController.FilterCriteria = ActiveFilterEnabled ? value : null;
                ColumnFilterChanged?.Invoke(this, EventArgs.Empty);
                // The grid shows the rows that fit (RowCountChanged follows).
                GridControl?.RefreshDataSource();
            }
        }

        /// <summary>
        /// Read only when ActiveFilterCriteria is assigned, so changing this property alone leaves
        /// the shown rows as they are. In DevExpress, toggling it applies or removes the active
        /// filter at once.
        /// </summary>
        public bool ActiveFilterEnabled { get; set; } = true;

        /// <summary>
        /// Read-only in this stub and built from the criteria's ToString. DevExpress also lets this
        /// property be set, which applies the given filter.
        /// </summary>
        public string ActiveFilterString
        {
            get => activeFilterCriteria?.ToString() ?? string.Empty;
        }

        public void ClearColumnsFilter() => ActiveFilterCriteria = null;

        #region selection
        public int SelectedRowsCount => selectedRows.Count;



        public void SelectRow(int rowHandle)
        {
            if (selectedRows.Add(rowHandle)) OnSelectionChanged();
        }

        public void UnselectRow(int rowHandle)
        {
            if (selectedRows.Remove(rowHandle)) OnSelectionChanged();
        }

        public void ClearSelection()
        {
            if (selectedRows.Count == 0) return;
            selectedRows.Clear();
            OnSelectionChanged();
        }

        public void SelectAll()
        {
            for (int i = 0; i < DataRowCount; i++) selectedRows.Add(i);
            OnSelectionChanged();
        }

        public void BeginSelection() => selectionUpdateCount++;

        public void EndSelection()
        {
            if (selectionUpdateCount > 0) selectionUpdateCount--;
            if (selectionUpdateCount == 0) OnSelectionChanged();
        }

        private void OnSelectionChanged()
        {
            if (selectionUpdateCount == 0) RaiseSelectionChanged();
        }
        #endregion

        #region in-place editing
        /// <summary>The editor open in the focused cell, or null.</summary>
        public BaseEdit ActiveEditor => activeEditor;

        public bool IsEditing => activeEditor != null;

        /// <summary>Opens an editor for the focused cell; ShowingEditor handlers can cancel it.</summary>
        public virtual void ShowEditor()
        {
            if (activeEditor != null || FocusedColumn == null || !IsValidRowHandle(FocusedRowHandle)) return;
            if (!FocusedColumn.OptionsColumn.AllowEdit) return;
            var showing = new CancelEventArgs();
            ShowingEditor?.Invoke(this, showing);
            if (showing.Cancel) return;
            var repository = FocusedColumn.ColumnEdit ?? new RepositoryItemTextEdit();
            activeEditor = repository.CreateEditor();
            activeEditor.Properties.Assign(repository);
            activeEditor.ReadOnly = repository.ReadOnly || FocusedColumn.OptionsColumn.ReadOnly;
            activeEditor.EditValue = GetRowCellValue(FocusedRowHandle, FocusedColumn);
            activeEditor.IsModified = false;
            ShownEditor?.Invoke(this, EventArgs.Empty);
        }

        public void ShowEditorByMouse(MouseEventArgs e) => ShowEditor();

        /// <summary>Writes the active editor's value to the focused cell; false when validation failed.</summary>
        public virtual bool PostEditor()
        {
            if (activeEditor == null) return true;
            if (!activeEditor.DoValidate()) return false;
            if (activeEditor.IsModified && !activeEditor.ReadOnly)
            {
                SetRowCellValue(FocusedRowHandle, FocusedColumn, activeEditor.EditValue);
                activeEditor.IsModified = false;
            }
            return true;
        }

        public virtual void HideEditor()
        {
            if (activeEditor == null) return;
            var editor = activeEditor;
            activeEditor = null;
            editor.Dispose();
            HiddenEditor?.Invoke(this, EventArgs.Empty);
        }

        public virtual void CloseEditor()
        {
            PostEditor();
            HideEditor();
        }

        #endregion

        public void MakeRowVisible(int rowHandle)
        {
            var grid = GridControl?.DataGridView;
            if (grid != null && rowHandle >= 0 && rowHandle < grid.Rows.Count && !grid.Rows[rowHandle].Displayed)
                grid.FirstDisplayedScrollingRowIndex = rowHandle;
        }

        public void MakeColumnVisible(GridColumn column)
        {
            var grid = GridControl?.DataGridView;
            var dgvColumn = grid?.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.DataPropertyName == column?.FieldName);
            if (dgvColumn != null && dgvColumn.Visible && grid.Rows.Count > 0) grid.FirstDisplayedScrollingColumnIndex = dgvColumn.Index;
        }

    }

    public delegate void FilterControlEventHandler(object sender, FilterControlEventArgs e);

    /// <summary>Arguments of FilterEditorCreated: the filter editor control about to be shown.</summary>
    public partial class FilterControlEventArgs : EventArgs
    {
        public FilterControlEventArgs(Control filterControl) { FilterControl = filterControl; }

        public Control FilterControl { get; }
        public bool ShowFilterEditor { get; set; } = true;
    }

    public enum EditorShowMode { Default, MouseDown, MouseUp, Click, MouseDownFocused }

    public partial class ColumnViewOptionsBehavior
    {
        public bool Editable { get; set; } = true;
        public bool ReadOnly { get; set; }
        public bool KeepFocusedRowOnUpdate { get; set; } = true;
        public EditorShowMode EditorShowMode { get; set; }
        public bool AutoSelectAllInEditor { get; set; } = true;
        public bool ImmediateUpdateRowPosition { get; set; } = true;
    }

    public partial class ColumnViewOptionsSelection
    {
        public bool MultiSelect { get; set; }
        public bool EnableAppearanceFocusedCell { get; set; } = true;
        public bool EnableAppearanceFocusedRow { get; set; } = true;
    }

    public enum FindPanelBehavior { Filter, Search }

    public partial class ColumnViewOptionsFind
    {
        public string FindFilterColumns { get; set; } = "*";
        public FindPanelBehavior Behavior { get; set; }
    }

    public partial class ColumnViewOptionsFilter
    {
        public bool AllowFilterEditor { get; set; } = true;
        public bool AllowColumnMRUFilterList { get; set; } = true;
    }
}

namespace DevExpress.XtraGrid.Views.Base.ViewInfo
{
    /// <summary>Base of hit information: the point a hit test was made for.</summary>
    public partial class BaseHitInfo
    {
        public Point HitPoint { get; set; } = Point.Empty;
    }
}

namespace DevExpress.XtraGrid.Views.Grid
{
    using DevExpress.XtraGrid;

    public enum GridMenuType { User, Summary, Column, Group, Row, AutoFilter, Footer }

    public partial class PopupMenuShowingEventArgs : EventArgs
    {
        public PopupMenuShowingEventArgs(GridMenuType menuType, GridViewMenu menu, GridHitInfo hitInfo)
        {
            MenuType = menuType;
            Menu = menu;
            HitInfo = hitInfo;
        }

        public GridMenuType MenuType { get; }
        public GridViewMenu Menu { get; set; }
        public GridHitInfo HitInfo { get; }
        public Point Point => HitInfo?.HitPoint ?? Point.Empty;
        public bool Allow { get; set; } = true;
    }

    public delegate void PopupMenuShowingEventHandler(object sender, PopupMenuShowingEventArgs e);

    /// <summary>A context menu of the grid view.</summary>
    public partial class GridViewMenu : DXPopupMenu
    {
        public GridViewMenu(GridView view) { View = view; }

        public GridView View { get; }
    }

    public delegate void RowClickEventHandler(object sender, RowClickEventArgs e);

    public partial class RowClickEventArgs : DXMouseEventArgs
    {
        public RowClickEventArgs(DXMouseEventArgs e, int rowHandle, GridHitInfo hitInfo) : base(e.Button, e.Clicks, e.X, e.Y, e.Delta)
        {
            RowHandle = rowHandle;
            HitInfo = hitInfo;
        }

        public int RowHandle { get; }
        public GridHitInfo HitInfo { get; }
    }

    public delegate void RowHeightEventHandler(object sender, RowHeightEventArgs e);

    public partial class RowHeightEventArgs : EventArgs
    {
        public RowHeightEventArgs(int rowHandle, int rowHeight)
        {
            RowHandle = rowHandle;
            RowHeight = rowHeight;
        }

        public int RowHandle { get; }
        public int RowHeight { get; set; }
    }

    public delegate void RowStyleEventHandler(object sender, RowStyleEventArgs e);

    public partial class RowStyleEventArgs : EventArgs
    {
        public RowStyleEventArgs(int rowHandle) { RowHandle = rowHandle; }

        public int RowHandle { get; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
    }

    public partial class GridOptionsView
    {
        public bool RowAutoHeight { get; set; }
        public bool ShowGroupedColumns { get; set; }
        public bool ColumnAutoWidth { get; set; } = true;
        public bool ShowGroupPanel { get; set; } = true;
        public bool ShowIndicator { get; set; } = true;
    }

    /// <summary>The table view of the grid; rows are shown by the grid control's DataGridView.</summary>
    public partial class GridView : ColumnView
    {
        public GridView() { }
        public GridView(GridControl grid)
        {
            grid.MainView = this;
        }

        public GridOptionsView OptionsView { get; } = new GridOptionsView();

        public event RowClickEventHandler RowClick;
        public event RowHeightEventHandler CalcRowHeight;
        public event RowStyleEventHandler RowStyle;
        public event PopupMenuShowingEventHandler PopupMenuShowing;

        internal void RaiseRowClick(int rowHandle, int clicks)
        {
            if (rowHandle < 0) return;
            var mouse = DXMouseEventArgs.GetMouseArgs(GridControl, EventArgs.Empty);
            var args = new RowClickEventArgs(new DXMouseEventArgs(mouse.Button, clicks, mouse.X, mouse.Y, 0), rowHandle, CalcHitInfo(mouse.Location));
            RowClick?.Invoke(this, args);
        }

        /// <summary>Asks CalcRowHeight handlers for the height of a row.</summary>
        public int GetRowHeight(int rowHandle, int defaultHeight)
        {
            var e = new RowHeightEventArgs(rowHandle, defaultHeight);
            CalcRowHeight?.Invoke(this, e);
            return e.RowHeight;
        }

        /// <summary>Builds the menu for the given kind and lets PopupMenuShowing handlers change it.</summary>
        public GridViewMenu ShowPopupMenu(GridMenuType menuType, Point point)
        {
            var e = new PopupMenuShowingEventArgs(menuType, new GridViewMenu(this), CalcHitInfo(point));
            PopupMenuShowing?.Invoke(this, e);
            return e.Allow ? e.Menu : null;
        }

        public AppearanceObject GetRowAppearance(int rowHandle)
        {
            var e = new RowStyleEventArgs(rowHandle);
            RowStyle?.Invoke(this, e);
            return e.Appearance;
        }

        /// <summary>Applies CalcRowHeight results to the displayed rows, then raises Layout.</summary>
        public override void LayoutChanged()
        {
            var grid = GridControl?.DataGridView;
            if (grid != null)
            {
                int defaultHeight = grid.RowTemplate.Height;
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    int height = Math.Max(2, GetRowHeight(i, defaultHeight));
                    if (grid.Rows[i].Height != height) grid.Rows[i].Height = height;
                }
            }
            base.LayoutChanged();
        }

        /// <summary>Cell text and colours from CustomColumnDisplayText and RowStyle handlers.</summary>
        internal void FormatCell(DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var grid = GridControl.DataGridView;
            string field = grid.Columns[e.ColumnIndex].DataPropertyName;
            var column = Columns.ColumnByFieldName(field);
            if (column != null && HasCustomColumnDisplayText)
            {
                e.Value = GetRowCellDisplayText(e.RowIndex, column);
                e.FormattingApplied = true;
            }
            var appearance = GetRowAppearance(e.RowIndex);
            if (appearance.BackColor != Color.Empty) e.CellStyle.BackColor = appearance.BackColor;
            if (appearance.ForeColor != Color.Empty) e.CellStyle.ForeColor = appearance.ForeColor;
        }

        public bool IsGroupRow(int rowHandle) => rowHandle < 0 && rowHandle != InvalidRowHandle && rowHandle != GridControlRowHandles.NewItemRowHandle && rowHandle != GridControlRowHandles.AutoFilterRowHandle;


        public void SelectCell(int rowHandle, GridColumn column)
        {
            FocusedRowHandle = rowHandle;
            FocusedColumn = column;
            SelectRow(rowHandle);
        }

        public void BestFitColumns() => GridControl?.DataGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);



        /// <summary>Finds the row and column under a point of the grid control.</summary>
        public GridHitInfo CalcHitInfo(Point point)
        {
            var info = new GridHitInfo { HitPoint = point, View = this };
            var grid = GridControl?.DataGridView;
            if (grid == null) return info;
            var hit = grid.HitTest(point.X, point.Y);
            switch (hit.Type)
            {
                case DataGridViewHitTestType.Cell:
                    info.RowHandle = hit.RowIndex;
                    info.HitTest = GridHitTest.RowCell;
                    info.Column = ColumnFromGridColumn(grid, hit.ColumnIndex);
                    break;
                case DataGridViewHitTestType.RowHeader:
                    info.RowHandle = hit.RowIndex;
                    info.HitTest = GridHitTest.RowIndicator;
                    break;
                case DataGridViewHitTestType.ColumnHeader:
                    info.HitTest = GridHitTest.Column;
                    info.Column = ColumnFromGridColumn(grid, hit.ColumnIndex);
                    break;
                default:
                    info.HitTest = GridHitTest.EmptyRow;
                    break;
            }
            return info;
        }

        private GridColumn ColumnFromGridColumn(DataGridView grid, int columnIndex)
        {
            if (columnIndex < 0 || columnIndex >= grid.Columns.Count) return null;
            string field = grid.Columns[columnIndex].DataPropertyName;
            return Columns.ColumnByFieldName(field) ?? new GridColumn { FieldName = field, Caption = grid.Columns[columnIndex].HeaderText };
        }
    }

    public static partial class GridControlRowHandles
    {
        public const int InvalidRowHandle = -2147483648;
        public const int NewItemRowHandle = -2147483647;
        public const int AutoFilterRowHandle = -2147483646;
    }
}

namespace DevExpress.XtraGrid.Views.Grid.ViewInfo
{
    using DevExpress.XtraGrid.Views.Base.ViewInfo;

    public enum GridHitTest { None, Column, ColumnEdge, ColumnFilterButton, ColumnPanel, RowIndicator, RowCell, Row, RowEdge, RowDetail, GroupPanel, GroupPanelColumn, EmptyRow, Footer, DataCellButton, VScrollBar, HScrollBar }

    /// <summary>What lies under a point of a grid view.</summary>
    public partial class GridHitInfo : BaseHitInfo
    {
        public GridHitTest HitTest { get; set; }
        public int RowHandle { get; set; } = ColumnView.InvalidRowHandle;
        public GridColumn Column { get; set; }
        public GridView View { get; set; }

        public bool IsValid => HitTest != GridHitTest.None;
        public bool InRow => RowHandle != ColumnView.InvalidRowHandle && (HitTest == GridHitTest.Row || HitTest == GridHitTest.RowCell || HitTest == GridHitTest.RowIndicator || HitTest == GridHitTest.DataCellButton);
        public bool InRowCell => HitTest == GridHitTest.RowCell || HitTest == GridHitTest.DataCellButton;
        public bool InDataRow => InRow && RowHandle >= 0;
    }
}
