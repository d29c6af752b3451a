namespace Elledex;

/// <summary>
/// Small helpers on any object or value.
/// </summary>
public static class ObjectExtensions
{
    public static bool IsNull(this object value) => value is null;

    public static bool IsNotNull(this object value) => value is not null;

    /// <summary>
    /// True when the value equals one of the given values (default equality of T).
    /// </summary>
    public static bool EqualsAny<T>(this T value, params T[] values)
        => values != null && values.Any(v => EqualityComparer<T>.Default.Equals(value, v));

    /// <summary>
    /// True when the value equals none of the given values (default equality of T).
    /// </summary>
    public static bool EqualsNone<T>(this T value, params T[] values) => !value.EqualsAny(values);

    /// <summary>
    /// Same as EqualsAny, read as "has any of these values" (e.g. for enum values).
    /// </summary>
    public static bool HasAnyValue<T>(this T value, params T[] values) => value.EqualsAny(values);

    /// <summary>
    /// True when the runtime type is exactly T (not a derived type); false for null.
    /// </summary>
    public static bool IsOfType<T>(this object value) => value?.GetType() == typeof(T);

    public static bool IsOfType(this object value, Type type) => value != null && value.GetType() == type;

    /// <summary>
    /// True when the value is a T or derives from / implements T; false for null.
    /// </summary>
    public static bool IsOfTypeOrInherits<T>(this object value) => value is T;

    public static bool IsOfTypeOrInherits(this object value, Type type) => value != null && type != null && type.IsInstanceOfType(value);

    /// <summary>
    /// True when at least one of the flags is set in the value, e.g. hidden or system files.
    /// </summary>
    public static bool HasFlags<T>(this T value, params T[] flags) where T : struct, Enum
    {
        if (flags == null) return false;
        ulong bits = Convert.ToUInt64(value);
        return flags.Any(flag => (bits & Convert.ToUInt64(flag)) != 0);
    }

    public static bool Not(this bool value) => !value;

    /// <summary>
    /// True when min &lt;= value &lt;= max.
    /// </summary>
    public static bool IsBetween<T>(this T value, T min, T max) where T : IComparable<T>
        => value.CompareTo(min) >= 0 && value.CompareTo(max) <= 0;
}
