/*
 * Contracts for the mail worker. They cover saving, loading all and deleting MailWorkerItem
 * records asynchronously with cancellation. There are enums for queue kinds, startup actions and
 * outcome statuses. A disposable Outlook session finds and marks a sent mail for an item, a
 * factory opens that session asynchronously, and a queue accepts items.
 */
using Elledex.Mapi;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Elledex.Module.Win.Services {
    public interface IMailWorkerItemStore {
        Task SaveAsync( MailWorkerItem item, CancellationToken cancellationToken = default );
        Task<MailWorkerItemLoadResult> LoadAllAsync( CancellationToken cancellationToken = default );
        Task DeleteAsync( MailWorkerItem item, CancellationToken cancellationToken = default );
    }

    public enum MailWorkerQueue {
        Mail,
        MailQueue,
        FaxConfirmation
    }

    public enum MailWorkerStartupAction {
        EnqueueMail,
        EnqueueFaxConfirmation,
        Discard
    }

    public enum MailWorkerStatus {
        Filed,
        TaskNotFound,
        MailNotFound,
        Failed
    }

    /// <summary>
    /// The session is IDisposable, so whoever gets it from OpenAsync must dispose it.
    /// </summary>
    public interface IMailWorkerOutlookSession: IDisposable {
        MailItem FindSentMail( MailWorkerItem item );
        void MarkSentMail( MailItem mail );
    }

    public interface IMailWorkerOutlookSessionFactory {
        /// <summary>
        /// Opening is asynchronous. Callers await the session before calling FindSentMail or
        /// MarkSentMail.
        /// </summary>
        Task<IMailWorkerOutlookSession> OpenAsync();
    }

    public interface IMailWorkerQueue {
        void Add( MailWorkerItem item );
    }
}
