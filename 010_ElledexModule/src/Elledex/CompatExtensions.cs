using System.Text;

namespace Elledex;

/// <summary>
/// String and sequence helpers of newer .NET (or with a comparison argument) that .NET Framework
/// lacks, in the form the Elledex code calls them.
/// </summary>
public static class CompatExtensions
{
    /// <summary>
    /// string.Replace(oldValue, newValue, comparisonType) of .NET Core: every occurrence of
    /// oldValue, found with the given comparison, is replaced; a null newValue removes it.
    /// </summary>
    public static string Replace(this string value, string oldValue, string newValue, StringComparison comparisonType)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        if (oldValue == null) throw new ArgumentNullException(nameof(oldValue));
        if (oldValue.Length == 0) throw new ArgumentException("The value cannot be an empty string.", nameof(oldValue));
        var result = new StringBuilder(value.Length);
        int position = 0;
        int index;
        while ((index = value.IndexOf(oldValue, position, comparisonType)) >= 0)
        {
            result.Append(value, position, index - position).Append(newValue);
            position = index + oldValue.Length;
        }
        return result.Append(value, position, value.Length - position).ToString();
    }

    /// <summary>True when the value contains at least one of the parts, compared as given; false for a null value.</summary>
    public static bool ContainsAny(this string value, StringComparison comparisonType, params string[] parts)
        => value != null && parts != null && parts.Any(p => p != null && value.IndexOf(p, comparisonType) >= 0);

    /// <summary>
    /// The first element of each group of elements with the same key, in source order
    /// (DistinctBy).
    /// </summary>
    public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (keySelector == null) throw new ArgumentNullException(nameof(keySelector));
        var seen = new HashSet<TKey>();
        foreach (var item in source)
        {
            if (seen.Add(keySelector(item)))
                yield return item;
        }
    }

    /// <summary>
    /// Distinct that, with ignoreNulls, also leaves out null items (like Select(selector, ignoreNulls)).
    /// </summary>
    public static IEnumerable<T> Distinct<T>(this IEnumerable<T> source, bool ignoreNulls)
    {
        if (source == null) return Enumerable.Empty<T>();
        return ignoreNulls ? source.Where(x => x != null).Distinct() : source.Distinct();
    }
}
