// Stand-in for the XAF WinForms grid list editor (DevExpress.ExpressApp.Win.Editors.GridListEditor) as the list view's
// control: the grid shows the model's columns read-only, a double click or Enter processes the focused object, the grid's
// selected rows are the editor's selection, the grid follows its list view's collection and shows only the objects the
// logged-on user may read; the list view hands its collection's new objects to the editor (DevExpress.ExpressApp.ListView).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.ExpressApp.Win;

namespace DevExpress.ExpressApp.Win.Editors
{
    public partial class GridListEditor
    {
        /// <summary>The model's visible columns in the grid's rows (all simple properties without a model); rows open
        /// with a double click or Enter when ProcessSelectedItemByDoubleClick.</summary>
        private void SetUpRows()
        {
            var rows = Grid.DataGridView;
            rows.ReadOnly = true;
            rows.MultiSelect = true;
            rows.AllowUserToDeleteRows = false;
            rows.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            if (GridView.Columns.Count > 0)
            {
                rows.AutoGenerateColumns = false;
                foreach (var c in GridView.VisibleColumns)
                    rows.Columns.Add(new DataGridViewTextBoxColumn { Name = c.FieldName, DataPropertyName = c.FieldName, HeaderText = c.GetCaption(), SortMode = DataGridViewColumnSortMode.NotSortable });
            }
            rows.CellFormatting += (s, e) =>
            {
                if (e.FormattingApplied || e.RowIndex < 0 || e.ColumnIndex < 0) return;
                var path = rows.Columns[e.ColumnIndex].DataPropertyName;
                e.Value = XafListGrid.Format(path.Contains(".") ? WinViewControls.GetValue(rows.Rows[e.RowIndex].DataBoundItem, path) : e.Value);
                e.FormattingApplied = true;
            };
            rows.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0 && ProcessSelectedItemByDoubleClick) OnProcessSelectedItem(); };
            GridView.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter || !ProcessSelectedItemByDoubleClick || FocusedObject == null) return;
                e.Handled = true;
                OnProcessSelectedItem();
            };
            GridView.SelectionChanged += (s, e) => OnSelectionChanged();
        }

        private CollectionSourceBase collectionSource;
        private XafApplication application;

        /// <summary>Connects the editor to its collection source and the application (whose user's permissions decide the rows).</summary>
        public void Setup(CollectionSourceBase collectionSource, XafApplication application)
        {
            this.collectionSource = collectionSource;
            this.application = application;
        }

        /// <summary>Plainest secured list: objects the logged-on user may not read are not shown (as in the host's list grid).</summary>
        private object ReadableRows(object dataSource)
        {
            if (!(dataSource is IList list)) return dataSource;
            var readable = WinViewControls.Readable(application, collectionSource?.ObjectSpace, list);
            return readable.Count == list.Count ? dataSource : readable;
        }

        /// <summary>The objects of the grid's selected rows in row order; the focused object when no row is selected.</summary>
        public override IList GetSelectedObjects()
        {
            var selected = Grid?.DataGridView.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).Select(r => r.DataBoundItem).Where(o => o != null).ToList() ?? new List<object>();
            if (selected.Count == 0 && FocusedObject != null) selected.Add(FocusedObject);
            return selected;
        }
    }
}

namespace DevExpress.ExpressApp
{
    public partial class ListView
    {
        /// <summary>The editor gets the collection's new objects (on its control's thread).</summary>
        private void EditorSource_Changed(object sender, EventArgs e)
        {
            if (IsDisposed || Editor?.Control == null) return;
            Action assign = () => { if (!IsDisposed && Editor?.Control != null) Editor.DataSource = CollectionSource.List; };
            if (Editor.Control is Control control && control.IsHandleCreated && control.InvokeRequired) control.BeginInvoke(assign);
            else assign();
        }
    }
}
