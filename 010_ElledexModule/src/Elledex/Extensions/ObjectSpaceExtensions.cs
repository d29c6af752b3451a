using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Xpo;
using Elledex.Xpo.Persistent;

namespace Elledex.Extensions;

/// <summary>
/// Helpers on object spaces.
/// </summary>
public static class ObjectSpaceExtensions
{
    /// <summary>The object space as XPObjectSpace (for its Session); null for any other kind.</summary>
    public static XPObjectSpace AsXPObjectSpace(this IObjectSpace objectSpace) => objectSpace as XPObjectSpace;

    /// <summary>
    /// The same object loaded in the given object space, so work that continues with that object
    /// space (e.g. after an await, on another thread) does not touch the caller's instance.
    /// </summary>
    public static T GetThreadSafeCopyObject<T>(this T obj, IObjectSpace objectSpace) where T : class
    {
        ArgumentNullException.ThrowIfNull(objectSpace);
        return obj is null ? null : objectSpace.GetObject(obj);
    }

    /// <summary>
    /// The objects of type T that match the criteria (all objects when the criteria is null).
    /// </summary>
    public static IEnumerable<T> GetObjectsQuery<T>(this IObjectSpace objectSpace, CriteriaOperator criteria)
        => objectSpace.GetObjects<T>(criteria);

    /// <summary>
    /// The Guid keys of the objects of type T that match the criteria.
    /// </summary>
    public static IEnumerable<Guid> GetOids<T>(this IObjectSpace objectSpace, CriteriaOperator criteria) where T : ElledexBaseObjectGuid
        => objectSpace.GetObjects<T>(criteria).Select(obj => obj.Oid);
}
