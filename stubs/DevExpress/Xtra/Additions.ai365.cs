// Stand-in for the DevExpress grid's filter editor (ColumnView.ShowFilterEditor): the editor control is offered to the
// FilterEditorCreated handlers first, then shown in a dialog whose OK applies the filter text typed there.
using System.Windows.Forms;
using DevExpress.Data.Filtering;
using DevExpress.XtraGrid.Columns;

namespace DevExpress.XtraGrid.Views.Base
{
    public partial class ColumnView
    {
        /// <summary>Opens the filter editor; a FilterEditorCreated handler can keep it from showing.</summary>
        public void ShowFilterEditor(GridColumn defaultColumn)
        {
            using var editor = new TextBox { Text = ActiveFilterString, Dock = DockStyle.Top };
            var e = new FilterControlEventArgs(editor);
            FilterEditorCreated?.Invoke(this, e);
            if (!e.ShowFilterEditor) return;
            using var form = new Form { Text = "Filter", Height = 120 };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            form.Controls.Add(ok);
            form.Controls.Add(editor);
            form.AcceptButton = ok;
            if (form.ShowDialog() == DialogResult.OK)
                ActiveFilterCriteria = string.IsNullOrWhiteSpace(editor.Text) ? null : CriteriaOperator.Parse(editor.Text);
        }
    }
}
