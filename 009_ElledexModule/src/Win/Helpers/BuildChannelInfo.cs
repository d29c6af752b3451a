/*
 * Works out the running application's build channel and the version strings shown for it. The file
 * version comes from this assembly's AssemblyFileVersion attribute and dev data from the entry
 * assembly's AssemblyMetadata entries. The build time is the newest write time of the Elledex*.dll
 * files. Each of the three is read once through a Lazy field. The public properties pass these
 * cached values into the static Get* methods, which can also be called with explicit inputs.
 * Release builds get empty strings from all three text methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Elledex.Module.Win.Helpers;

/// <summary>
/// Liefert Build-Kanal und Versionstexte der laufenden Anwendung.
/// </summary>
public static class BuildChannelInfo
{
    /// <summary>
    /// Longer branch names are cut to 24 characters plus an ellipsis, so a shortened branch is at
    /// most 25 characters long.
    /// </summary>
    private const int MaxBranchLength = 25;

    public static System.Version? FileVersion => fileVersion.Value;

    /// <summary>
    /// The DLL timestamp is read only for dev builds; insider and release texts always receive
    /// null.
    /// </summary>
    private static DateTime? DevBuildTime => IsDev ? buildTime.Value : null;

    public static BuildChannel Channel => GetChannel(FileVersion, devData.Value);

    public static bool IsInsider => Channel == BuildChannel.Insider;

    public static bool IsDev => Channel == BuildChannel.Dev;

    public static bool IsPreview => Channel != BuildChannel.Release;

    public static string StatusText => GetStatusText(FileVersion, devData.Value, DevBuildTime);

    public static string VersionText => GetVersionText(FileVersion, devData.Value, DevBuildTime);

    public static string AboutVersionText => GetAboutVersionText(FileVersion, devData.Value, DevBuildTime);

    public static BuildChannel GetChannel(System.Version? version, DevBuildData? dev)
    {
        if (version is not null && version.Revision > 0)
        {
            return BuildChannel.Insider;
        }

        return dev is null ? BuildChannel.Release : BuildChannel.Dev;
    }

    public static string GetVersionText(System.Version? version, DevBuildData? dev, DateTime? time)
        => GetChannel(version, dev) switch
        {
            BuildChannel.Insider => $"v{version!.ToString(3)} Build {version.Revision}",
            BuildChannel.Dev => GetDevVersionText(version, dev!, time),
            _ => string.Empty,
        };

    public static string GetStatusText(System.Version? version, DevBuildData? dev, DateTime? time)
    {
        BuildChannel channel = GetChannel(version, dev);
        if (channel == BuildChannel.Release)
        {
            return string.Empty;
        }

        if (channel == BuildChannel.Insider)
        {
            return "Insider " + GetVersionText(version, dev, time);
        }

        // The shortened branch goes in parentheses at the end. For example, base version 1.2.3,
        // build 7, branch "feature/login-fix" and no time give "dev v1.2.3 Build 7 (login-fix)".
        // An empty branch adds nothing.
        string branch = ShortenBranch(dev!.Branch);
        string status = "dev " + GetVersionText(version, dev, time);
        return branch.Length == 0 ? status : status + " (" + branch + ")";
    }

    /// <summary>
    /// Enthält Versionsnummer, Build-Nummer, Build-Timer und Dev-Branch für die Überprüfung im About-Fenster.
    /// </summary>
    public static string GetAboutVersionText(System.Version? version, DevBuildData? dev, DateTime? time)
    {
        BuildChannel channel = GetChannel(version, dev);
        if (channel == BuildChannel.Release)
        {
            return string.Empty;
        }

        if (channel == BuildChannel.Insider)
        {
            return $"Version {version!.ToString(3)} Insider Build {version.Revision}";
        }

        // The base version prefers the BuildBaseVersion metadata and falls back to the file
        // version's first three parts, so a dev build can show a version other than its file
        // version.
        string versionText = "Version " + GetBaseVersion(version, dev!) + " Dev";
        if (dev!.BuildNumber is > 0)
        {
            versionText += $" Build {dev.BuildNumber}";
        }

        // Build time and branch become one comma-separated suffix in parentheses. Null or empty
        // parts are dropped, and with both missing no parentheses appear.
        List<string?> details = [time is null ? null : FormatBuildTime(time.Value), ShortenBranch(dev.Branch)];
        return details.Where(part => !string.IsNullOrEmpty(part)).ToList() is { Count: > 0 } parts
            ? versionText + " (" + string.Join(", ", parts) + ")"
            : versionText;
    }

    /// <summary>
    /// The invariant culture keeps the MMdd.HHmm layout the same in every locale; the year and
    /// seconds are left out.
    /// </summary>
    public static string FormatBuildTime(DateTime time)
        => time.ToString("MMdd.HHmm", CultureInfo.InvariantCulture);

    public static string ShortenBranch(string? branch)
    {
        if (string.IsNullOrWhiteSpace(branch))
        {
            return string.Empty;
        }

        // Only the text after the first slash is kept, and only if something follows it:
        // "feature/x/y" becomes "x/y", while "feature/" stays unchanged.
        string value = branch.Trim();
        int slash = value.IndexOf('/');
        if (slash >= 0 && slash < value.Length - 1)
        {
            value = value[(slash + 1)..];
        }

        // A 30-character name becomes its first 24 characters plus "…", 25 characters in total.
        return value.Length <= MaxBranchLength ? value : value[..(MaxBranchLength - 1)] + "…";
    }

    private static string GetBaseVersion(System.Version? version, DevBuildData dev)
        => string.IsNullOrWhiteSpace(dev.BaseVersion) ? version?.ToString(3) ?? string.Empty : dev.BaseVersion;

    private static string GetDevVersionText(System.Version? version, DevBuildData dev, DateTime? time)
    {
        string result = "v" + GetBaseVersion(version, dev);
        if (dev.BuildNumber is > 0)
        {
            result += $" Build {dev.BuildNumber}";
        }

        if (time is { } value)
        {
            result += " · " + FormatBuildTime(value);
        }

        return result;
    }

    /// <summary>
    /// A missing attribute or an unparsable string gives null, which GetChannel treats like a
    /// version without a revision.
    /// </summary>
    private static System.Version? ReadFileVersion()
        => System.Version.TryParse(typeof(BuildChannelInfo).Assembly
            .GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version, out System.Version? value)
            ? value
            : null;

    private static Elledex.Module.Win.Helpers.DevBuildData? ReadDevBuildData()
    {
        // Metadata is read from the entry assembly, not from this one. Without an entry assembly
        // the result is null.
        IEnumerable<AssemblyMetadataAttribute>? attributes = Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>();
        if (attributes is null)
        {
            return null;
        }

        Dictionary<string, string?> values = new(StringComparer.Ordinal);
        foreach (AssemblyMetadataAttribute attribute in attributes)
        {
            // TryAdd keeps the first value when a key repeats.
            _ = values.TryAdd(attribute.Key, attribute.Value);
        }

        // Only an exact, case-sensitive "dev" marks a dev build; any other value or a missing key
        // means no dev data.
        if (!values.TryGetValue("BuildChannel", out string? channel) || channel != "dev")
        {
            return null;
        }

        _ = values.TryGetValue("BuildBaseVersion", out string? baseVersion);
        _ = values.TryGetValue("BuildBranch", out string? branch);
        _ = values.TryGetValue("BuildNumber", out string? buildNumber);

        // NumberStyles.None accepts digits only, with no sign or whitespace. An unparsable or zero
        // build number becomes null, and then no "Build" part is shown.
        return new Elledex.Module.Win.Helpers.DevBuildData(baseVersion, int.TryParse(buildNumber, NumberStyles.None, CultureInfo.InvariantCulture, out int value) && value > 0 ? value : null, branch);
    }

    /// <summary>
    /// Zeitstempel der neuesten Elledex-DLL im Programmverzeichnis.
    /// </summary>
    private static DateTime? ReadBuildTime()
    {
        try
        {
            // The latest last-write time among the matching DLLs is used. No matches, an
            // IOException or denied access all give null, and the time part is then left out of
            // the texts.
            string[] files = Directory.GetFiles(AppContext.BaseDirectory, "Elledex*.dll");
            return files.Length == 0 ? null : files.Max(File.GetLastWriteTime);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Each value is computed once on first access and then kept for the life of the process, so
    /// later changes to files or attributes are not seen.
    /// </summary>
    private static readonly Lazy<System.Version?> fileVersion = new Lazy<System.Version?>(ReadFileVersion);

    private static readonly Lazy<DevBuildData?> devData = new Lazy<DevBuildData?>(ReadDevBuildData);

    private static readonly Lazy<DateTime?> buildTime = new Lazy<DateTime?>(ReadBuildTime);
}



/// <summary>Gemeinsame Entwicklungsdaten der Release-Build-Toolchain und des Moduls.</summary>
public sealed record DevBuildData(string? BaseVersion, int? BuildNumber, string? Branch);
