namespace System.Text.RegularExpressions;

/// <summary>
/// The [GeneratedRegex] attribute of newer .NET, for .NET Framework: it only records pattern and
/// options; <see cref="Elledex.GeneratedRegexFallback"/> builds the Regex from it.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
internal sealed class GeneratedRegexAttribute : Attribute
{
    public GeneratedRegexAttribute(string pattern) : this(pattern, RegexOptions.None) { }

    public GeneratedRegexAttribute(string pattern, RegexOptions options)
    {
        Pattern = pattern;
        Options = options;
    }

    public string Pattern { get; }

    public RegexOptions Options { get; }
}
