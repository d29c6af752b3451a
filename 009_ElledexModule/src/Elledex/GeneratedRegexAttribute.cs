namespace System.Text.RegularExpressions;

/// <summary>
/// The [GeneratedRegex] attribute of .NET 7+, which .NET Framework lacks. It only carries the
/// pattern and options; GeneratedRegexFallback builds the Regex from it at run time.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
internal sealed class GeneratedRegexAttribute : Attribute
{
    public GeneratedRegexAttribute(string pattern) : this(pattern, RegexOptions.None) { }

    public GeneratedRegexAttribute(string pattern, RegexOptions options) : this(pattern, options, Timeout.Infinite) { }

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
