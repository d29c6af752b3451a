namespace Elledex;

/// <summary>
/// Helpers on sequences and collections.
/// </summary>
public static class EnumerableExtensions
{
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        if (source == null) return;
        foreach (var item in source.ToList())
        {
            action(item);
        }
    }

    /// <summary>
    /// The sequence without its null items.
    /// </summary>
    public static IEnumerable<T> IgnoreNulls<T>(this IEnumerable<T> source) => source == null ? Enumerable.Empty<T>() : source.Where(x => x != null);

    /// <summary>
    /// Select that, with ignoreNulls, skips null items before the selector and null results after it.
    /// </summary>
    public static IEnumerable<TResult> Select<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector, bool ignoreNulls)
    {
        if (source == null) return Enumerable.Empty<TResult>();
        return ignoreNulls
            ? source.Where(x => x != null).Select(selector).Where(x => x != null)
            : source.Select(selector);
    }

    /// <summary>
    /// The items' texts joined with the separator.
    /// </summary>
    public static string ConcatWith<T>(this IEnumerable<T> source, string separator) => source == null ? string.Empty : string.Join(separator, source);

    /// <summary>
    /// The items' texts joined with the separator (string.Join as extension).
    /// </summary>
    public static string Join<T>(this IEnumerable<T> source, string separator) => source == null ? string.Empty : string.Join(separator, source);

    /// <summary>
    /// The non-empty texts joined with the separator.
    /// </summary>
    public static string JoinNotNullOrEmpty(this IEnumerable<string> source, string separator)
        => source == null ? string.Empty : string.Join(separator, source.Where(x => !string.IsNullOrEmpty(x)));

    /// <summary>
    /// Adds the item unless the collection already holds an equal one. Returns true when it was added.
    /// </summary>
    public static bool AddUnique<T>(this ICollection<T> collection, T item)
    {
        if (collection == null || collection.Contains(item)) return false;
        collection.Add(item);
        return true;
    }

    /// <summary>
    /// Removes every item matching the predicate from the collection itself and returns the collection.
    /// </summary>
    public static ICollection<T> RemoveWhere<T>(this ICollection<T> collection, Func<T, bool> predicate)
    {
        if (collection == null) return null;
        foreach (var item in collection.Where(predicate).ToList())
        {
            collection.Remove(item);
        }
        return collection;
    }

    /// <summary>
    /// The sequence without the items matching the predicate.
    /// </summary>
    public static IEnumerable<T> RemoveWhere<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        => source == null ? Enumerable.Empty<T>() : source.Where(x => !predicate(x));
}
