/*
 * Result of a bulk load: the items read successfully, plus each failed source path with its
 * exception.
 */
using Elledex.Mapi;

namespace Elledex.Module.Win.Services;

public sealed record MailWorkerItemLoadFailure(string Source, Exception Error);

public sealed record MailWorkerItemLoadResult(
	IReadOnlyList<MailWorkerItem> Items,
	IReadOnlyList<MailWorkerItemLoadFailure> Failures);
