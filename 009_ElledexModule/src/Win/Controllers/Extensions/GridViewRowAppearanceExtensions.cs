using DevExpress.XtraGrid.Views.Grid;

namespace Elledex.Extensions;

/// <summary>
/// The row look shared by Elledex's lists and dashboard grids.
/// </summary>
public static class GridViewRowAppearanceExtensions
{
    /// <summary>
    /// Applies the common row appearance: the focused row is highlighted as a whole, not only the
    /// focused cell, so the current record is easy to see in read-mostly lists.
    /// </summary>
    public static void LoadRowAppearance(this GridView gridView)
    {
        if (gridView is null) return;
        gridView.OptionsSelection.EnableAppearanceFocusedRow = true;
        gridView.OptionsSelection.EnableAppearanceFocusedCell = false;
    }
}
