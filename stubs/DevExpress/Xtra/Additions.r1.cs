// Stand-in for DevExpress WinForms docking, rich edit control and grid column additions (DevExpress.XtraBars.Docking, DevExpress.XtraRichEdit, DevExpress.XtraGrid.Columns): only the members Elledex calls.
using System.Linq;

namespace DevExpress.XtraBars.Docking
{
    public partial class DockManager
    {
        /// <summary>Removes every dock panel of the manager from its form.</summary>
        public void Clear()
        {
            foreach (var panel in Panels.ToArray())
                RemovePanel(panel);
        }
    }
}

namespace DevExpress.XtraRichEdit
{
    public partial class RichEditControl
    {
        /// <summary>The document as OpenXML (.docx) bytes; setting it loads those bytes.</summary>
        public byte[] OpenXmlBytes
        {
            get
            {
                using var stream = new System.IO.MemoryStream();
                SaveDocument(stream, DocumentFormat.OpenXml);
                return stream.ToArray();
            }
            set => LoadDocument(new System.IO.MemoryStream(value ?? new byte[0]), DocumentFormat.OpenXml);
        }
    }
}

namespace DevExpress.XtraGrid.Columns
{
    public partial class GridColumn
    {
        /// <summary>The column's sort direction; together with SortIndex it gives the view's sorting.</summary>
        public DevExpress.Data.ColumnSortOrder SortOrder { get; set; }
    }
}
