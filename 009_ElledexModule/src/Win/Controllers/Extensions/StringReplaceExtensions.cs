using System;
using System.Text;

namespace Elledex.Extensions;

/// <summary>
/// string.Replace with a StringComparison, which .NET Framework 4.8 lacks.
/// </summary>
internal static class StringReplaceExtensions
{
    /// <summary>
    /// Replaces every occurrence of <paramref name="oldValue"/>, found with the given comparison,
    /// by <paramref name="newValue"/> (null removes it). Matching goes left to right without
    /// overlaps, like string.Replace.
    /// </summary>
    public static string Replace(this string value, string oldValue, string? newValue, StringComparison comparisonType)
    {
        if (value is null)
            throw new ArgumentNullException(nameof(value));
        if (oldValue is null)
            throw new ArgumentNullException(nameof(oldValue));
        if (oldValue.Length == 0)
            throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));

        int index = value.IndexOf(oldValue, comparisonType);
        if (index < 0)
            return value;

        var result = new StringBuilder(value.Length);
        int start = 0;
        while (index >= 0)
        {
            result.Append(value, start, index - start).Append(newValue);
            start = index + oldValue.Length;
            index = value.IndexOf(oldValue, start, comparisonType);
        }
        return result.Append(value, start, value.Length - start).ToString();
    }
}
