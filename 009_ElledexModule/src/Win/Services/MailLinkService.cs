using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Elledex.Module.BusinessObjects;
using Elledex.Extensions;
using DevExpress.ExpressApp;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Elledex.Xpo.Persistent;

namespace Elledex.Module.Win.Services;

/// <summary>
/// Linked maps each source entry id to the id of its entry in the target case; NotLinked lists
/// those not carried over.
/// </summary>
public sealed record MailLinkResult(
	IReadOnlyDictionary<Guid, Guid> Linked,
	IReadOnlyList<Guid> NotLinked,
	Exception? Error);

/// <summary>
/// Übernimmt abgelegte E-Mail-Einträge in einen anderen Vorgang.
/// <para>
/// Die Übertragung läuft in einem <b>eigenen</b> <see cref="IObjectSpace"/>.
/// </para>
/// </summary>
public sealed partial class MailLinkService(Func<IObjectSpace> createObjectSpace) : IMailLinkService {
	public Task<MailLinkResult> LinkAsync(Guid targetTaskOid, IReadOnlyCollection<Guid> sourceEntryOids,
		CancellationToken cancellationToken = default) {
		// A null id collection is treated as empty instead of throwing.
		return Task.Run(() => Link(targetTaskOid, sourceEntryOids ?? []), cancellationToken);
	}
}
