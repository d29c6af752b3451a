/*
 * Processes one queued item and decides what happens to it next. ProcessAsync finds the sent mail
 * in Outlook, resolves its encryption, files it against the item's task, then marks the mail and
 * refreshes the task view, mapping each stage to a MailWorkerOutcome. The static helpers route
 * not-found items by FlowCount, compute exponential retry delays from FailureCount, and decide at
 * startup whether a stored item is discarded or queued again. They increment counters on the item
 * itself.
 */
using System.Threading.Tasks;
using Elledex.Extensions;
using Elledex.Mapi;

namespace Elledex.Module.Win.Services;

public sealed record MailWorkerRetry(TimeSpan? Delay, bool ReportToUser);

public sealed record MailWorkerOutcome(
	MailWorkerStatus Status,
	Exception Error = null,
	bool RetrySafe = true);

public sealed class MailWorkerProcessor(
	IMailFilingService filing,
	Func<Guid, ITaskViewUpdater> viewUpdaterFor) {

	public async Task<MailWorkerOutcome> ProcessAsync(
		MailWorkerItem item,
		IMailWorkerOutlookSession outlook,
		CancellationToken cancellationToken = default) {

		var mail = outlook.FindSentMail(item);
		if (mail is null) {
			return new MailWorkerOutcome(MailWorkerStatus.MailNotFound);
		}

		MailFilingResult result;
		try {
			await mail
				.ResolveEncryptionAsync(
					messaging: null,
					format: item.SaveFormat)
				.ConfigureAwait(false);

			var options = item.FilePathOptions
				?? throw new InvalidOperationException(
					"Der Eintrag der Warteschlange enthält keine Ablageoptionen.");
			options.DocumentSubject = mail.Subject;
			options.Template = mail.Subject;
			options.TemplatePath = mail.SourceFilePath;

			result = await filing.FileAsync(
				new MailFilingRequest(item.TaskOid, mail, options.ToSnapshot()),
				cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException) {
			// Temp files are dropped before rethrowing, so cancellation still propagates to the
			// caller.
			mail.DiscardOwnedTempFiles();
			throw;
		}
		catch (Exception ex) {
			mail.DiscardOwnedTempFiles();
			return new MailWorkerOutcome(MailWorkerStatus.Failed, ex);
		}

		if (!result.Filed) {
			mail.DiscardOwnedTempFiles();
			// A failed filing counts as safe to retry unless its rollback lists entries that were
			// not restored.
			return result.Error is MailFilingTaskNotFoundException
				? new MailWorkerOutcome(
					MailWorkerStatus.TaskNotFound, result.Error)
				: new MailWorkerOutcome(
					MailWorkerStatus.Failed,
					result.Error,
					result.Rollback is not { NotRestored.Count: > 0 });
		}

		if (result.AlreadyFiled) {
			mail.DiscardOwnedTempFiles();
		}

		// Once filing has succeeded, the status stays Filed; marking and refreshing errors are
		// only reported, and only the first one is kept.
		var cleanupFailure = (Exception)null;
		try {
			outlook.MarkSentMail(mail);
		}
		catch (Exception ex) {
			cleanupFailure = ex;
		}

		try {
			var updater = viewUpdaterFor(item.TaskOid);
			updater?.Refresh(result.EntryOids);
		}
		catch (Exception ex) {
			cleanupFailure ??= ex;
		}

		return new MailWorkerOutcome(MailWorkerStatus.Filed, cleanupFailure);
	}

	public static readonly TimeSpan FailureRetryBaseDelay = TimeSpan.FromSeconds(30);
	public const int MaxFailureRetries = 5;

	public static MailWorkerQueue RouteNotFound(MailWorkerItem item) {
		item.FlowCount++;
		if (item.MailType == MailType.Fax) {
			return MailWorkerQueue.FaxConfirmation;
		}
		// Counting starts at the increment above: the sixth not-found pass for a non-fax item
		// moves it to MailQueue.
		return item.FlowCount >= 6
			? MailWorkerQueue.MailQueue
			: MailWorkerQueue.Mail;
	}

	public static MailWorkerRetry DecideRetryAfterFailure(
		MailWorkerItem item, bool retrySafe = true) {

		item.FailureCount++;
		// FailureCount 1 gives 30 s, 2 gives 60 s, and 5 gives 480 s; a sixth failure, or any
		// failure when retrySafe is false, gives null, which means no retry. The user is told on
		// the first failure and when retries stop.
		var delay = retrySafe && item.FailureCount <= MaxFailureRetries
			? TimeSpan.FromTicks((long)(FailureRetryBaseDelay.Ticks * Math.Pow(2, item.FailureCount - 1)))
			: (TimeSpan?)null;
		return new MailWorkerRetry(delay, item.FailureCount == 1 || delay is null);
	}

	public static MailWorkerStartupAction DecideOnStartup(
		MailWorkerItem item, DateTime now) {

		var age = now.Subtract(item.CreationTime);
		if (item.MailType == MailType.Fax) {
			return age.Days >= 1
				? MailWorkerStartupAction.Discard
				: MailWorkerStartupAction.EnqueueFaxConfirmation;
		}
		// TimeSpan.Days counts whole days, so a mail item survives through day 25 and a fax is
		// discarded once it is a full day old.
		return age.Days > 25 || item.IsProcessed
			? MailWorkerStartupAction.Discard
			: MailWorkerStartupAction.EnqueueMail;
	}
}
