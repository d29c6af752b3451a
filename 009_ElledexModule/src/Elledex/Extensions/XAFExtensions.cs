using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.Persistent.BaseImpl;

namespace Elledex.Extensions;

/// <summary>
/// Helpers around XAF objects.
/// </summary>
public static class XAFExtensions
{
    /// <summary>
    /// The stored report (ReportsV2) with the given display name, loaded in the given object space;
    /// null when there is none.
    /// </summary>
    public static ReportDataV2 GetReport(IObjectSpace os, string displayName)
    {
        ArgumentNullException.ThrowIfNull(os);
        if (string.IsNullOrEmpty(displayName))
            return null;
        return os.FindObject<ReportDataV2>(CriteriaOperator.Parse("DisplayName = ?", displayName));
    }
}
