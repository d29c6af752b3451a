using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Collections.Concurrent;
using DevExpress.ExpressApp;
using DevExpress.Data.Filtering;
using Elledex.Mail;
using Elledex.Module.BusinessObjects;
using Elledex.Extensions;
using Elledex.Xpo.Persistent;
using TaskObject = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.Win.Services;

/// <summary>
/// Kapselt das Ablegen einer E-Mail in einem Vorgang – synchronisiert pro Vorgang.
/// <para>
/// Die ganze Ablage läuft im <b>eigenen</b> <see cref="IObjectSpace"/>, nicht im Object Space eines
/// geöffneten Formulars.
/// </para>
/// </summary>
public sealed class MailFilingService(
	Func<IObjectSpace> createObjectSpace,
	IMailFileSystem fileSystem,
	Func<string, bool>? isWatchedFolder = null) : IMailFilingService {
	/// <summary>
	/// Shared by all instances and never emptied: one gate per case id, so filings into the same
	/// case run one at a time.
	/// </summary>
	private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> TaskLocks = new();

	public async Task<MailFilingResult> FileAsync(MailFilingRequest request, CancellationToken cancellationToken = default) {
		var gate = TaskLocks.GetOrAdd(request.TaskOid, _ => new SemaphoreSlim(1, 1));
		// Waiting stops on cancellation before the gate is taken, so Release is only reached after
		// a successful wait.
		await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try {
			// Datei und XPO-Speicherung laufen synchron, darum auf einem Hintergrund-Thread.
			return await Task.Run(() => File(request), cancellationToken).ConfigureAwait(false);
		} finally {
			gate.Release();
		}
	}

	private MailFilingResult File(MailFilingRequest request) {
		FilePathOptions pathOptions;
		TaskObject task;
		try {
			// The object space is disposed when this method returns, including on the AlreadyDone
			// and failure paths.
			using var os = createObjectSpace();
			// Der Vorgang kann zwischen Vorbereiten und Ablegen verschwunden sein.
			task = os.GetObjectByKey<TaskObject>(request.TaskOid)
				?? throw new MailFilingTaskNotFoundException(request.TaskOid);

			// Eine Mail wird in einem Vorgang nur einmal abgelegt; wer noch einmal
			// ablegt, erhält die vorhandenen Einträge zurück.
			var existing = FindFiledEntries(os, task, request.Mail.MessageId);
			// Returning here skips path building and the file write, so a second filing creates no
			// new file or entry.
			if (existing.Count > 0)
				return MailFilingResult.AlreadyDone(existing);

			// Die Pfadoptionen aus dem Snapshot im eigenen Object Space aufbauen.
			pathOptions = FilePathOptions.FromSnapshot(request.Options, os);

			// A watched-folder check on the request takes precedence over the one given to the
			// service.
			return MailFilingCore.FileAndCommit(os, fileSystem, request.IsWatchedFolder ?? isWatchedFolder,
				mover => pathOptions.CreateEmailTaskEntry(os, task, request.Mail, mover), null, AreEntriesStored);
		} catch (Exception ex) {
			// Any error, including a missing case, becomes a failure result; nothing is rethrown
			// to the caller.
			return MailFilingResult.Failure(ex, MailFileRollbackResult.Empty);
		}
	}

	private static IReadOnlyList<Guid> FindFiledEntries(IObjectSpace os, TaskObject task, string messageId) {
		// Without a message id no duplicate can be detected, so the mail is treated as not yet
		// filed.
		if (string.IsNullOrEmpty(messageId)) return [];
		var filter = CriteriaOperator.FromLambda<TaskEntry>(x => x.Task == task && ((Email)x.File).MessageId == messageId);
		return os.GetObjects<TaskEntry>(filter).Select(x => x.Oid).ToList();
	}

	/// <summary>
	/// Prüft in einem eigenen <see cref="IObjectSpace"/>, ob die Einträge gespeichert sind:
	/// <c>true</c>, wenn alle da sind, <c>false</c>, wenn keiner da ist, sonst <c>null</c> –
	/// auch, wenn der Stand nicht gelesen werden konnte.
	/// </summary>
	private bool? AreEntriesStored(IReadOnlyList<Guid> entryOids) {
		// No ids counts as "none stored" rather than "all stored".
		if (entryOids.Count == 0) return false;
		try {
			// A fresh object space reads the saved state instead of objects still cached in the
			// filing space.
			using var check = createObjectSpace();
			// Example: 3 ids with 2 found yields null, because the save is only partly visible.
			var existing = entryOids.Count(oid => check.GetObjectByKey<TaskEntry>(oid) is not null);
			return existing == entryOids.Count ? true
				: existing == 0 ? false
				: null;
		} catch {
			// A read error gives null ("unknown"), never false, so it is not taken as proof that
			// nothing was saved.
			return null;
		}
	}
}
