/*
 * Enums for filing outcomes and link choices. The finder takes mails and asynchronously returns,
 * for each mail, a list of FiledMailTask. The lookup can be cancelled.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DevExpress.ExpressApp;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects;
using Elledex.Mapi;

namespace Elledex.Module.Win.Services {
    public enum FiledMailDecision {
        File,
        AlreadyInTarget,
        InOtherTasks
    }

    public enum FiledMailLinkChoice {
        Cancel,
        Link,
        Show
    }

    public interface IFiledMailFinder {
        /// <summary>
        /// Results are keyed by the MailItem instances passed in.
        /// </summary>
        Task<IReadOnlyDictionary<MailItem, IReadOnlyList<FiledMailTask>>> FindAsync( IReadOnlyCollection<MailItem> mails, CancellationToken cancellationToken = default );
    }
}
