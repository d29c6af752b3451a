// Stand-in for the DevExpress grid's selection (DevExpress.XtraGrid.Views.Base.ColumnView): the rows selected in the grid
// control are the view's selected rows (SelectedRowsCount); Enter in the grid's rows goes to the main view's KeyDown first (DevExpress.XtraGrid.GridControl).
using System.Collections.Generic;

namespace DevExpress.XtraGrid.Views.Base
{
    public partial class ColumnView
    {
        /// <summary>The grid control's selected rows become the view's selection; raises SelectionChanged.</summary>
        internal void SelectRows(IEnumerable<int> rowHandles)
        {
            selectedRows.Clear();
            selectedRows.UnionWith(rowHandles);
            RaiseSelectionChanged();
        }
    }
}

namespace DevExpress.XtraGrid
{
    using System.Windows.Forms;

    public partial class GridControl
    {
        /// <summary>The rows: Enter goes to the main view's KeyDown handlers first; a handled Enter does not move the row.</summary>
        private sealed class GridRows : DataGridView
        {
            private readonly GridControl owner;

            public GridRows(GridControl owner) { this.owner = owner; }

            protected override bool ProcessDialogKey(Keys keyData)
            {
                if ((keyData & Keys.KeyCode) == Keys.Enter && owner.MainView != null)
                {
                    var e = new KeyEventArgs(keyData);
                    owner.MainView.RaiseKeyDown(e);
                    if (e.Handled) return true;
                }
                return base.ProcessDialogKey(keyData);
            }
        }
    }
}
