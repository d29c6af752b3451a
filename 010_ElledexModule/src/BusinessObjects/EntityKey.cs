/*
 * Wraps an entity's key value in a value type that compares by that key and can be turned back
 * into an object in any object space. Of reads the key through a cached public Oid property, or
 * else asks the entity's XPO session for it.
 */
using System.Collections.Concurrent;
using System.Reflection;
using DevExpress.ExpressApp;
using DevExpress.Xpo;
using DevExpress.Xpo.Helpers;

namespace Elledex.Module.BusinessObjects;

public readonly record struct EntityKey(object Key)
{
    /// <summary>
    /// Per-type cache of the Oid property. A null entry means the type has none, so the session
    /// fallback is used.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo?> OidProperties = new();

    public static EntityKey? Of(object? entity)
    {
        if (entity is null)
            return null;

        var prop = OidProperties.GetOrAdd(entity.GetType(), FindOidProperty);

        // Fast Path: Reflection (Oid)
        if (prop is not null)
        {
            var value = prop.GetValue(entity);
            // A found Oid property that holds null gives no key; the session fallback is not tried
            // in that case.
            return value is not null ? new EntityKey(value) : null;
        }

        // Fallback: key value from the XPO session
        if (entity is not IXPSimpleObject xpo)
            return null;

        var keyValue = xpo.Session.GetKeyValue(entity);

        return keyValue is not null ? new EntityKey(keyValue) : null;
    }

    private static PropertyInfo? FindOidProperty(Type type)
    {
        try
        {
            return type.GetProperty("Oid", BindingFlags.Public | BindingFlags.Instance);
        }
        catch (AmbiguousMatchException)
        {
            return null;
        }
    }

    public T Resolve<T>(IObjectSpace os) where T : class =>
        os.GetObjectByKey<T>(Key)
        ?? throw new InvalidOperationException($"{typeof(T).Name} mit dem Schlüssel {Key} wurde nicht gefunden.");
}
