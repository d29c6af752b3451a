using Elledex.Module.BusinessObjects;
using Elledex.Extensions;
using DevExpress.ExpressApp;

namespace Elledex.Module.Win.Services;

public sealed partial class MailLinkService {
	/// <summary>
	/// Gives the target task a linked entry (same file) for each source entry, in an object space
	/// of its own that is committed once at the end. A source whose file the target task already
	/// shows is mapped to that entry. Sources that do not exist or have no file are listed in
	/// NotLinked. When anything throws, nothing is saved, every source counts as not linked and the
	/// exception is returned in Error.
	/// </summary>
	private MailLinkResult Link(Guid targetTaskOid, IReadOnlyCollection<Guid> sourceEntryOids) {
		var linked = new Dictionary<Guid, Guid>();
		var notLinked = new List<Guid>();
		try {
			using var os = createObjectSpace();
			var target = os.GetObjectByKey<Task>(targetTaskOid);
			if (target is null)
				return new MailLinkResult(linked, sourceEntryOids.Distinct().ToList(), null);

			var newEntries = new List<(Guid SourceOid, TaskEntry Entry)>();
			foreach (var oid in sourceEntryOids.Distinct()) {
				var source = os.GetObjectByKey<TaskEntry>(oid);
				var path = source?.File?.FullName;
				if (source is null || path.IsEmptyOrWhiteSpace()) {
					notLinked.Add(oid);
					continue;
				}
				var existing = target.Entries.FirstOrDefault(x => string.Equals(x.File?.FullName, path, StringComparison.OrdinalIgnoreCase));
				if (existing is not null) {
					linked[oid] = existing.Oid;
					continue;
				}
				newEntries.Add((oid, source.CreateLinkedEntry(os, target)));
			}

			os.CommitChanges();
			// Oids of new entries are set at construction, so they are final before the commit.
			foreach (var (sourceOid, entry) in newEntries)
				linked[sourceOid] = entry.Oid;
			return new MailLinkResult(linked, notLinked, null);
		} catch (Exception ex) {
			return new MailLinkResult(new Dictionary<Guid, Guid>(), sourceEntryOids.Distinct().ToList(), ex);
		}
	}
}
