using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Xpo;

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
}
