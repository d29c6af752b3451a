using Elledex.Mail;

namespace Elledex.Module.Win.Services;

/// <summary>
/// Ergebnis der Ablage: abgelegt oder nicht.
/// </summary>
public sealed record MailFilingResult(bool Filed,
	IReadOnlyList<Guid> EntryOids,
	Exception? Error,
	MailFileRollbackResult Rollback,
	bool AlreadyFiled = false) {
	/// <summary>
	/// Eine neue Ablage – die Datei liegt erst jetzt da.
	/// </summary>
	public static MailFilingResult Success(IReadOnlyList<Guid> entryOids) => new(true, entryOids, null, MailFileRollbackResult.Empty);

	/// <summary>
	/// A failure always carries no entry ids, so the follow-up never marks or shows a case for it.
	/// </summary>
	public static MailFilingResult Failure(Exception error, MailFileRollbackResult rollback) =>
		new(false, [], error, rollback);

	/// <summary>
	/// Eine Ablage, die es schon gibt – die Mail liegt in diesem Vorgang bereits ab.
	/// </summary>
	public static MailFilingResult AlreadyDone(IReadOnlyList<Guid> existingEntryOids) =>
		new(true, existingEntryOids, null, MailFileRollbackResult.Empty, AlreadyFiled: true);
}
