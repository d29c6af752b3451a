// Stand-in additions for the DevExpress grid (DevExpress.XtraGrid.Views.Base): only the members Elledex calls.
namespace DevExpress.XtraGrid.Views.Base
{
    public partial class ColumnView
    {
        /// <summary>The text typed in the find panel (no find panel filters rows in the stand-in).</summary>
        public string FindFilterText { get; set; }

        /// <summary>Empties the find panel's text.</summary>
        public void ClearFindFilter() => FindFilterText = null;
    }
}
