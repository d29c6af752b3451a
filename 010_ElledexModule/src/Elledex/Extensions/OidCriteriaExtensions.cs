using System.Globalization;
using DevExpress.Data.Filtering;
using Elledex.Xpo.Persistent;

namespace Elledex.Extensions;

/// <summary>
/// Criteria that select exactly the given objects by their key ("[Oid] In (...)").
/// </summary>
public static class OidCriteriaExtensions
{
    /// <summary>Criteria string for objects with an integer key, e.g. "[Oid] In (3, 7)".</summary>
    public static string GetOidInCriteria(this IEnumerable<ElledexBaseObjectOid> objects)
        => "[Oid] In (" + string.Join(", ", (objects ?? []).Where(o => o != null).Select(o => o.Oid.ToString(CultureInfo.InvariantCulture)).Distinct()) + ")";

    /// <summary>Criteria string for objects with a Guid key, e.g. "[Oid] In ({...}, {...})".</summary>
    public static string GetOidInCriteria(this IEnumerable<ElledexBaseObjectGuid> objects)
        => "[Oid] In (" + string.Join(", ", (objects ?? []).Where(o => o != null).Select(o => "{" + o.Oid.ToString("D") + "}").Distinct()) + ")";

    /// <summary>The same selection as criteria operator.</summary>
    public static CriteriaOperator GetOidInCriteriaAsCriteriaOperator(this IEnumerable<ElledexBaseObjectGuid> objects)
        => new InOperator("Oid", (objects ?? []).Where(o => o != null).Select(o => o.Oid).Distinct().ToArray());
}
