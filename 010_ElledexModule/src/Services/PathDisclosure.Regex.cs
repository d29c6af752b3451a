using System.Text.RegularExpressions;

namespace Elledex.Module.Services;

/// <summary>
/// Implementing half of the [GeneratedRegex] method of PathDisclosure (no source generator for
/// .NET Framework): it builds the Regex of its attribute.
/// </summary>
public static partial class PathDisclosure
{
    private static partial Regex PathPattern() => GeneratedRegexFallback.Get(typeof(PathDisclosure), nameof(PathPattern));
}
