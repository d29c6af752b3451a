using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win.Editors;

namespace Elledex.Extensions;

/// <summary>
/// The complete filter of a list as the user sees it, e.g. to store it and load the same records
/// later.
/// </summary>
public static class ListViewCriteriaExtensions
{
    /// <summary>
    /// The list's model criteria, its collection source criteria and the grid's active filter,
    /// each bracketed and joined with "And"; empty when none is set.
    /// </summary>
    public static string GetCriteriaAndGridViewFilter(this ListView listView)
    {
        if (listView is null)
            return string.Empty;

        var parts = new[]
        {
            listView.Model?.Criteria,
            CriteriaOperator.ToString(listView.CollectionSource?.Criteria?.GetCriteria()),
            (listView.Editor as GridListEditor)?.GridView?.ActiveFilterString,
        };
        return string.Join(" And ", parts.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => $"({x})"));
    }
}
