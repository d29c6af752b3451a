/*
 * Finds which tasks a set of mails is already filed in. It searches TaskEntry records in two
 * passes on one object space: first by message ID, then by receive date, subject, sender and
 * recipients. FindAsync moves the work off the calling thread, and Find deduplicates the input and
 * builds each pass's per-mail criteria. Search batches those criteria into OR queries and assigns
 * the hits back to the mails in memory. Both passes add to one shared result map, a task is listed
 * at most once per mail, and mails with no match are absent from the result.
 */
using System.Threading.Tasks;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.Xpo;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;

// Findet zu E-Mails die vorhandenen Ablagen (TaskEntry) und den Vorgang, in den sie gehören.
// Der Abgleich läuft über die Message-ID, sonst über Metadaten.
namespace Elledex.Module.Win.Services;

public sealed class FiledMailFinder(Func<IObjectSpace> createObjectSpace) : IFiledMailFinder {

    private readonly Func<IObjectSpace> objectSpaceFactory = createObjectSpace;
    /// <summary>
    /// Number of mail criteria per OR query, so 450 mails give three queries of 200, 200 and 50
    /// criteria.
    /// </summary>
    private const int ChunkSize = 200;

    public Task<IReadOnlyDictionary<MailItem, IReadOnlyList<FiledMailTask>>> FindAsync(
            IReadOnlyCollection<MailItem> mails, CancellationToken cancellationToken = default) {
        // The token stops a run that has not started yet, and Search also checks it before each
        // chunk.
        return System.Threading.Tasks.Task.Run(() => this.Find(mails, cancellationToken), cancellationToken);
    }

    private IReadOnlyDictionary<MailItem, IReadOnlyList<FiledMailTask>> Find(
            IReadOnlyCollection<MailItem> mails, CancellationToken cancellationToken) {
        var found = new Dictionary<MailItem, List<FiledMailTask>>();
        // Null input and null entries are dropped, and duplicates collapse by MailItem equality so
        // each mail is searched once.
        List<MailItem> distinctMails = [.. (mails ?? []).Where(x => x != null).Distinct()];
        if (distinctMails.Count == 0) {
            return new Dictionary<MailItem, IReadOnlyList<FiledMailTask>>();
        }

        using IObjectSpace os = this.objectSpaceFactory();
        Search(os, distinctMails.Select(x => (x, GetMessageIdCriteria(x))), found, cancellationToken);
        // The metadata pass runs second and only adds tasks that the message-ID pass has not
        // already recorded for that mail.
        Search(os, distinctMails.Select(x => (x, GetMetadataCriteria(x))), found, cancellationToken);

        return found.ToDictionary(x => x.Key, x => (IReadOnlyList<FiledMailTask>)x.Value);
    }

    private static void Search(IObjectSpace os,
            IEnumerable<(MailItem Db, CriteriaOperator Criteria)> mailCriteria,
            Dictionary<MailItem, List<FiledMailTask>> found,
            CancellationToken cancellationToken) {
        // Mails whose criteria are null are skipped before chunking: no message ID in the first
        // pass, no receive date in the second.
        foreach ((MailItem Db, CriteriaOperator Criteria)[] chunk in mailCriteria.Where(x => x.Criteria != null)
                                                                                 .Chunk(ChunkSize)) {
            cancellationToken.ThrowIfCancellationRequested();
            // One query per chunk loads every entry matching any mail in it. Entries without a
            // task are dropped and the rest are sorted by creation time, so within a pass the
            // oldest entry of a task is the one kept.
            List<TaskEntry> candidates = [.. os.GetObjects<TaskEntry>(CriteriaOperator.Or(
                chunk.Select(x => x.Criteria))).Where(x => x.Task != null)
                                              .OrderBy(x => x.CreatedOn)];
            foreach ((MailItem db, CriteriaOperator criteria) in chunk) {
                // Each mail's own criteria are evaluated again in memory to assign the hits to it,
                // and an undecidable result counts as no match.
                foreach (TaskEntry task in candidates.Where(x => os.IsObjectFitForCriteria(x, criteria) ?? false)) {
                    BusinessObjects.Task entry = task.Task;
                    List<FiledMailTask> filedIn = found.TryGetValue(db, out List<FiledMailTask> existing)
                        ? existing
                        : found[db] = [];
                    // Deduplication is by task, so a mail filed twice in one task yields a single
                    // FiledMailTask.
                    if (!filedIn.Any(x => x.TaskOid == entry.Oid)) {
                        filedIn.Add(new FiledMailTask(entry.Oid, entry.OITaskID, entry.Subject, task.Oid, task.CreatedOn));
                    }
                }
            }
        }
    }

    private static CriteriaOperator GetMessageIdCriteria(MailItem mail) {
        string messageId = mail.MessageId;
        if (!string.IsNullOrWhiteSpace(messageId)) {
            return CriteriaOperator.FromLambda<TaskEntry>(x => ((Email)x.File).MessageId == messageId);
        }
        return null;
    }

    // Trägt die Mail eine Message-ID, passen über die Metadaten nur Ablagen ohne Message-ID.
    private static CriteriaOperator GetMetadataCriteria(MailItem mail) {
        CriteriaOperator metadata = GetMetadataOnlyCriteria(mail);
        // Without a receive date there is no metadata criterion, and without a message ID the
        // metadata alone decide.
        if (metadata == null || string.IsNullOrWhiteSpace(mail.MessageId)) {
            return metadata;
        }
        return CriteriaOperator.And(
            CriteriaOperator.FromLambda<TaskEntry>(x => string.IsNullOrEmpty(((Email)x.File).MessageId)),
            metadata);
    }

    private static CriteriaOperator GetMetadataOnlyCriteria(MailItem mail) {
        if (mail.ReceiveDate is not DateTime received) {
            return null;
        }
        // The window excludes both ends: a mail received at 10:00:00 matches stored dates after
        // 09:59:59 and before 10:00:01.
        DateTime? from = received.AddSeconds(-1);
        DateTime? until = received.AddSeconds(1);
        string subject = mail.Subject;
        string sender = mail.SenderEmailAddress;
        string to = mail.To;
        // All five conditions must hold, and a blank mail field matches stored values that are
        // null or empty, so a mail without a subject only finds entries without one.
        return CriteriaOperator.And(
            CriteriaOperator.FromLambda<TaskEntry>(x => ((Email)x.File).ReceiveDate > from),
            CriteriaOperator.FromLambda<TaskEntry>(x => ((Email)x.File).ReceiveDate < until),
            string.IsNullOrWhiteSpace(subject)
                ? CriteriaOperator.FromLambda<TaskEntry>(x => string.IsNullOrEmpty(((Email)x.File).Subject))
                : CriteriaOperator.FromLambda<TaskEntry>(x => ((Email)x.File).Subject == subject),
            string.IsNullOrWhiteSpace(sender)
                ? CriteriaOperator.FromLambda<TaskEntry>(x => string.IsNullOrEmpty(((Email)x.File).SenderAddress))
                : CriteriaOperator.FromLambda<TaskEntry>(x => ((Email)x.File).SenderAddress == sender),
            string.IsNullOrWhiteSpace(to)
                ? CriteriaOperator.FromLambda<TaskEntry>(x => string.IsNullOrEmpty(((Email)x.File).To))
                : CriteriaOperator.FromLambda<TaskEntry>(x => ((Email)x.File).To == to));
    }
}
