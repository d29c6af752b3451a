using System.Threading.Tasks;
using System.Collections.Concurrent;
using Elledex.Extensions;

namespace Elledex.Module.Win.Preview;

/// <summary>What to preview: a file <paramref name="Path"/>, or in-memory <paramref name="Html"/>.</summary>
internal sealed record PreviewRequest(string Key, string Path, string? Html);

/// <summary>
/// Everything blocking on a <c>PreviewRequest</c>'s file system, off the UI thread: probing a
/// path whose server has stopped answering (which hangs <c>Exists</c> for the full SMB timeout),
/// and writing an in-memory preview to a file a preview handler can load.
/// </summary>
internal sealed class PreviewPathProbe
{
    // Hard deadline per preview: the longest a click may spend before being given up on.
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);

    // How long a share whose call outran its timeout is known-unreachable. The probe Task
    // outlives WaitAsync timing out, so without this every further click would queue another
    // blocking Exists behind it.
    private static readonly TimeSpan UnreachableTtl = TimeSpan.FromSeconds(30);

    private readonly ConcurrentDictionary<string, DateTime> _unreachableUntil = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Task<bool>> _inFlight = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the file system holding <paramref name="path"/> answers within the deadline;
    /// always <see langword="true"/> for an empty path.
    /// </summary>
    public async Task<bool> IsResponsiveAsync(string path, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path))
            return true;

        // The same key is used for the in-flight and unreachable entries, so all paths under one
        // root share a single verdict.
        var root = GetProbeKey(path);

        // One probe per root: repeated clicks join the pending probe instead of
        // queueing another blocking Exists behind the one already hung on that server.
        if (_unreachableUntil.TryGetValue(root, out var until) && until > DateTime.UtcNow)
            return false;

        // GetOrAdd may call the factory more than once under a race; only one task is stored, but
        // a discarded probe still runs its Exists.
        var probe = _inFlight.GetOrAdd(root, _ => StartProbe(root, path));

        try
        {
            // Only the wait ends at the deadline; the probe keeps running and is removed by its
            // own continuation.
            await probe.WaitAsync(ProbeTimeout, ct);
            // A finished probe counts as responsive whether or not the file exists; missing files
            // are handled later by the caller.
            return true;
        }
        catch (TimeoutException)
        {
            // The timeout is logged only when the root was not already marked, so one hung server
            // writes one entry per 30 s window.
            var wasUnreachable = _unreachableUntil.TryGetValue(root, out var known) && known > DateTime.UtcNow;

            // A probe that finishes later clears this mark again through its continuation.
            _unreachableUntil[root] = DateTime.UtcNow + UnreachableTtl;

            if (!wasUnreachable)
                LogTimeout(path);

            return false;
        }
    }

    /// <summary>
    /// Deliver <paramref name="request"/>: pass the path through, or write its in-memory
    /// <c>Html</c> out as a temporary <c>.html</c> a preview handler can load — bounded by
    /// the same deadline and off the UI thread.
    /// </summary>
    public async Task<PreviewResult> PrepareAsync(PreviewRequest request, CancellationToken ct)
    {
        if (request.Html is null)
        {
            // Nothing in memory: pass the path through along with whether its file system answers
            var path = request.Path;
            // Cancellation of the token propagates out as OperationCanceledException.
            var responsive = await IsResponsiveAsync(request.Path, ct);

            return new(request.Key, path, responsive, false);
        }

        var write = Task.Run(() =>
        {
            // A fresh GUID name, so concurrent previews never share or overwrite a temp file.
            var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.html");

            try
            {
                File.WriteAllText(path, request.Html);
            }
            catch
            {
                // Don't leave a partly written file behind
                DeleteNow(path);
                throw;
            }

            return path;
        });

        try
        {
            // On success the caller owns the temp file and should remove it through
            // DeleteInBackground.
            var path = await write.WaitAsync(ProbeTimeout, ct);

            return new(request.Key, path, true, IsTemp: true);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            // Abandoned write that lands late would leak the file; the path is no longer in reach
            _ = write.ContinueWith(
                t => { if (t.Status == TaskStatus.RanToCompletion) DeleteWithRetryAsync(t.Result); },
                TaskScheduler.Default);

            if (ex is OperationCanceledException) throw; // Caller abandoned the preview; not a missing responsive resource
            LogTimeout(extension: ".html", kind: "Temp-Ordner");

            // An empty path with Responsive false is what the caller treats as not available.
            return new(request.Key, Path: string.Empty, Responsive: false, IsTemp: false);
        }
        catch (Exception ex)
        {
            // Any other write failure is recorded and reported as responsive with no file.
            ex.Save("");

            // A temp-file write only fails locally: opening the local temp copy responds, while
            // the other branch just reports "not available".
            return new(request.Key, string.Empty, true, IsTemp: false);
        }
    }

    /// <summary>
    /// Best-effort removal of a preview's temporary file once its handler has closed. A file that
    /// refuses deletion — a stray reader, a scanner's lock — is retried a few times.
    /// </summary>
    public static void DeleteInBackground(string path)
    {
        if (!string.IsNullOrEmpty(path))
            DeleteWithRetryAsync(path);
    }

    // Ceiling of the retry ladder; after that the file is left for the OS temp cleanup
    private static async Task DeleteWithRetryAsync(string path)
    {
        // At most five tries, one second apart, so roughly five seconds before giving up.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            await Task.Run(() => DeleteNow(path)).ConfigureAwait(false);

            if (!File.Exists(path))
                return;

            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        }
    }

    private static void DeleteNow(string path)
    {
        try { File.Delete(path); }
        catch { }
    }

    private static void LogTimeout(string path)
        => LogTimeout(extension: Path.GetExtension(path), kind: GetLocationKind(path));

    private static void LogTimeout(string extension, string kind)
    {
        // Keeps only the transport-relevant shape; the file name stays out of the log
        try { new TimeoutException($"Vorschau: Prüfung der Datei lief in den Timeout (Endung '{extension}', Ort: {kind})").Save("", false, true); }
        catch { }
    }

    private static string GetLocationKind(string path)
    {
        // Any UNC path counts as a share, including administrative shares.
        if (path.StartsWith(@"\\"))
            return "Netzfreigabe";

        if (path.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
            return "Temp-Ordner";

        // For "C:\dir\a.pdf" the root "C:\" becomes "C:", logged as "Laufwerk C:".
        var root = Path.GetPathRoot(path)?.TrimEnd('\\');

        return string.IsNullOrEmpty(root) ? "unbekannt" : $"Laufwerk {root}";
    }

    private Task<bool> StartProbe(string root, string path)
    {
        var probe = Task.Run(() => File.Exists(path));

        // Inside the factory, not after the await: a probe the deadline abandoned must not
        // stay in flight, or every later click from that share joins the hung operation
        _ = probe.ContinueWith(t =>
        {
            // Both entries are cleared once Exists returns, so a server that answers again is
            // probed afresh on the next click.
            _inFlight.TryRemove(root, out _);
            _unreachableUntil.TryRemove(root, out _);
        }, TaskScheduler.Default);

        return probe;
    }

    /// <summary>
    /// What to name the missing location in the user's notification: a share's server part for
    /// a UNC path, otherwise the file name. Best effort — an unusable path gives an empty name.
    /// </summary>
    public static string GetDisplayName(string path)
    {
        try
        {
            // The DriveInfo.VolumeLabel route would cost a synchronous SMB round trip to
            // the very server whose timeout we probe
            var root = Path.GetPathRoot(path) ?? string.Empty;

            // For "\\srv\share\a.pdf" this yields "\\srv"; shares ending in '$' fall through to
            // the file name.
            if (root.StartsWith(@"\\") && !root.TrimEnd('\\').EndsWith('$'))
                return @"\\" + root.Split('\\', StringSplitOptions.RemoveEmptyEntries)[0];

            return Path.GetFileName(path);
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    // Key for the unreachable/in-flight caches: the share root of a UNC path, otherwise the
    // file's directory (or its root); the path itself when it cannot be parsed.
    private static string GetProbeKey(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path) ?? string.Empty;

            // For "\\srv\share\x\a.pdf" the key is "\\srv\share"; for "D:\docs\a.pdf" it is
            // "D:\docs".
            return root.StartsWith(@"\\") ? root : Path.GetDirectoryName(path) ?? root;
        }
        catch (Exception)
        {
            return path;
        }
    }
}

/// <summary>What <see cref="PreviewPathProbe.PrepareAsync"/> delivers; <paramref name="Key"/> echoes the request.</summary>
internal sealed record PreviewResult(string Key, string Path, bool Responsive, bool IsTemp);
