/*
 * Commits mail filings and keeps the database and the moved files consistent when that fails.
 * FileAndCommit lets the caller create task entries through a MailFileMover and then commits with
 * CommitWithMerge. On locking conflicts, CommitWithMerge merges and retries when only the change
 * stamps differ locally. On a failed commit, the optional entriesStored check chooses between
 * reporting success, leaving the file at its target or rolling the move back, and conflict
 * outcomes go to the caller's log or to DefaultConflictLog.
 */
using DevExpress.Data;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Xpo;
using DevExpress.Xpo.DB.Exceptions;
using DevExpress.Xpo.Metadata;
using Elledex.Extensions;
using Elledex.Mail;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Services;

public static class MailFilingCore {

    // Höchstzahl der Commit-Versuche bei Sperrkonflikten.
    public const int MaxCommitAttempts = 3;

    public static MailFilingResult FileAndCommit(IObjectSpace os, IMailFileSystem fileSystem, Func<string, bool> isWatchedFolder,
            Func<MailFileMover, IReadOnlyList<TaskEntry>> createEntries, Action<string> conflictLog = null,
            Func<IReadOnlyList<Guid>, bool?> entriesStored = null) {
        ArgumentNullException.ThrowIfNull(os);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(createEntries);

        MailFileMover mover = new(fileSystem);
        IReadOnlyList<Guid> entryOids = null;

        try {
            // If createEntries throws, entryOids stays null and the catch goes straight to
            // rollback.
            entryOids = [.. createEntries(mover).Select(x => x.Oid)];
            CommitWithMerge(os, conflictLog ?? DefaultConflictLog);
            return MailFilingResult.Success(entryOids);
        } catch (Exception commitFailure) {
            // Liegen die Einträge trotz des Fehlers in der Datenbank, gilt die Ablage als gelungen:
            // ein Rollback ließe sie ohne Datei. Ist der Stand der Datenbank unbekannt, bleibt die
            // Datei am Ziel.
            if (entryOids != null && entriesStored != null) {
                // A check that throws counts as unknown, so the file stays at its target instead
                // of being rolled back.
                switch (AreEntriesStored(entriesStored, entryOids)) {
                    // Wirklich gespeichert: die Ablage als gelungen zurückgeben.
                    case true:
                        return MailFilingResult.Success(entryOids);
                    case null:
                        return MailFilingResult.Failure(commitFailure, mover.Abandon(
                            "Der Stand der Datenbank ist unbekannt (die Nachfrage nach dem Commit-Fehler scheiterte oder war nicht eindeutig), die Datei bleibt am Ziel."));
                    default:
                        break;
                }
            }
            // Kein Nachweis über den Eintrag, Ablage zurückrollen.
            return MailFilingResult.Failure(commitFailure, mover.Rollback(isWatchedFolder));
        }
    }

    private static bool? AreEntriesStored(Func<IReadOnlyList<Guid>, bool?> entriesStored, IReadOnlyList<Guid> entryOids) {
        try {
            return entriesStored(entryOids);
        } catch {
            return null;
        }
    }

    // Scheitert ein Commit an der Sperrprüfung, wird zusammengeführt und erneut committet,
    // höchstens MaxCommitAttempts-mal.
    private static void CommitWithMerge(IObjectSpace os, Action<string> conflictLog) {
        // Attempts count commits: with three allowed, a conflict on attempts 1 and 2 each triggers
        // a merge, and a conflict on attempt 3 is rethrown.
        int attempt = 1;
        while (true) {
            try {
                os.CommitChanges();
                return;
            } catch (Exception ex) when (IsLockingConflict(ex)) {
                if (attempt >= MaxCommitAttempts || !TryMergeSafe(os, conflictLog, attempt)) {
                    throw;
                }
                attempt++;
            }
        }
    }

	private static bool TryMergeSafe(IObjectSpace os, Action<string> conflictLog, int attempt) {
		try {
			// A merge that throws is logged and reported as not merged, so CommitWithMerge
			// rethrows the original conflict.
			return TryMerge(os, conflictLog, attempt);
		} catch (Exception loggingException) {
			conflictLog($"Sperrkonflikt bei der Ablage (Versuch {attempt}), Zusammenführen fehlgeschlagen: {loggingException.GetType().Name}: {loggingException.Message}");
			return false;
		}
	}

    private static bool IsLockingConflict(Exception ex) {
        // Only the exception itself and its direct inner exception are checked.
        return ex is LockingException || ex.InnerException is LockingException;
    }

	private static bool TryMerge(IObjectSpace os, Action<string> conflictLog, int attempt) {
		if (os is not XPObjectSpace xpo || os is not IDataLockingManager lockingManager || !lockingManager.IsActive) {
			conflictLog("Sperrkonflikt bei der Ablage, nicht zusammenführbar: Die Sperrprüfung ist im ObjectSpace nicht aktiv (TrackPropertiesModifications).");
			return false;
		}

        DataLockingInfo info = lockingManager.GetDataLockingInfo();
        string description = Describe(xpo, info);

        // A merge needs a detected lock, a conflict the locking manager can merge, and no local
        // change beyond the allowed members.
        if (!info.IsLocked || !info.CanMerge || !OnlyAllowedMembersChangedLocally(xpo, info)) {
            conflictLog($"Sperrkonflikt bei der Ablage (Versuch {attempt}), nicht zusammengeführt (Kollision oder fachliche Änderung durch die Ablage selbst). " +
                        $"Auf dem Server geändert: {description}");
            return false;
        }

        // Returning true after this makes CommitWithMerge try the commit again.
        lockingManager.MergeData(info);
        conflictLog($"Sperrkonflikt bei der Ablage (Versuch {attempt}), zusammengeführt. Auf dem Server geändert: {description}");
        return true;
    }

    // Lokal dürfen an den gesperrten Objekten nur die erlaubten Felder geändert sein;
    // jede andere lokale Änderung ist eine echte Kollision.
    private static bool OnlyAllowedMembersChangedLocally(XPObjectSpace xpo, DataLockingInfo info) {
        foreach (ObjectLockingInfo object_ in info.ObjectLockingInfo) {
            XPClassInfo xpClassInfo = xpo.Session.GetClassInfo(object_.LockedObject);
            // Key and optimistic-lock fields are not counted as local changes.
            foreach (XPMemberInfo member in xpClassInfo.PersistentProperties) {
                if (!member.IsKey && member.Name != xpClassInfo.OptimisticLockFieldName &&
                    member.GetModified(object_.LockedObject) && !AllowedLocalMembers.Contains(member.Name)) {
                    return false;
                }
            }
        }
        return true;
    }

    // Änderungsdatum und -benutzer stehen einem Zusammenführen nicht entgegen.
    private static readonly HashSet<string> AllowedLocalMembers = ["UpdatedOn", "UpdatedBy"];

    private static string Describe(XPObjectSpace xpo, DataLockingInfo info) {
        return info.ObjectLockingInfo.Length == 0
            ? "(nichts)"
            : string.Join("; ", info.ObjectLockingInfo.Select(i =>
                $"{i.LockedObject.GetType().Name} {xpo.Session.GetKeyValue(i.LockedObject)}: {string.Join(", ", i.ServerSideModifiedMemberNames ?? [])}"));
    }

    // Standard: den Konflikt als Fehler speichern und in den Commit-Trace schreiben.
    private static void DefaultConflictLog(string text) {
		// Used whenever FileAndCommit gets no conflictLog, so both merges and refusals from
		// TryMerge and TryMergeSafe end up here.
		new InvalidOperationException(text).Save("", false, true);
        TaskCommitTracer.Write("Konflikt " + text);
    }
}
