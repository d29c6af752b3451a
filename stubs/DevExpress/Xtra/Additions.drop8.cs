// Stand-in for DevExpress.XtraGrid.GridControl drag and drop: the grid is one control, so a drag over its rows
// raises the GridControl's own DragOver/DragDrop (here the rows are the inner DataGridView, which passes them on).
using System.Windows.Forms;

namespace DevExpress.XtraGrid
{
    public partial class GridControl
    {
        private bool dragForwarded;

        public override bool AllowDrop
        {
            get => base.AllowDrop;
            set
            {
                base.AllowDrop = DataGridView.AllowDrop = value;
                if (!value || dragForwarded) return;
                dragForwarded = true;
                DataGridView.DragOver += (_, e) => OnDragOver(e);
                DataGridView.DragDrop += (_, e) => OnDragDrop(e);
            }
        }
    }
}
