/*
 * Tolerant readers pull typed values out of JSON objects by property name. They return null
 * instead of throwing when the root is not an object, the property is missing or its kind does not
 * fit. Only the OData array accessor throws.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace Elledex.Phone.Module.Win.Telephony.Providers.ThreeCx;

internal static class JsonValue
{
    internal static bool Has(JsonElement root, string name) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var _);
    internal static string? Text(JsonElement root, string name)
    {
        // Numbers come back as their raw text, so {"Id": 42} and {"Id": "42"} both yield "42";
        // booleans, objects, arrays and JSON null yield null.
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value)
            ? value.ValueKind switch { JsonValueKind.String => value.GetString(), JsonValueKind.Number => value.GetRawText(), _ => null }
            : null;
    }

    /// <summary>
    /// Returns the first listed property whose text is not blank, trimmed; for example DisplayName
    /// "  " and Number " 101" give "101".
    /// </summary>
    internal static string? NonEmpty(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            var value = Text(root, name);
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return null;
    }

    internal static long? Integer(JsonElement root, string name)
    {
        // A fractional number such as 3.5 has raw text "3.5", which fails the integer parse and
        // yields null.
        return long.TryParse(Text(root, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    internal static bool? Boolean(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value)) return null;
        // Only JSON true and false count; the string "true" yields null.
        return value.ValueKind is JsonValueKind.True ? true : value.ValueKind is JsonValueKind.False ? false : null;
    }

    internal static DateTimeOffset? Date(JsonElement root, string name)
    {
        return DateTimeOffset.TryParse(Text(root, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : null;
    }

    internal static JsonElement Array(JsonElement root)
    {
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Array
            ? value
            : throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "OData", "Expected an OData object with a value array.");
    }
}
