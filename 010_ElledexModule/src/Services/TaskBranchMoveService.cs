using System.Threading.Tasks;
using System.Diagnostics;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Services.BranchMoveLog;
using Elledex.Xpo.Persistent;
using System.Linq.Expressions;
using DevExpress.Data.Filtering;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.Services;

public class TaskBranchMoveService : ITaskBranchMoveService {
    private IApplicationProvider applicationProvider;
    private IMessagingService messagingService;
    private IProgressViewFactory progressViewFactory;
    private IBranchMoveLogFolders logFolders;
    private const string MessageCaption = "Bereich ändern";

    private int running;

    public TaskBranchMoveService(
        IApplicationProvider applicationProvider,
        IMessagingService messagingService,
        IProgressViewFactory progressViewFactory,
        IBranchMoveLogFolders logFolders) {

        this.applicationProvider = applicationProvider;
        this.messagingService = messagingService;
        this.progressViewFactory = progressViewFactory;
        this.logFolders = logFolders;
        ProgressInterval = TimeSpan.FromMilliseconds(10);
    }

    /// <summary>
    /// Mindestabstand zwischen zwei Fortschrittsmeldungen innerhalb derselben Phase.
    /// </summary>
    public TimeSpan ProgressInterval { get; init; }

    /// <summary>
    /// Verschiebt die Vorgänge in den Bereich und Root-Pfad der angegebenen Pfad-Konfiguration.
    /// </summary>
    public Task<TaskBranchMoveResult> MoveAsync(IEnumerable<Guid> taskOids, DocumentPathConfig target)
        => MoveAsync(taskOids, target.Branch, target.RootPath);

    /// <summary>Gibt an, ob gerade ein "Bereich ändern"-Lauf aktiv ist.</summary>
    public bool IsRunning => Volatile.Read(ref running) == 1;

    /// <summary>Wird ausgelöst, wenn sich <see cref="IsRunning"/> ändert.</summary>
    public event EventHandler? IsRunningChanged;

    /// <summary>
    /// Kopiert die Dateien der Vorgänge in den neuen Root-Pfad, setzt den Bereich auf
    /// <paramref name="newBranch"/> (Standard-Bereich wenn null) und speichert je Vorgang atomar
    /// (Speichern oder Rückgängig).
    /// </summary>
    public async Task<TaskBranchMoveResult> MoveAsync(IEnumerable<Guid> taskOids, Branch? newBranch, string? newRootPath) {
        // Nicht in den Lauf ziehen (der Bereich wird im Lauf-ObjectSpace neu geladen).
        var newBranchOid = newBranch?.Oid;
        var newBranchName = newBranch?.Name;

        // Atomar prüfen und setzen: es darf immer nur ein Lauf gleichzeitig aktiv sein.
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0) {
            messagingService.ShowInfoBox(
                "Es läuft bereits ein Lauf von \"Bereich ändern\". Bitte warten, bis er abgeschlossen ist.",
                MessageCaption);
            // A second caller gets a result with the first flag set and all counts at zero.
            // IsRunningChanged is not raised here because the state has not changed.
            return new TaskBranchMoveResult(true, 0, [], 0, 0);
        }
        RaiseIsRunningChanged();

        try {
            return await MoveCoreAsync(taskOids, newBranchOid, newBranchName, newRootPath);
        } finally {
            // The reset sits in finally so the flag is released even when MoveCoreAsync throws.
            // Without it, every later call would be refused as already running.
            Volatile.Write(ref running, 0);
            RaiseIsRunningChanged();
        }
    }

    /// <summary>
    /// Feuert <see cref="IsRunningChanged"/>, ohne dass eine Ausnahme eines Abonnenten den Aufrufer erreicht.
    /// </summary>
    private void RaiseIsRunningChanged() {
        try {
            IsRunningChanged?.Invoke(this, EventArgs.Empty);
        } catch {
            // Fehler der Abonnenten werden ignoriert.
        }
    }

    private async Task<TaskBranchMoveResult> MoveCoreAsync(IEnumerable<Guid> taskOids, int? newBranchOid, string? newBranchName, string? newRootPath) {
        var canSeePaths = PathDisclosure.CanSeePaths(applicationProvider.Application);

        // Die OIDs in ein Array uebernehmen: sie werden mehrfach durchlaufen und der Fortschritt
        // zaehlt die Vorgaenge gegen die Gesamtzahl.
        Guid[] oids = taskOids as Guid[] ?? [.. taskOids]; //inspected ToArray is ok here.

        var writeDenyCriteria = GetWriteDenyCriteria();

        // Berechtigung pruefen, bevor der Fortschrittsdialog geoeffnet wird.
        if (!CanChangeBranch(oids, newBranchOid, writeDenyCriteria)) {
            messagingService.ShowInfoBox(
                $"Sie dürfen Vorgänge nicht im Bereich {(newBranchName.IsEmptyOrWhiteSpace() ? "ohne Bereich" : $"'{newBranchName}'")} speichern. Es wurde nichts geändert.",
                MessageCaption);
            return new TaskBranchMoveResult(true, 0, [], 0, 0);
        }

        using var progress = progressViewFactory.Create();

        progress.Report(new ProgressInfo(0, 0, "Pfad wird geprüft ..."));

        if (!await IsRootPathAvailableAsync(newRootPath)) {
            // The progress view is closed before the info box is shown so the dialog does not stay
            // open behind the message.
            progress.Dispose();
            messagingService.ShowInfoBox(
                $"Der Pfad '{PathDisclosure.MaskRootPath(newRootPath!, canSeePaths)}' ist nicht verfügbar. Es wurde nichts geändert.",
                MessageCaption);
            return new TaskBranchMoveResult(true, 0, [], 0, 0);
        }

        // Root-Pfade nachladen, damit die Pfade der Bereiche aktuell sind.
        FilePathOptions.LoadRootPathSettings(applicationProvider.Application);
        // The trailing backslash is required for the prefix comparison and the substring cut in
        // CopyFiles.
        newRootPath = newRootPath.EnsureEndsWith(@"\");

        int changed = 0;
        int movedFiles = 0;
        int failureLogLines = 0;
        var failures = new List<TaskMoveFailure>();

        // Memo der Verfuegbarkeit je altem Root-Pfad, gilt fuer den ganzen Lauf.
        var rootPathAvailability = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        using var log = new BranchMoveLogWriter(logFolders.LocalFolder);
        var fileProgress = new FileProgressReporter(progress, ProgressInterval);

        // The per-task loop runs off the calling thread. Its object space is created inside the
        // lambda, so every object it loads belongs to this one space.
        await System.Threading.Tasks.Task.Run(() => {
            using var os = applicationProvider.Application.CreateObjectSpace(typeof(Task));
            int n = 0;
            foreach (var taskOid in oids) {

                string? subject = null;
                string? oiTaskId = null;
                try {
                    // The target branch is looked up by key in the run's own object space. This
                    // keeps the comparison with task.Branch and the assignment inside the same
                    // space.
                    var newBranch = newBranchOid.HasValue ? os.GetObjectByKey<Branch>(newBranchOid) : null;
                    var task = os.GetObjectByKey<Task>(taskOid);
                    subject = task?.Subject;
                    oiTaskId = task?.OITaskID;

                    // n counts every OID, including missing or unchanged tasks, so the progress
                    // always reaches oids.Length.
                    progress.Report(new ProgressInfo(++n, oids.Length, $"Vorgang {n} von {oids.Length}: {subject}"));
                    fileProgress.BeginTask(n, oids.Length, subject);

                    // Tasks that are missing, or already in the target branch, are skipped without
                    // counting as changed or failed.
                    if (task == null || task.Branch == newBranch) {
                        continue;
                    }

                    // Den Root-Pfad lesen, BEVOR der neue Bereich gesetzt wird.
                    var oldRootPath = GetRootPath(task.Branch);

                    // After this call task.Branch is the new branch, and GetRootPath would return
                    // the new root. That is why oldRootPath is read on the line before.
                    task.SetBranchKeepIndexes(newBranch);

                    // Der Vorgang muss im neuen Bereich gespeichert werden duerfen.
                    if (!CanWriteTask(task, writeDenyCriteria)) {
                        throw new UnauthorizedAccessException(
                            $"Der Benutzer darf diesen Vorgang im neuen Bereich nicht speichern (Berechtigung). Der Vorgang wurde nicht geändert.");
                    }

                    // Files are copied and the documents are repointed before the commit. The
                    // originals are deleted only inside CommitWithFileMoves, once the outcome is
                    // known.
                    var moves = CopyFiles(task, oldRootPath, newRootPath!, log, fileProgress.Report, rootPathAvailability);
                    CommitWithFileMoves(os, moves, fileProgress.Report);
                    // This is also reached when the commit threw but GetCommitState proved that
                    // all targets were saved, because CommitWithFileMoves then returns normally.
                    ++changed;
                    movedFiles += moves.Count;

                } catch (Exception ex) {
                    // The rollback discards the branch change and any document paths already set,
                    // so a failed task stays unchanged in the database.
                    TryRollback(os);
                    failures.Add(new TaskMoveFailure(taskOid, subject, PathDisclosure.MaskText(ex.Message, canSeePaths)));

                    // Log lines written for task failures are counted separately. The remaining
                    // lines are file-level skips. For example, 5 lines with 2 failure lines means
                    // 3 files reported as not moved.
                    int logLinesBefore = log.Count;
                    WriteFailureLog(log, taskOid, oiTaskId, subject, newBranchName, ex);
                    failureLogLines += log.Count - logLinesBefore;
                }
            }

            // The writer is closed before its file is moved to the central folder.
            log.Dispose();
            BranchMoveLogMover.MoveFile(log.FilePath, logFolders.CentralFolder);
        });

        progress.Dispose();

        // log.Count minus the failure lines gives the number of individually logged files that
        // were not moved.
        messagingService.ShowInfoBox(BuildSummary(oids.Length, newBranchName, changed, movedFiles, failures, log.Count - failureLogLines), MessageCaption);

        return new TaskBranchMoveResult(false, changed, failures, log.Count - failureLogLines, movedFiles);
    }

    /// <summary>Zeigt auch, wenn nichts passiert ist, wie die Aktion ausgegangen ist.</summary>
    private static string BuildSummary(int taskCount, string? newBranchName, int changed, int movedFiles, IReadOnlyList<TaskMoveFailure> failures, int skippedFiles) {
        // Two line breaks put an empty line between the paragraphs of the message.
        var NL = Environment.NewLine + Environment.NewLine;

        string? fileInfo = movedFiles > 0 ? $"{Plural(movedFiles, "Datei", "Dateien")} verschoben" : null;

        string summary;
        // The specific wording with the target is used only when exactly one task was requested
        // and changed without failures.
        if (failures.Count == 0 && taskCount == 1 && changed == 1) {
            // Ein einzelner Vorgang: mit expliziter Zielangabe.
            var where = newBranchName.IsEmptyOrWhiteSpace() ? "in den Standard-Root-Pfad (ohne Bereich)" : $"in den Bereich '{newBranchName}'";
            summary = $"Der Vorgang wurde {where} verschoben{(movedFiles > 0 ? $" ({Plural(movedFiles, "Datei", "Dateien")})" : "")}.";
        } else {
            string info = Plural(changed, "Vorgang", "Vorgänge") + " geändert" + (fileInfo != null ? $", {fileInfo}" : "");
            summary = failures.Count == 0 ? $"Bereichsänderung abgeschlossen.{NL}{info}." : $"Bereichsänderung mit Fehlern abgeschlossen.{NL}{info}, {Plural(failures.Count, "Vorgang", "Vorgänge")} nicht geändert (unverändert geblieben).";
        }

        if (failures.Count > 0)
            summary += $"{NL}Die Gründe stehen im Protokoll (Bereich ändern > Protokoll anzeigen).";

        // Nicht verschobene Dateien sind protokolliert.
        if (skippedFiles > 0)
            summary += $"{NL}{(skippedFiles == 1 ? "1 Datei konnte nicht verschoben werden und steht" : $"{skippedFiles} Dateien konnten nicht verschoben werden und stehen")} im Protokoll (Bereich ändern > Protokoll anzeigen).";

        return summary;
    }

    private static string Plural(int count, string singular, string plural) => $"{count} {(count == 1 ? singular : plural)}";

    private static void TryRollback(IObjectSpace os) {
        try {
            os.Rollback(false);
        } catch {
            // Rollback nach einem fehlgeschlagenen Commit ist Best-Effort.
        }
    }

    /// <summary>Override-Punkt für Tests.</summary>
    protected virtual void CommitChanges(IObjectSpace os) => os.CommitChanges();

    /// <summary>Override-Punkt für Tests – liest ohne die Berechtigungsschicht.</summary>
    protected virtual IObjectSpace CreateUnsecuredObjectSpace() => applicationProvider.Application.CreateUnsecuredObjectSpace();

    /// <summary>
    /// Darf der Benutzer den Bereich der Vorgaenge aendern? Ohne Security-Strategie immer true.
    /// Geprueft wird die Schreibberechtigung auf den Bereich sowie der erste Vorgang, der tatsaechlich
    /// einen neuen Bereich erhaelt. Verwendet einen eigenen ObjectSpace.
    /// </summary>
    private bool CanChangeBranch(IReadOnlyList<Guid> taskOids, int? newBranchOid, IReadOnlyList<CriteriaOperator> writeDenyCriteria) {
        var security = applicationProvider.Application.GetSecurityStrategy();

        if (security == null) {
            return true;
        }

        using var os = applicationProvider.Application.CreateObjectSpace(typeof(Task));
        // This is a member-level write check on Task.Branch with no concrete object. Without it
        // the user cannot change the branch of any task.
        if (!security.IsGranted(new PermissionRequest(os, typeof(Task), SecurityOperations.Write, null, nameof(Task.Branch)))) {
            return false;
        }

        var newBranch = newBranchOid.HasValue ? os.GetObjectByKey<Branch>(newBranchOid) : null;

        // Nur der erste Vorgang, der tatsaechlich einen neuen Bereich erhaelt, wird hier geprueft;
        // die uebrigen prueft der Lauf selbst ueber CanWriteTask.
        foreach (var taskOid in taskOids) {
            var task = os.GetObjectByKey<Task>(taskOid);
            if (task != null && task.Branch != newBranch) {
                task.SetBranchKeepIndexes(newBranch);
                // The new branch is set on the copy in this separate object space so the object
                // permission is evaluated against the state the task would have after the move.
                return CanWriteTask(task, writeDenyCriteria);
            }
        }

        return true;
    }

    /// <summary>
    /// Prüft die "Write"-Berechtigung auf einen konkreten Vorgang (nach dem
    /// Bereichs-SetBranchKeepIndexes), auch gegen die übergebenen Criteria.
    /// </summary>
    private bool CanWriteTask(Task task, IReadOnlyList<CriteriaOperator> writeDenyCriteria) {
        var security = applicationProvider.Application.GetSecurityStrategy();

        if (security == null) {
            return true;
        }

        var os = XPObjectSpace.FindObjectSpaceByObject(task);
        if (!security.IsGranted(new PermissionRequest(os, typeof(Task), SecurityOperations.Write, task, null))) {
            return false;
        }

        // A task that matches any listed criterion is refused. A null result from
        // IsObjectFitForCriteria counts as no match.
        return !writeDenyCriteria.Any(x => os.IsObjectFitForCriteria(task, x) == true);
    }

    /// <summary>
    /// Die Criteria der Objekt-Berechtigungen aller Rollen des Benutzers auf <see cref="Task"/>
    /// mit gesetztem WriteState -- leer ohne Benutzer.
    /// </summary>
    private IReadOnlyList<CriteriaOperator> GetWriteDenyCriteria() {
        // Without a PermissionPolicyUser the list is empty, so CanWriteTask relies only on
        // IsGranted.
        if (applicationProvider.Application.GetSecurityStrategy()?.User is not PermissionPolicyUser user) {
            return [];
        }

        return user.Roles
            .SelectMany(role => role.TypePermissions.Where(x => x.TargetType == typeof(Task)))
            .SelectMany(x => x.ObjectPermissions)
            .Where(x => x.WriteState == SecurityPermissionState.Deny && x.Criteria.IsNotEmptyOrWhiteSpace())
            .Select(x => CriteriaOperator.Parse(x.Criteria))
            .ToList();
    }

    /// <summary> Prüft die "Write"-Berechtigung auf ein Dokument (ohne Security-Strategie immer true). </summary>
    private bool CanWriteDocument(Document document) {
        if (document == null) {
            return true;
        }

        var security = applicationProvider.Application.GetSecurityStrategy();

        if (security == null) {
            return true;
        }

        return security.IsGranted(new PermissionRequest(XPObjectSpace.FindObjectSpaceByObject(document), typeof(Document), SecurityOperations.Write, document, nameof(Document.FullName)));
    }

    /// <summary>
    /// OIDs der verlinkten Einträge, die der aktuelle Benutzer nicht lesen darf.
    /// </summary>
    private IReadOnlyList<Guid> GetUnreadableLinkedEntryOids(TaskEntry entry, IReadOnlyList<TaskEntry> readableLinkedEntries) {

        using var os = CreateUnsecuredObjectSpace();
        return entry.GetUnreadableLinkedEntryOids(os, readableLinkedEntries);
    }

    /// <summary>Protokollzeile einer verlinkten Zeile (Vorgang + Eintrag + Bereich).</summary>
    private BranchMoveLogLinkedEntry ToLogLinkedEntry(TaskEntry x)
        => new BranchMoveLogLinkedEntry {
            EntryOid = x.Oid,
            TaskOid = x.Task?.Oid ?? Guid.Empty,
            OITaskID = x.Task?.OITaskID,
            Subject = x.Task?.Subject,
            Branch = x.Task?.Branch?.Name,
            RootPath = GetRootPath(x.Task?.Branch)
        };

    /// <summary>
    /// Kopiert alle Dateien, die in <paramref name="oldRootPath"/> liegen, in den neuen Root-Pfad und
    /// setzt den Pfad sofort im Dokument (der ObjectSpace des Aufrufers speichert sie beim Commit).
    /// Nicht verschiebbare Dateien (fehlend auf der Platte, nicht lesbare oder nicht aenderbare
    /// Verlinkungen, Verlinkungen in einem anderen Root-Pfad, Kopierfehler) werden protokolliert und
    /// bleiben liegen. Bei einer unerwarteten Ausnahme werden die bereits kopierten Zieldateien geloescht.
    /// </summary>
    /// <param name="progress">Meldet den Fortschritt des Kopierens.</param>
    /// <param name="rootPathAvailability">Memo der Verfuegbarkeitspruefung des alten Root-Pfads (null prueft jedes Mal).</param>
    public IReadOnlyList<FileMove> CopyFiles(Task task, string oldRootPath, string newRootPath, BranchMoveLogWriter? log = null, Action<FileMoveProgress>? progress = null, IDictionary<string, bool>? rootPathAvailability = null) {

        if (oldRootPath.IsEmptyOrWhiteSpace()) {
            throw new DirectoryNotFoundException("Der alte Root-Pfad des Vorgangs konnte nicht ermittelt werden. Der Vorgang wurde nicht geändert.");
        }

        oldRootPath = oldRootPath.EnsureEndsWith(@"\");
        newRootPath = newRootPath.EnsureEndsWith(@"\");

        var moved = new List<FileMove>();

        // When both roots are equal after normalisation, nothing needs to be copied, and an empty
        // list is returned.
        if (string.Equals(oldRootPath, newRootPath, StringComparison.OrdinalIgnoreCase)) {
            return moved;
        }

        // Auf ein Array materialisieren: die Eintraege werden waehrend des Durchlaufs geaendert.
        var files = task.Entries
            .Where(x => x.File != null && x.File.FullName.IsNotEmptyOrWhiteSpace() && x.File.FullName.StartsWith(oldRootPath, StringComparison.OrdinalIgnoreCase))
            .Select(x => (entry: x, path: x.File.FullName))
            .ToArray(); //inspected ToArray is ok here.

        if (files.Length == 0) {
            return moved;
        }

        // The old root is checked only when there is something to copy, so tasks without files
        // never touch the disk.
        if (!IsOldRootPathAvailable(oldRootPath, rootPathAvailability)) {
            throw new DirectoryNotFoundException($"Der alte Root-Pfad '{oldRootPath}' ist nicht verfügbar. Der Vorgang wurde nicht geändert.");
        }

        try {
            int copied = 0;

            foreach (var (entry, oldFilePath) in files) {
                progress?.Invoke(new FileMoveProgress(FileMovePhase.Copy, ++copied, files.Length, Path.GetFileName(oldFilePath)));

                // An earlier iteration may already have repointed this entry through a shared
                // link. In that case the path no longer matches, and the file is skipped so it is
                // not copied twice.
                if (string.Equals(entry.File.FullName, oldFilePath, StringComparison.OrdinalIgnoreCase)) {

                    if (!File.Exists(oldFilePath)) {
                        WriteLog(log, task, BranchMoveLogType.FileMissing, oldFilePath, null, [entry], null, null, "Datei existiert nicht auf der Platte");
                        continue;
                    }

                    var linkedEntries = entry.GetLinkedEntries();
                    var unreadableOids = GetUnreadableLinkedEntryOids(entry, linkedEntries);

                    // If any linked entry cannot be read, the file is left in place. Moving it
                    // would change documents the user cannot see.
                    if (unreadableOids.Count > 0) {
                        var logLinked = linkedEntries
                            .Where(x => !unreadableOids.Contains(x.Oid) && x.Task?.Oid != task.Oid)
                            .Select(ToLogLinkedEntry)
                            .Concat(unreadableOids.Select(x => new BranchMoveLogLinkedEntry { EntryOid = x }))
                            .ToList();

                        WriteLog(log, task, BranchMoveLogType.LinkedNoAccess, oldFilePath, null, [entry, .. linkedEntries], logLinked, null, "Datei ist verlinkt, der Benutzer hat keine Leseberechtigung auf die Verlinkung");
                        continue;
                    }

                    // Das Dokument des Eintrags und die Dokumente aller Verlinkungen muessen aenderbar sein.
                    if (!CanWriteDocument(entry.File) || linkedEntries.Any(x => !CanWriteDocument(x.File))) {
                        WriteLog(log, task, BranchMoveLogType.LinkedNoAccess, oldFilePath, null, [entry, .. linkedEntries], linkedEntries.Where(x => x.Task?.Oid != task.Oid).Select(ToLogLinkedEntry).ToList(), null, "Der Benutzer darf ein Dokument der Datei oder ihrer Verlinkungen nicht ändern");
                        continue;
                    }

                    // A link from another task whose branch uses a different root keeps the file
                    // in place. Moving it would break that task's path.
                    if (linkedEntries.Any(x => x.Task?.Oid != task.Oid && !string.Equals(GetRootPath(x.Task?.Branch)?.EnsureEndsWith(@"\"), oldRootPath, StringComparison.OrdinalIgnoreCase))) {
                        WriteLog(log, task, BranchMoveLogType.LinkedInOtherRoot, oldFilePath, null, [entry, .. linkedEntries], linkedEntries.Where(x => x.Task?.Oid != task.Oid).Select(ToLogLinkedEntry).ToList(), null, "Datei ist in einem Vorgang mit anderem Root-Pfad verlinkt");
                        continue;
                    }

                    // The path relative to the old root is appended to the new root. For example,
                    // old root R:\A\, file R:\A\x\y.pdf and new root S:\B\ give S:\B\x\y.pdf.
                    var newFilePath = Path.Combine(newRootPath, oldFilePath[oldRootPath.Length..]).CheckFileExists();

                    if (!TryCopyFile(oldFilePath, newFilePath, out var ex)) {
                        WriteLog(log, task, BranchMoveLogType.CopyFailed, oldFilePath, newFilePath, [entry, .. linkedEntries], null, ex!.GetType().Name, ex.Message);
                        continue;
                    }

                    // The move is recorded before the paths are set, so an exception after this
                    // point still deletes this copy in UndoMoves.
                    moved.Add(new FileMove(oldFilePath, newFilePath));

                    // Pfad ohne Sicherheitspruefung setzen, die Schreibberechtigung wurde oben geprueft.
                    SecuredPropertySetter.SetPropertyValueWithSecurityBypass(entry.File, nameof(Document.FullName), newFilePath);

                    // Linked entries share the same document path and are repointed to the same
                    // new file.
                    foreach (var linkedEntry in linkedEntries)
                        SecuredPropertySetter.SetPropertyValueWithSecurityBypass(linkedEntry.File, nameof(Document.FullName), newFilePath);
                }
            }
        } catch {
            // On an unexpected exception every copy made so far is removed. The originals were
            // never touched.
            UndoMoves(moved);
            throw;
        }

        return moved;
    }

    /// <summary>
    /// Ermittelt die Verfuegbarkeit des alten Root-Pfads hoechstens einmal je Pfad, wenn ein Memo
    /// uebergeben wird: Directory.Exists kann auf einem Netzlaufwerk lange dauern.
    /// </summary>
    private static bool IsOldRootPathAvailable(string oldRootPath, IDictionary<string, bool>? cache) {
        // A cached result is reused for the whole run, including a false one.
        if (cache != null && cache.TryGetValue(oldRootPath, out var available))
            return available;

        bool result = Directory.Exists(oldRootPath);

        if (cache != null)
            cache[oldRootPath] = result;

        return result;
    }

    // Speichert und beendet je nach Ausgang die Dateioperationen:
    // - Commit gelungen: Quellen löschen.
    // - Commit gescheitert und nachweislich nicht gespeichert: kopierte Zieldateien löschen, Originale bleiben liegen.
    // - Commit mit unklarem Ergebnis: Kopien und Originale bleiben liegen, CommitUnclearException.
    public void CommitWithFileMoves(IObjectSpace os, IReadOnlyList<FileMove> moves, Action<FileMoveProgress>? progress = null) {
        try {
            if (moves.Count > 0) {
                progress?.Invoke(new FileMoveProgress(FileMovePhase.Save, 0, 0, null));
            }

            CommitChanges(os);
        } catch (Exception e) {
            // The actual outcome is determined by querying the database for the target paths,
            // because the exception alone does not tell whether the data was saved.
            var state = GetCommitState(moves);
            TryRollback(os);

            // If the data was saved despite the exception, the move is completed and the task
            // counts as changed.
            if (state == CommitState.Committed) {
                CompleteMoves(moves, progress);
                return;
            }

            if (state == CommitState.NotCommitted) {
                UndoMoves(moves);
            }

            // With an unclear outcome neither copies nor originals are deleted. The wrapper makes
            // WriteFailureLog record it as SaveUnclear.
            if (state == CommitState.Unclear) {
                throw new CommitUnclearException(e);
            }

            throw;
        }

        CompleteMoves(moves, progress);
    }

    private CommitState GetCommitState(IReadOnlyList<FileMove> moves) {
        // Without moves there is nothing to verify, so the original exception is rethrown as a
        // normal failure.
        if (moves.Count == 0) {
            return CommitState.NotCommitted;
        }

        try {
            using var os = applicationProvider.Application.CreateObjectSpace(typeof(TaskEntry));
            int committed = 0;

            foreach (var move in moves) {
                string target = move.Target;
                if (os.GetObjectsQuery<TaskEntry>().Any(x => x.File.FullName == target))
                    committed++;
            }

            // For example, with 3 moves: 3 found means Committed, 0 means NotCommitted, and 1 or 2
            // means Unclear.
            return committed == moves.Count ? CommitState.Committed : committed == 0 ? CommitState.NotCommitted : CommitState.Unclear;
        } catch {
            // Die Datenbank ist nicht lesbar, das Ergebnis laesst sich nicht belegen.
            return CommitState.Unclear;
        }
    }

    /// <summary>Kopie(n) am Ziel vorhanden, Quellen löschen.</summary>
    private static void CompleteMoves(IReadOnlyList<FileMove> moves, Action<FileMoveProgress>? progress) {

        // A source is deleted only if its copy exists, so a file is never left without any copy.
        var removeList = moves.Where(x => File.Exists(x.Target)).ToList();

        for (int i = 0; i < removeList.Count; i++) {
            progress?.Invoke(new FileMoveProgress(FileMovePhase.DeleteOriginals, i + 1, removeList.Count, Path.GetFileName(removeList[i].Source)));
            removeList[i].Source.DeleteFileOrLog();
        }
    }

    /// <summary>Ergebnis des Commit-Versuchs eines Vorgangs.</summary>
    private enum CommitState {
        /// <summary>Alle kopierten Zieldateien sind in der Datenbank angekommen.</summary>
        Committed,
        /// <summary>Keine der kopierten Zieldateien ist in der Datenbank angekommen.</summary>
        NotCommitted,
        /// <summary>Nur ein Teil ist angekommen, oder der Zustand ließ sich nicht ermitteln.</summary>
        Unclear,
    }

    /// <summary>Löscht die kopierten Zieldateien.</summary>
    private static void UndoMoves(IReadOnlyList<FileMove> moves) {
        foreach (var move in moves) {
            move.Target.DeleteFileOrLog();
        }
    }

    private static bool TryCopyFile(string sourceFilePath, string targetFilePath, out Exception? error) {

        // Ein bereits vorhandenes Ziel wird im Fehlerfall nicht geloescht.
        var targetSnapshot = File.Exists(targetFilePath);

        try {
            FileExtensions.CopyFile(sourceFilePath, targetFilePath);
            error = null;
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            if (!targetSnapshot)
                targetFilePath.DeleteFileOrLog();
            error = ex;
            return false;
        }
    }

    /// <summary>Schreibt eine Protokollzeile. Ein Protokollierungs-Fehler wird ignoriert.</summary>
    /// <param name="log">null: es wird nichts protokolliert.</param>
    private static void WriteLog(BranchMoveLogWriter? log, Task task, BranchMoveLogType type, string sourcePath, string? targetPath, IEnumerable<TaskEntry> entries, IReadOnlyList<BranchMoveLogLinkedEntry>? linked, string? reasonException, string? reasonMessage) {

        if (log == null)
            return;

        try {
            var now = DateTime.Now;
            log.Write(new BranchMoveLogLine {
                Oid = Guid.NewGuid(),
                CreatedAt = now,
                UpdatedAt = now,
                User = Environment.UserName,
                Type = type,
                Status = BranchMoveLogStatus.Open,
                TaskOid = task.Oid,
                OITaskID = task.OITaskID,
                TaskSubject = task.Subject,
                Branch = task.Branch?.Name,
                EntryOids = entries.Select(x => x.Oid).ToList(),
                SourcePath = sourcePath,
                TargetPath = targetPath,
                ReasonException = reasonException,
                ReasonMessage = reasonMessage,
                Linked = linked
            });
        } catch {
            // Protokollierung ist Best-Effort.
        }
    }

    /// <summary>
    /// Protokolliert den Fehler eines Vorgangs unter <see cref="BranchMoveLogType.TaskFailed"/> oder, bei unklarem Ausgang,
    /// <see cref="BranchMoveLogType.SaveUnclear"/>.
    /// </summary>
    private static void WriteFailureLog(BranchMoveLogWriter log, Guid taskOid, string? oiTaskId, string? subject, string? branchName, Exception error) {

        try {
            var unclear = error is CommitUnclearException;
            // For an unclear commit the original cause is logged rather than the wrapper.
            var inner = unclear ? error.InnerException ?? error : error;

            var now = DateTime.Now;
            log.Write(new BranchMoveLogLine {
                Oid = Guid.NewGuid(),
                CreatedAt = now,
                UpdatedAt = now,
                User = Environment.UserName,
                Type = unclear ? BranchMoveLogType.SaveUnclear : BranchMoveLogType.TaskFailed,
                Status = BranchMoveLogStatus.Open,
                TaskOid = taskOid,
                OITaskID = oiTaskId,
                TaskSubject = subject,
                Branch = branchName,
                ReasonException = inner.GetType().Name,
                ReasonMessage = unclear ? $"Speichern mit unklarem Ergebnis, Kopien und Originale der Dateien bleiben liegen: {inner.Message}" : inner.Message
            });
        } catch {
            // Protokollierung ist Best-Effort.
        }
    }

    public async Task<bool> IsRootPathAvailableAsync(string? rootPath) {
        // An empty or whitespace path counts as unavailable without any disk access.
        bool result = rootPath.IsNotEmptyOrWhiteSpace();

        if (result)
            result = await System.Threading.Tasks.Task.Run(() => Directory.Exists(rootPath));

        return result;
    }

    private string? GetRootPath(Branch? branch) {
        return FilePathOptions.GetRootPathFromTask(branch, applicationProvider.Application);
    }

    /// <summary>Speichern mit unklarem Ergebnis.</summary>
    private sealed class CommitUnclearException : Exception {
        public CommitUnclearException(Exception inner) : base(inner.Message, inner) { }
    }

    /// <summary>
    /// Meldet den Datei-Fortschritt innerhalb einer Phase hoechstens im Abstand des Intervalls;
    /// Phasenwechsel sowie erste und letzte Datei werden immer gemeldet.
    /// </summary>
    private sealed class FileProgressReporter {
        private readonly IProgress<ProgressInfo> _progress;
        private readonly TimeSpan _interval;
        private readonly Stopwatch _stopwatch;
        private FileMovePhase? _lastPhase;
        private int _currentTask;
        private int _totalTasks;
        private string? _subject;

        const int MaxFileNameLength = 60;

        public FileProgressReporter(IProgress<ProgressInfo> progress, TimeSpan interval) {
            _progress = progress;
            _interval = interval;
            _stopwatch = Stopwatch.StartNew();
        }

        public void BeginTask(int current, int total, string? taskSubject) {
            _currentTask = current;
            _totalTasks = total;
            _subject = taskSubject;
            _lastPhase = null;
        }

        public void Report(FileMoveProgress value) {
            // A phase change, the first file and the last file are always shown. Only the reports
            // in between are throttled.
            var importantReport = value.Phase != _lastPhase || value.Current <= 1 || value.Current >= value.Total;

            if (!importantReport && _stopwatch.Elapsed < _interval)
                return;

            _stopwatch.Restart();
            _lastPhase = value.Phase;

            var phaseText = value.Phase switch {
                FileMovePhase.Copy => $"Kopieren: Datei {value.Current} von {value.Total}: {Shorten(value.FileName)}",
                FileMovePhase.DeleteOriginals => $"Originale löschen: Datei {value.Current} von {value.Total}: {Shorten(value.FileName)}",
                _ => "Wird gespeichert …",   // Save, Current=Total=0
            };
            _progress.Report(new ProgressInfo(_currentTask, _totalTasks, $"Vorgang {_currentTask} von {_totalTasks}: {_subject}{Environment.NewLine}{phaseText}"));
        }

        static string? Shorten(string? fileName) {
            if (fileName == null || fileName.Length <= MaxFileNameLength)
                return fileName;

            // With MaxFileNameLength 60, head and tail are 29 characters each, giving 59
            // characters including the ellipsis.
            int tail = MaxFileNameLength / 2 - 1;
            int head = tail;

            return fileName[..head] + "…" + fileName[^tail..];
        }
    }
}
