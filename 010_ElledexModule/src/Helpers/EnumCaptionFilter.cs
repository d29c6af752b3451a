using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.Utils;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Elledex.Module.Helpers;

/// <summary>
/// Filter auf die Enum-Werte, die einen eigenen Anzeigetext haben.
/// </summary>
public static class EnumCaptionFilter
{
    /// <param name="propertyName">Eigenschaft, auf die gefiltert wird.</param>
    /// <exception cref="ArgumentNullException"><paramref name="enumType"/> ist <c>null</c>.</exception>
    /// <exception cref="ArgumentException"><paramref name="propertyName"/> ist <c>null</c> oder leer.</exception>
    public static CriteriaOperator CreateCriteria(Type enumType, string propertyName)
    {
        ArgumentNullException.ThrowIfNull(enumType);
        ArgumentException.ThrowIfNullOrEmpty(propertyName);

        // Nullable<TEnum> is unwrapped so the descriptor sees the enum itself.
        Type type = Nullable.GetUnderlyingType(enumType) ?? enumType;
        EnumDescriptor descriptor = new(type);

        // Nur Werte mit eigener Beschriftung.
        List<object> values = [.. descriptor.Values.Cast<object>()
            .Where(value => value is not null && HasOwnCaption(descriptor, value))];

        // If no value has its own caption, the list is empty.
        return new InOperator(propertyName, values);
    }

    /// <summary>
    /// Eine Beschriftung ist eigen, wenn sie mehr als der technische Name ist.
    /// </summary>
    private static bool HasOwnCaption(EnumDescriptor descriptor, object value)
    {
        // Example: the caption "Not Started" for the value NotStarted equals the name once spaces
        // are removed, so it is not counted as its own caption; "Offen" for Open is.
        string? caption = descriptor.GetCaption(value);
        // A value with no caption, or only whitespace, is always left out of the filter.
        if (string.IsNullOrWhiteSpace(caption))
            return false;

        // Ohne Leerzeichen und ohne Groß-/Kleinschreibung verglichen.
        return !string.Equals(string.Concat(caption.Where(c => !char.IsWhiteSpace(c))), value.ToString(),
            StringComparison.OrdinalIgnoreCase);
    }
}
