namespace System.Text.RegularExpressions;

/// <summary>
/// The [GeneratedRegex] attribute of newer .NET versions, which .NET Framework lacks. No source
/// generator runs for .NET Framework: Elledex.GeneratedRegexFallback reads the attribute and
/// builds the Regex at run time.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
internal sealed class GeneratedRegexAttribute : Attribute
{
    public GeneratedRegexAttribute(string pattern) : this(pattern, RegexOptions.None) { }

    public GeneratedRegexAttribute(string pattern, RegexOptions options) : this(pattern, options, Threading.Timeout.Infinite) { }

    public GeneratedRegexAttribute(string pattern, RegexOptions options, int matchTimeoutMilliseconds)
    {
        Pattern = pattern;
        Options = options;
        MatchTimeoutMilliseconds = matchTimeoutMilliseconds;
    }

    public string Pattern { get; }

    public RegexOptions Options { get; }

    public int MatchTimeoutMilliseconds { get; }
}
