using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Elledex.Rx;

/// <summary>
/// A file that appeared or changed in a watched folder.
/// </summary>
public sealed class DroppedFile
{
    public DroppedFile(string fullPath, WatcherChangeTypes changeType)
    {
        FullPath = fullPath;
        Name = Path.GetFileName(fullPath);
        ChangeType = changeType;
    }

    /// <summary>The file name without folder.</summary>
    public string Name { get; }

    public string FullPath { get; }

    public WatcherChangeTypes ChangeType { get; }

    public override string ToString() => FullPath;
}

/// <summary>
/// Watches a folder (not its subfolders) and reports the files that are created, changed or
/// renamed in it as an observable sequence. Events arrive on a background thread; one write can
/// raise several events for the same file.
/// </summary>
public sealed class DroppedFileWatcher : IDisposable
{
    private readonly FileSystemWatcher _watcher;
    private readonly Subject<DroppedFile> _dropped = new();
    private readonly WatcherChangeTypes _changeTypes;
    private bool _disposed;

    /// <param name="path">The folder to watch; it must exist.</param>
    /// <param name="filter">File name filter, e.g. "*" or "*.msg".</param>
    /// <param name="changeTypes">The kinds of change that are reported (Created, Changed, Renamed).</param>
    public DroppedFileWatcher(string path, string filter, WatcherChangeTypes changeTypes)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        _changeTypes = changeTypes;
        _watcher = new FileSystemWatcher(path, string.IsNullOrEmpty(filter) ? "*" : filter)
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
        };
        _watcher.Created += OnFileEvent;
        _watcher.Changed += OnFileEvent;
        _watcher.Renamed += OnFileEvent;
        _watcher.Error += OnError;
    }

    /// <summary>The reported files; completes when the watcher is disposed.</summary>
    public IObservable<DroppedFile> Dropped => _dropped.AsObservable();

    public string Path => _watcher.Path;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _watcher.EnableRaisingEvents = true;
    }

    public void Stop()
    {
        if (_disposed) return;
        _watcher.EnableRaisingEvents = false;
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        if ((_changeTypes & e.ChangeType) == 0) return;
        // Folders appearing in the watched folder are no dropped files.
        if (Directory.Exists(e.FullPath)) return;
        _dropped.OnNext(new DroppedFile(e.FullPath, e.ChangeType));
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        // An overflowing buffer loses events but the watcher keeps running; anything else ends the
        // sequence with the error.
        if (e.GetException() is InternalBufferOverflowException) return;
        _watcher.EnableRaisingEvents = false;
        _dropped.OnError(e.GetException());
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _watcher.EnableRaisingEvents = false;
        _watcher.Created -= OnFileEvent;
        _watcher.Changed -= OnFileEvent;
        _watcher.Renamed -= OnFileEvent;
        _watcher.Error -= OnError;
        _watcher.Dispose();
        _dropped.OnCompleted();
        _dropped.Dispose();
    }
}
