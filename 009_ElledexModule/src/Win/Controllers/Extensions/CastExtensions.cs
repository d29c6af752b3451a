namespace Elledex.Extensions;

/// <summary>
/// Fluent type test for chained expressions.
/// </summary>
public static class CastExtensions
{
    /// <summary>The value as <typeparamref name="T"/>, or null when it is null or of another type.</summary>
    public static T? CastAs<T>(this object? value) where T : class => value as T;
}
