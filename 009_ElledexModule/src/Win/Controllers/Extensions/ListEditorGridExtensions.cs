using System.Collections.Generic;
using System.Linq;
using DevExpress.Data;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;

namespace Elledex.Extensions;

/// <summary>
/// Filter and sorting the user has set in a list's grid, e.g. to load the same rows elsewhere.
/// </summary>
public static class ListEditorGridExtensions
{
    /// <summary>
    /// The grid's active filter as criteria text; empty when the editor is no grid or has no
    /// filter.
    /// </summary>
    public static string GetActiveGridViewFilter(this ListEditor editor)
    {
        return (editor as GridListEditor)?.GridView?.ActiveFilterString ?? string.Empty;
    }

    /// <summary>
    /// The grid's sorted columns in sort order as sort properties; empty when the editor is no
    /// grid or nothing is sorted.
    /// </summary>
    public static IList<SortProperty> GetSorting(this ListEditor editor)
    {
        var result = new List<SortProperty>();
        var gridView = (editor as GridListEditor)?.GridView;
        if (gridView is null)
            return result;

        foreach (var column in gridView.Columns
                     .Where(c => c.SortIndex >= 0 && c.SortOrder != ColumnSortOrder.None && !string.IsNullOrEmpty(c.FieldName))
                     .OrderBy(c => c.SortIndex))
        {
            // Lookup columns are bound as "Member!" in XAF grids; the member itself is sorted.
            var propertyName = column.FieldName.TrimEnd('!');
            result.Add(new SortProperty(propertyName, column.SortOrder == ColumnSortOrder.Descending ? SortingDirection.Descending : SortingDirection.Ascending));
        }
        return result;
    }
}
