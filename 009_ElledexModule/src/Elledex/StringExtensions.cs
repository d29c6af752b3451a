using System.Security.Cryptography;
using System.Text;

namespace Elledex;

/// <summary>
/// Null-safe string helpers used throughout Elledex. A null string counts as empty everywhere.
/// </summary>
public static class StringExtensions
{
    public static bool IsEmpty(this string value) => string.IsNullOrEmpty(value);

    public static bool IsNotEmpty(this string value) => !string.IsNullOrEmpty(value);

    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

    public static bool IsEmptyOrWhiteSpace(this string value) => string.IsNullOrWhiteSpace(value);

    public static bool IsNotEmptyOrWhiteSpace(this string value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Returns the value, or the alternative when the value is null or empty ("" without argument).
    /// </summary>
    public static string IfEmpty(this string value, string alternative = "") => string.IsNullOrEmpty(value) ? alternative : value;

    /// <summary>
    /// Returns the value, or the alternative when the value is null, empty or whitespace only.
    /// </summary>
    public static string IfEmptyOrWhiteSpace(this string value, string alternative = "") => string.IsNullOrWhiteSpace(value) ? alternative : value;

    /// <summary>
    /// Same as IfEmpty: the default when the value is null or empty.
    /// </summary>
    public static string DefaultIfNullOrEmpty(this string value, string defaultValue) => string.IsNullOrEmpty(value) ? defaultValue : value;

    /// <summary>
    /// True when the value equals one of the given values under the given comparison.
    /// </summary>
    public static bool EqualsAny(this string value, StringComparison comparison, params string[] values)
        => values != null && values.Any(v => string.Equals(value, v, comparison));

    /// <summary>
    /// Case-insensitive (ordinal) equality; two nulls are equivalent.
    /// </summary>
    public static bool EquivalentTo(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive "contains"; false when either side is null.
    /// </summary>
    public static bool ContainsEquivalenceTo(this string value, string part)
        => value != null && part != null && value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// True when the value contains at least one of the parts (ordinal).
    /// </summary>
    public static bool ContainsAny(this string value, params string[] parts)
        => value != null && parts != null && parts.Any(p => p != null && value.Contains(p));

    /// <summary>
    /// True when the value contains every one of the parts (ordinal).
    /// </summary>
    public static bool ContainsAll(this string value, params string[] parts)
        => value != null && parts != null && parts.All(p => p != null && value.Contains(p));

    public static bool StartsWithInvariantCultureIgnoreCase(this string value, string start)
        => value != null && start != null && value.StartsWith(start, StringComparison.InvariantCultureIgnoreCase);

    /// <summary>
    /// Cuts the value to at most maxLength characters; null stays null.
    /// </summary>
    public static string TrimToMaxLength(this string value, int maxLength)
        => value == null || value.Length <= maxLength ? value : value.Substring(0, Math.Max(0, maxLength));

    /// <summary>
    /// The text before the first occurrence of the separator; "" when the separator is not found.
    /// </summary>
    public static string GetBefore(this string value, string separator)
    {
        if (value == null || string.IsNullOrEmpty(separator)) return string.Empty;
        int index = value.IndexOf(separator, StringComparison.Ordinal);
        return index < 0 ? string.Empty : value.Substring(0, index);
    }

    /// <summary>
    /// The text after the first occurrence of the separator; "" when the separator is not found.
    /// </summary>
    public static string GetAfter(this string value, string separator)
    {
        if (value == null || string.IsNullOrEmpty(separator)) return string.Empty;
        int index = value.IndexOf(separator, StringComparison.Ordinal);
        return index < 0 ? string.Empty : value.Substring(index + separator.Length);
    }

    /// <summary>
    /// The value count times in a row, e.g. Environment.NewLine.Repeat(2).
    /// </summary>
    public static string Repeat(this string value, int count)
    {
        if (value == null || count <= 0) return string.Empty;
        var sb = new StringBuilder(value.Length * count);
        for (int i = 0; i < count; i++) sb.Append(value);
        return sb.ToString();
    }

    public static string FormatWith(this string format, params object[] args) => string.Format(format ?? string.Empty, args);

    /// <summary>
    /// Appends the suffix unless the value already ends with it (ignoring case); null gives the suffix.
    /// </summary>
    public static string EnsureEndsWith(this string value, string suffix)
    {
        if (value == null) return suffix;
        return suffix == null || value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? value : value + suffix;
    }

    /// <summary>
    /// Puts the prefix in front unless the value already starts with it (ignoring case); null gives the prefix.
    /// </summary>
    public static string EnsureStartsWith(this string value, string prefix)
    {
        if (value == null) return prefix;
        return prefix == null || value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? value : prefix + value;
    }

    /// <summary>
    /// Replaces every occurrence of each of the values (in the given order) with the replacement.
    /// </summary>
    public static string ReplaceAll(this string value, IEnumerable<string> oldValues, string newValue)
    {
        if (value == null || oldValues == null) return value;
        foreach (var oldValue in oldValues)
        {
            if (!string.IsNullOrEmpty(oldValue))
                value = value.Replace(oldValue, newValue ?? string.Empty);
        }
        return value;
    }

    /// <summary>
    /// The value with its first character in upper case, e.g. "street" gives "Street".
    /// </summary>
    public static string ToUpperFirstLetter(this string value)
        => string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);

    /// <summary>
    /// True when the text is a number in the current culture (e.g. "12", "-3,5", "1.000").
    /// </summary>
    public static bool IsNumeric(this string value)
        => !string.IsNullOrWhiteSpace(value)
           && decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out _);

    /// <summary>
    /// Only the digits of the value, e.g. "+49 (0)30 123-4" gives "490301234".
    /// </summary>
    public static string ExtractDigits(this string value) => value == null ? string.Empty : new string(value.Where(char.IsDigit).ToArray());

    /// <summary>
    /// The words of the value: runs of letters and digits, split at everything else.
    /// </summary>
    public static string[] GetWords(this string value)
    {
        if (value == null) return Array.Empty<string>();
        var words = new List<string>();
        var sb = new StringBuilder();
        foreach (char c in value)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
            else if (sb.Length > 0)
            {
                words.Add(sb.ToString());
                sb.Clear();
            }
        }
        if (sb.Length > 0) words.Add(sb.ToString());
        return words.ToArray();
    }

    /// <summary>
    /// SHA-1 of the UTF-8 bytes as upper-case hex text (40 characters).
    /// </summary>
    public static string GetSHA1Hash(this string value)
    {
        using var sha1 = SHA1.Create();
        byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
        var sb = new StringBuilder(hash.Length * 2);
        foreach (byte b in hash) sb.Append(b.ToString("X2"));
        return sb.ToString();
    }
}
