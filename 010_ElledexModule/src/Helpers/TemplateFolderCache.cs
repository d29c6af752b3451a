/*
 * Scans a template folder tree on a thread-pool task and exposes the result as immutable,
 * path-sorted snapshots that callers read without locking. StartLoading or Reload cancel any older
 * run and bump a generation number under the lock. Load resolves the root, Traverse walks the tree
 * depth-first, and Publish replaces the snapshot only if its generation is still current, then
 * raises Changed. Partial results go out as Loading snapshots while the walk runs, and the final
 * one as Loaded or Failed. A Failed state, together with the failure time and kind, decides when
 * StartLoading may start a new run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.Config;


namespace Elledex.Module.Helpers {

    /// <summary>Eine Datei im Vorlagenordner.</summary>
    public sealed record TemplateFile(string FullName, string Name, string DirectoryName);


    public sealed record TemplateSnapshot(IReadOnlyList<TemplateFolder> Folders, IReadOnlyList<TemplateFile> Files, TemplateCacheState State) {
        public static TemplateSnapshot Empty { get; } = new TemplateSnapshot([], [], TemplateCacheState.NotLoaded);
    }


    /// <summary>
    /// Vorlagen-Dateiliste. Alle Aufrufstellen teilen sich eine Instanz, die erste startet den Lauf.
    ///
    /// Laeuft außerhalb des reaktiven Ereignissystems, deshalb immer als neuen Snapshot publizieren,
    /// weder listenerseitig noch in diesem Cache verändern.
    ///
    /// Zwischenstände werden in wachsenden Abständen (bis zwei Sekunden) veröffentlicht, damit unter Last
    /// nicht zu oft aktualisiert wird.
    /// </summary>
    public sealed class TemplateFolderCache {

        /// <summary>
        /// Subfolders are listed only for folders whose depth is below this, so with the root at
        /// depth 0 the deepest folders read are at depth 20.
        /// </summary>
        public const int MaxDepth = 20;
        /// <summary>
        /// The root counts too; once the limit is reached, the walk stops after the current folder
        /// and the truncation is logged.
        /// </summary>
        public const int MaxFolders = 20000;

        private static readonly TimeSpan MaxPublishInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Files whose full path the ContainsAny check matches against these parts are left out of
        /// the file list.
        /// </summary>
        private static readonly string[] FilteredFileNameParts = ["~", "~$", ".db"];

        private readonly Func<string> rootProvider;
        private readonly string filePattern;
        private readonly Func<string, bool> isExcluded;
        /// <summary>
        /// Wait before a retry after an IO failure, that is a missing root or an exception during
        /// the load; default 30 seconds.
        /// </summary>
        private readonly TimeSpan retryDelay;
        /// <summary>
        /// First gap between intermediate publishes; Traverse doubles it after each publish, up to
        /// MaxPublishInterval.
        /// </summary>
        private readonly TimeSpan publishInterval;
        /// <summary>
        /// Wait before a retry after a failure that was not IO, such as a blank root path; default
        /// 2 seconds.
        /// </summary>
        private readonly TimeSpan noIoRetryDelay;
        private CancellationTokenSource? cancellation;
        private Task? loadTask;
        /// <summary>
        /// Incremented for each started run; Publish drops results whose run number no longer
        /// matches, so a replaced run cannot overwrite a newer snapshot.
        /// </summary>
        private int generation;
        private DateTime lastFailureUtc;
        private bool lastFailureWasIo;
        /// <summary>
        /// Guards cancellation, loadTask, generation, the failure fields and every write to
        /// snapshot.
        /// </summary>
        private readonly Lock sync = new();
        /// <summary>
        /// Volatile so the Snapshot property can read the latest published instance from any thread
        /// without taking the lock.
        /// </summary>
        private volatile TemplateSnapshot snapshot = TemplateSnapshot.Empty;

        /// <summary>
        /// Raised on the loading task's thread, not the caller's, after every published snapshot,
        /// intermediate ones included.
        /// </summary>
        public event EventHandler? Changed;



        public TemplateSnapshot Snapshot => snapshot;


        public TemplateFolderCache(Func<string> rootProvider, string filePattern, Func<string, bool>? isExcluded = null, TimeSpan? retryDelay = null, TimeSpan? publishInterval = null, TimeSpan? noIoRetryDelay = null) {
            this.rootProvider = rootProvider ?? throw new ArgumentNullException(nameof(rootProvider));
            this.filePattern = filePattern ?? throw new ArgumentNullException(nameof(filePattern));
            // Without a filter, nothing is excluded.
            this.isExcluded = isExcluded ?? ((_) => false);
            this.retryDelay = retryDelay ?? TimeSpan.FromSeconds(30);
            this.publishInterval = publishInterval ?? TimeSpan.FromMilliseconds(250);
            this.noIoRetryDelay = noIoRetryDelay ?? TimeSpan.FromSeconds(2);
        }



        /// <summary>
        /// Starts a run only if none was ever started, or if the last one failed and its retry
        /// delay has passed; otherwise it returns the existing task, which may already be complete.
        /// Example: an IO failure 10 seconds ago with the default 30-second delay returns the old
        /// task unchanged.
        /// </summary>
        public Task StartLoading() {
            lock (sync) {
                if (loadTask == null || ShouldRetry())
                    StartLoadCore();
                return loadTask!;
            }
        }


        /// <summary>
        /// Always cancels the current run and starts a fresh one, whatever the state or retry
        /// delay.
        /// </summary>
        public Task Reload() {
            lock (sync) {
                StartLoadCore();
                return loadTask!;
            }
        }


        /// <summary>
        /// Example: a failure from a missing root directory waits retryDelay, while one from a
        /// blank root path waits noIoRetryDelay.
        /// </summary>
        private bool ShouldRetry() => snapshot.State == TemplateCacheState.Failed && (DateTime.UtcNow - lastFailureUtc) >= (lastFailureWasIo ? retryDelay : noIoRetryDelay);

        /// <summary>
        /// Callers must hold sync, so the generation increment and the swap of token and task
        /// happen together.
        /// </summary>
        private void StartLoadCore() {
            //Frueheren Lauf abbrechen, bevor er ersetzt wird
            cancellation?.Cancel();
            cancellation?.Dispose();
            cancellation = new CancellationTokenSource();
            int currentGeneration = ++generation;
            CancellationToken token = cancellation.Token;
            // Keeps the previous folders and files visible while the new run is marked as loading.
            snapshot = snapshot with { State = TemplateCacheState.Loading };
            loadTask = Task.Run(() => Load(currentGeneration, token));
        }




        /// <summary>
        /// A blank or unresolvable root gives Failed without the IO flag; a missing directory or
        /// any exception gives Failed with it.
        /// </summary>
        private void Load(int loadGeneration, CancellationToken token) {
            List<TemplateFolder> folders = [];
            List<TemplateFile> files = [];
            TemplateCacheState finalState = TemplateCacheState.Loaded;
            bool ioFailure = false;
            try {
                string? root = GetRoot();
                if (string.IsNullOrWhiteSpace(root))
                    finalState = TemplateCacheState.Failed;
                else if (!Directory.Exists(root)) {
                    finalState = TemplateCacheState.Failed;
                    ioFailure = true;
                }
                else
                    Traverse(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), loadGeneration, folders, files, token);
            }
            catch (OperationCanceledException) {
                // A cancelled run publishes nothing; the run that cancelled it now owns the
                // snapshot.
                return;
            }
            catch (Exception ex) {
                finalState = TemplateCacheState.Failed;
                ioFailure = true;
                ex.Save("Vorlagenordner konnten nicht gelesen werden");
            }
            // After an exception, the lists may still hold what Traverse collected before it, and
            // those entries are published with the Failed state.
            Publish(loadGeneration, folders, files, finalState, ioFailure);
        }


        /// <summary>
        /// A throwing provider is logged and treated like a blank root.
        /// </summary>
        private string? GetRoot() {
            try { return rootProvider(); }
            catch (Exception ex) { ex.Save("Vorlagenordner: Wurzelordner nicht ermittelbar", false, true); return null; }
        }


        /// <summary>
        /// Walks depth-first with an explicit stack instead of recursion. An excluded root returns
        /// at once, and Load then publishes an empty Loaded snapshot.
        /// </summary>
        private void Traverse(string root, int loadGeneration, List<TemplateFolder> folders, List<TemplateFile> files, CancellationToken token) {
            if (isExcluded(root)) return;
            // A zero AttributesToSkip also lists hidden and system entries, which the default
            // options skip; inaccessible entries are ignored instead of throwing.
            EnumerationOptions opts = new() {
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                AttributesToSkip = (FileAttributes)0, // wichtig: Reparse-Tags werden gemeldet statt weggelassen
                MatchType = MatchType.Win32,
            };
            DirectoryInfo di = new(root);
            folders.Add(new TemplateFolder(di.FullName, di.Name, di.Parent?.FullName));
            Stack<(DirectoryInfo Dir, int Depth)> stack = new();
            stack.Push((di, 0));
            long lastPublish = Stopwatch.GetTimestamp();
            TimeSpan interval = publishInterval;//Erst kurz, dann immer länger bis MaxPublishInterval.
            //Fehler pro Ordner abfangen, damit ein nicht lesbarer Ordner nicht den ganzen Lauf abbricht.
            Exception? firstFailure = null; int failures = 0;
            bool truncated = false;
            // Truncation ends the loop after the current folder; folders already pushed stay in
            // the list, but their files are not read.
            while (stack.Count > 0 && !truncated) {
                // Checked outside the try, so cancellation leaves Traverse and Load returns
                // without publishing.
                token.ThrowIfCancellationRequested();
                (DirectoryInfo dir, int depth) = stack.Pop();
                try {
                    foreach (FileInfo f in dir.EnumerateFiles(filePattern, opts))
                        if (!f.FullName.ContainsAny(FilteredFileNameParts))
                            files.Add(new TemplateFile(f.FullName, f.Name, dir.FullName));
                    // Files are read at every depth, but subfolders are listed only below
                    // MaxDepth.
                    if (depth < MaxDepth)
                        foreach (DirectoryInfo sub in dir.EnumerateDirectories("*", opts)) {
                            if (isExcluded(sub.FullName)) continue;
                            // Skips links that point back to this folder or an ancestor, which
                            // would otherwise be walked again until MaxDepth.
                            if (IsLinkCycle(sub, dir.FullName)) continue;
                            if (folders.Count >= MaxFolders) { truncated = true; break; }
                            folders.Add(new TemplateFolder(sub.FullName, sub.Name, dir.FullName));
                            stack.Push((sub, depth + 1));
                        }
                }
                catch (Exception ex) when (ex is not OperationCanceledException) {
                    firstFailure ??= ex; failures++;
                    //Ordner wird übersprungen, bereits gelesene Einträge bleiben. Fehler wird am Ende geloggt.
                }
                //Da Traverse asynchron läuft, werden zwischendurch Zwischenstände veröffentlicht, bevor es am Ende aktualisiert wird.
                if (Stopwatch.GetElapsedTime(lastPublish) >= interval) {
                    // A Loading snapshot never touches the failure fields, so the IO flag does not
                    // matter here.
                    Publish(loadGeneration, folders, files, TemplateCacheState.Loading, ioFailure: false);
                    lastPublish = Stopwatch.GetTimestamp();
                    // Example with the default 250 ms: gaps grow to 250, 500, 1000 and 2000 ms,
                    // then stay at 2000. The check only runs after a folder is done, so one slow
                    // folder can stretch a gap.
                    interval = TimeSpan.FromTicks(Math.Min(interval.Ticks * 2, MaxPublishInterval.Ticks));
                }
            }
            if (firstFailure != null) firstFailure.Save($"Vorlagenordner: {failures} Ordner nicht lesbar, erster Fehler");
            if (truncated) new InvalidOperationException($"Mehr als {MaxFolders} Ordner im Vorlagenordner, weitere werden nicht gelesen.").Save("Vorlagenordner", false, true);

        }


        /// <summary>Erkennt symbolische Links, die auf den Elternordner oder einen seiner Vorfahren zeigen.</summary>
        private static bool IsLinkCycle(DirectoryInfo sub, string parentPath) {
            // A folder without the reparse-point attribute is not a link and cannot form a cycle.
            if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) return false;
            try {
                string? target = sub.ResolveLinkTarget(returnFinalTarget: true)?.FullName;
                if (target == null) return false;
                target = Path.TrimEndingDirectorySeparator(target);
                // A cycle exists when the parent equals the final target or lies under it; the
                // separator check prevents prefix-only matches. Example: target C:\T with parent
                // C:\T\A is a cycle, but target C:\T\A with parent C:\T\AB is not.
                return parentPath.StartsWith(target, StringComparison.OrdinalIgnoreCase)
                       && (parentPath.Length == target.Length || parentPath[target.Length] == Path.DirectorySeparatorChar);
            }
            //Nicht auflösbarer Link wird übersprungen
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
        }


        /// <summary>
        /// Sorting copies the lists into new collections before the lock is taken, so the walk can
        /// keep adding to its own lists while the snapshot stays fixed.
        /// </summary>
        private void Publish(int loadGeneration, List<TemplateFolder> folders, List<TemplateFile> files, TemplateCacheState state, bool ioFailure) {
            //Ausgabe pfadsortiert
            TemplateSnapshot next = new TemplateSnapshot([.. folders.OrderBy(f => f.FullName)], [.. files.OrderBy(f => f.FullName)], state);
            lock (sync) {
                if (loadGeneration != generation) return; // ueberholt, Token reicht nicht bei einem bereits durchlaufenden Publish
                snapshot = next;
                // Only Failed snapshots update the failure time and kind that ShouldRetry reads.
                if (state == TemplateCacheState.Failed) {
                    lastFailureUtc = DateTime.UtcNow;
                    lastFailureWasIo = ioFailure;
                }
            }
            // Raised after the lock is released, so handlers run while sync is free and may call
            // StartLoading or Reload.
            RaiseChanged();
        }

        private void RaiseChanged() {
            // Copying the invocation list lets each handler be called on its own, so one throwing
            // handler does not stop the rest.
            Delegate[]? handlers = Changed?.GetInvocationList();
            if (handlers == null) return;//Jeden Handler einzeln aufrufen, Fehler werden geloggt
            foreach (EventHandler handler in handlers.Cast<EventHandler>()) {
                try { handler(this, EventArgs.Empty); }
                catch (Exception ex) { ex.Save("Vorlagenordner: Fehler in einem Changed-Handler"); }
            }
        }
    }
}
