using System.Text.RegularExpressions;

namespace Elledex.Mapi;

/// <summary>
/// Implementing halves of the [GeneratedRegex] methods of OutlookExtensions (no source generator
/// for .NET Framework): each builds the Regex of its attribute.
/// </summary>
public static partial class OutlookExtensions
{
    private static partial Regex HtmlScriptStyleRegex() => GeneratedRegexFallback.Get(typeof(OutlookExtensions), nameof(HtmlScriptStyleRegex));

    private static partial Regex HtmlLineBreakRegex() => GeneratedRegexFallback.Get(typeof(OutlookExtensions), nameof(HtmlLineBreakRegex));

    private static partial Regex HtmlTagRegex() => GeneratedRegexFallback.Get(typeof(OutlookExtensions), nameof(HtmlTagRegex));
}
