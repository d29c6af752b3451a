using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Elledex;

/// <summary>
/// Stands in for the .NET regex source generator, which does not run for .NET Framework: builds
/// (once per method) the Regex described by the [GeneratedRegex] attribute of a partial method,
/// so the pattern stays written only in the attribute.
/// </summary>
public static class GeneratedRegexFallback
{
    private static readonly ConcurrentDictionary<(Type, string), Regex> Cache = new();

    /// <summary>
    /// The Regex for the [GeneratedRegex] attribute on the static method of the type.
    /// </summary>
    public static Regex Get(Type declaringType, string methodName)
    {
        return Cache.GetOrAdd((declaringType, methodName), key =>
        {
            var method = key.Item1.GetMethod(key.Item2, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                ?? throw new MissingMethodException(key.Item1.FullName, key.Item2);
            var attribute = method.GetCustomAttribute<GeneratedRegexAttribute>()
                ?? throw new InvalidOperationException($"{key.Item1.FullName}.{key.Item2} has no [GeneratedRegex] attribute.");
            return new Regex(attribute.Pattern, attribute.Options | RegexOptions.Compiled);
        });
    }
}
