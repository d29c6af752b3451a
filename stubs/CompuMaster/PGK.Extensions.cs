// Stand-in for CompuMaster.PGK.Extensions (string, object, enumerable and date helpers): only the extension
// methods Elledex calls, with the behaviour their names describe.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CompuMaster.PGK.Extensions
{
    public static partial class StringExtensions
    {
        public static bool IsEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsNotEmpty(this string value) => !string.IsNullOrEmpty(value);

        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsEmptyOrWhiteSpace(this string value) => string.IsNullOrWhiteSpace(value);

        public static bool IsNotEmptyOrWhiteSpace(this string value) => !string.IsNullOrWhiteSpace(value);

        /// <summary>The value, or the fallback when the value is null or empty.</summary>
        public static string IfEmpty(this string value, string fallback = null) => string.IsNullOrEmpty(value) ? fallback : value;

        /// <summary>The value, or the fallback when the value is null, empty or white space.</summary>
        public static string IfEmptyOrWhiteSpace(this string value, string fallback = null) => string.IsNullOrWhiteSpace(value) ? fallback : value;

        public static string DefaultIfNullOrEmpty(this string value, string defaultValue) => string.IsNullOrEmpty(value) ? defaultValue : value;

        /// <summary>The value repeated count times ("ab".Repeat(2) gives "abab"); null stays null.</summary>
        public static string Repeat(this string value, int count)
        {
            if (value == null) return null;
            var sb = new StringBuilder(value.Length * Math.Max(count, 0));
            for (var i = 0; i < count; i++) sb.Append(value);
            return sb.ToString();
        }

        /// <summary>At most maxLength characters; null stays null.</summary>
        public static string TrimToMaxLength(this string value, int maxLength)
            => value == null || value.Length <= maxLength ? value : value.Substring(0, Math.Max(0, maxLength));

        public static string FormatWith(this string format, params object[] args) => string.Format(format, args);

        public static bool EqualsAny(this string value, params string[] values) => EqualsAny(value, StringComparison.Ordinal, values);

        public static bool EqualsAny(this string value, StringComparison comparison, params string[] values)
            => values != null && values.Any(v => string.Equals(value, v, comparison));

        public static bool EqualsAny(this string value, StringComparison comparison, IEnumerable<string> values)
            => values != null && values.Any(v => string.Equals(value, v, comparison));

        public static bool EqualsNone(this string value, params string[] values) => !EqualsAny(value, values);

        /// <summary>Case-insensitive equality.</summary>
        public static bool EquivalentTo(this string value, string other) => string.Equals(value, other, StringComparison.CurrentCultureIgnoreCase);

        /// <summary>Case-insensitive containment; false for a null value.</summary>
        public static bool ContainsEquivalenceTo(this string value, string part)
            => value != null && part != null && value.IndexOf(part, StringComparison.CurrentCultureIgnoreCase) >= 0;

        public static bool ContainsAny(this string value, params string[] parts)
            => value != null && parts != null && parts.Any(p => p != null && value.IndexOf(p, StringComparison.Ordinal) >= 0);

        public static bool ContainsAll(this string value, params string[] parts)
            => value != null && parts != null && parts.All(p => p != null && value.IndexOf(p, StringComparison.Ordinal) >= 0);

        public static bool StartsWithInvariantCultureIgnoreCase(this string value, string start)
            => value != null && start != null && value.StartsWith(start, StringComparison.InvariantCultureIgnoreCase);

        public static string EnsureStartsWith(this string value, string start)
            => value != null && value.StartsWith(start, StringComparison.Ordinal) ? value : start + value;

        public static string EnsureEndsWith(this string value, string end)
            => value != null && value.EndsWith(end, StringComparison.Ordinal) ? value : value + end;

        /// <summary>Replaces every one of the old values by the new value, in the order given.</summary>
        public static string ReplaceAll(this string value, IEnumerable<string> oldValues, string newValue)
        {
            if (string.IsNullOrEmpty(value) || oldValues == null) return value;
            foreach (var old in oldValues.Where(o => !string.IsNullOrEmpty(o)))
                value = value.Replace(old, newValue ?? string.Empty);
            return value;
        }

        /// <summary>The text before the first occurrence of the separator; empty when it does not occur.</summary>
        public static string GetBefore(this string value, string separator)
        {
            if (value == null || string.IsNullOrEmpty(separator)) return string.Empty;
            var index = value.IndexOf(separator, StringComparison.Ordinal);
            return index < 0 ? string.Empty : value.Substring(0, index);
        }

        /// <summary>The text after the first occurrence of the separator; empty when it does not occur.</summary>
        public static string GetAfter(this string value, string separator)
        {
            if (value == null || string.IsNullOrEmpty(separator)) return string.Empty;
            var index = value.IndexOf(separator, StringComparison.Ordinal);
            return index < 0 ? string.Empty : value.Substring(index + separator.Length);
        }

        /// <summary>The words of the text: runs of letters, digits and '-' / '_'.</summary>
        public static string[] GetWords(this string value)
            => value == null ? new string[0] : Regex.Matches(value, @"[\p{L}\p{N}_-]+").Cast<Match>().Select(m => m.Value).ToArray();

        /// <summary>Only the digits of the text ("+49 (30) 12-3" gives "4930123").</summary>
        public static string ExtractDigits(this string value)
            => value == null ? null : new string(value.Where(char.IsDigit).ToArray());

        /// <summary>Upper-case hex SHA-1 of the UTF-8 bytes.</summary>
        public static string GetSHA1Hash(this string value)
        {
            using (var sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)).Select(b => b.ToString("X2")));
        }

        /// <summary>The text with its first letter in upper case ("street" gives "Street").</summary>
        public static string ToUpperFirstLetter(this string value)
            => string.IsNullOrEmpty(value) ? value : char.ToUpper(value[0], CultureInfo.CurrentCulture) + value.Substring(1);

        /// <summary>A space before each upper-case letter that follows a lower-case letter or digit ("FirstName" gives "First Name").</summary>
        public static string SpaceOnUpper(this string value)
            => string.IsNullOrEmpty(value) ? value : Regex.Replace(value, @"(?<=[\p{Ll}\p{N}])(?=\p{Lu})", " ");

        /// <summary>True when the text is a number in the current culture (or the invariant one).</summary>
        public static bool IsNumeric(this string value)
            => !string.IsNullOrWhiteSpace(value)
               && (double.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out _)
                   || double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _));

        /// <summary>Removes leading reply/forward prefixes (RE:, AW:, FW:, FWD:, WG:, ...), also repeated ones.</summary>
        public static string RemoveEmailPrefix(this string value)
            => value == null ? null : Regex.Replace(value, @"^\s*((RE|AW|FW|FWD|WG|TR|SV|VS|Antw|Antwort|Fwd)\s*(\[\d+\])?\s*:\s*)+", string.Empty, RegexOptions.IgnoreCase);
    }

    public static partial class ObjectExtensions
    {
        public static bool IsNull<T>(this T value) => value == null;

        public static bool IsNotNull<T>(this T value) => value != null;

        public static bool Not(this bool value) => !value;

        public static bool EqualsAny<T>(this T value, params T[] values) => values != null && values.Any(v => EqualityComparer<T>.Default.Equals(value, v));

        public static bool EqualsNone<T>(this T value, params T[] values) => !EqualsAny(value, values);

        /// <summary>True when the value equals one of the given values.</summary>
        public static bool HasAnyValue<T>(this T value, params T[] values) => EqualsAny(value, values);

        /// <summary>True when the object's type is exactly the given type.</summary>
        public static bool IsOfType(this object obj, Type type) => obj != null && obj.GetType() == type;

        /// <summary>True when the object is of the given type or of a type deriving from (implementing) it.</summary>
        public static bool IsOfTypeOrInherits(this object obj, Type type) => obj != null && type != null && type.IsInstanceOfType(obj);

        /// <summary>True when the object exists and, if it has an IsDisposed property (controls, forms), is not disposed.</summary>
        public static bool IsNotNullOrDisposed(this object obj)
            => obj != null && !(obj.GetType().GetProperty("IsDisposed", BindingFlags.Public | BindingFlags.Instance)?.GetValue(obj) is bool disposed && disposed);

        /// <summary>True when min &lt;= value &lt;= max.</summary>
        public static bool IsBetween<T>(this T value, T min, T max) where T : IComparable<T>
            => value.CompareTo(min) >= 0 && value.CompareTo(max) <= 0;

        public static bool IsZero(this int value) => value == 0;

        /// <summary>The object cast to T, or converted when it is IConvertible.</summary>
        public static T To<T>(this object value)
        {
            if (value is T t) return t;
            if (value == null) return default;
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.CurrentCulture);
        }

        /// <summary>The value of the public instance property of that name (reflection); null when there is none.</summary>
        public static object GetPropertyValue(this object obj, string propertyName)
            => obj?.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)?.GetValue(obj);

        /// <summary>Sets the public instance property of that name (reflection), converting the value when needed.</summary>
        public static void SetPropertyValue(this object obj, string propertyName, object value)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            var property = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new MissingMemberException(obj.GetType().FullName, propertyName);
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (value != null && !type.IsInstanceOfType(value))
                value = type.IsEnum ? Enum.Parse(type, value.ToString()) : Convert.ChangeType(value, type, CultureInfo.CurrentCulture);
            property.SetValue(obj, value);
        }
    }

    public static partial class EnumExtensions
    {
        /// <summary>True when every one of the flags is set.</summary>
        public static bool HasFlags(this Enum value, params Enum[] flags) => flags.All(value.HasFlag);

        /// <summary>True when one of the flags is set (a zero flag matches a zero value).</summary>
        public static bool HasAnyFlag(this Enum value, params Enum[] flags)
        {
            var v = Convert.ToUInt64(value, CultureInfo.InvariantCulture);
            return flags.Any(f =>
            {
                var bits = Convert.ToUInt64(f, CultureInfo.InvariantCulture);
                return bits == 0 ? v == 0 : (v & bits) != 0;
            });
        }
    }

    public static partial class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source) action(item);
        }

        /// <summary>Adds the item unless the list already contains it; true when it was added.</summary>
        public static bool AddUnique<T>(this ICollection<T> list, T item)
        {
            if (list.Contains(item)) return false;
            list.Add(item);
            return true;
        }

        /// <summary>Joins the items' texts with the separator; null items are written as nullText.</summary>
        public static string ConcatWith<T>(this IEnumerable<T> source, string separator, string nullText = "")
            => source == null ? string.Empty : string.Join(separator, source.Select(x => x == null ? nullText : x.ToString()));

        /// <summary>Joins the values that are neither null nor empty.</summary>
        public static string JoinNotNullOrEmpty(this IEnumerable<string> values, string separator)
            => values == null ? string.Empty : string.Join(separator, values.Where(v => !string.IsNullOrEmpty(v)));

        public static IEnumerable<T> IgnoreNulls<T>(this IEnumerable<T> source) where T : class => source.Where(x => x != null);

        public static IEnumerable<T> IgnoreNulls<T>(this IEnumerable<T?> source) where T : struct => source.Where(x => x.HasValue).Select(x => x.Value);

        /// <summary>Projects the items; with ignoreNulls the null results are left out.</summary>
        public static IEnumerable<TResult> Select<T, TResult>(this IEnumerable<T> source, Func<T, TResult> selector, bool ignoreNulls)
            => ignoreNulls ? source.Select(selector).Where(x => x != null) : source.Select(selector);

        /// <summary>The items without those matching the predicate (a new sequence).</summary>
        public static IEnumerable<T> RemoveWhere<T>(this IEnumerable<T> source, Func<T, bool> predicate) => source.Where(x => !predicate(x));

        /// <summary>Removes the items matching the predicate from the collection itself.</summary>
        public static ICollection<T> RemoveWhere<T>(this ICollection<T> source, Func<T, bool> predicate)
        {
            if (source == null) return null;
            foreach (var item in source.Where(predicate).ToList()) source.Remove(item);
            return source;
        }
    }

    public static partial class DateTimeExtensions
    {
        public static bool IsWeekend(this DateTime date) => date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;

        public static bool IsFeiertag(this DateTime date, Feiertag.Bundesland bundesland) => Feiertag.IsFeiertag(date, bundesland);

        public static TimeSpan Minutes(this double minutes) => TimeSpan.FromMinutes(minutes);
    }

    /// <summary>German public holidays.</summary>
    public static partial class Feiertag
    {
        public enum Bundesland
        {
            /// <summary>Holidays kept in every German state.</summary>
            Alle
        }

        public static bool IsFeiertag(DateTime date, Bundesland bundesland) => Feiertage(date.Year, bundesland).Contains(date.Date);

        public static IEnumerable<DateTime> Feiertage(int year, Bundesland bundesland)
        {
            var easter = EasterSunday(year);
            yield return new DateTime(year, 1, 1);      // Neujahr
            yield return easter.AddDays(-2);            // Karfreitag
            yield return easter.AddDays(1);             // Ostermontag
            yield return new DateTime(year, 5, 1);      // Tag der Arbeit
            yield return easter.AddDays(39);            // Christi Himmelfahrt
            yield return easter.AddDays(50);            // Pfingstmontag
            yield return new DateTime(year, 10, 3);     // Tag der Deutschen Einheit
            yield return new DateTime(year, 12, 25);    // 1. Weihnachtstag
            yield return new DateTime(year, 12, 26);    // 2. Weihnachtstag
        }

        /// <summary>Easter Sunday (Gregorian calendar, anonymous algorithm).</summary>
        public static DateTime EasterSunday(int year)
        {
            int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
            int h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7, m = (a + 11 * h + 22 * l) / 451;
            int month = (h + l - 7 * m + 114) / 31, day = (h + l - 7 * m + 114) % 31 + 1;
            return new DateTime(year, month, day);
        }
    }
}
