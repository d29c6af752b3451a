/*
 * Declares two asynchronous service contracts for the Windows module. One files a mail, described
 * by a MailFilingRequest, into a task and reports a MailFilingResult. The other links existing
 * entries, identified by their Oids, to one target task and reports a MailLinkResult. Both
 * contracts accept an optional cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DevExpress.ExpressApp;
using Microsoft.Graph.Models;
using System.Reactive.Disposables;
using DevExpress.Xpo;
using DevExpress.Persistent.Base;
using Elledex.Mapi;
using Elledex.Mail;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers;
using Elledex.Module.Services;
using Elledex.Xpo;
using Elledex.Xpo.Persistent;
using Microsoft.Kiota.Abstractions;
using Task = System.Threading.Tasks.Task;
using System.Media;
using DevExpress.XtraRichEdit.Commands;
using System.Text.Json.Serialization;
using Microsoft.Identity.Client;
using System.Text.Json;
using DevExpress.XtraBars;
using System.Collections.Concurrent;
using System.Reactive;
using Elledex.Module.Win.Extensions;
using DevExpress.Data.Filtering;
using DevExpress.XtraDialogs;
using DevExpress.XtraEditors;

namespace Elledex.Module.Win.Services {
    /// <summary>
    /// Files mails into tasks asynchronously.
    /// </summary>
    public interface IMailFilingService {
        /// <summary>
        /// The token defaults to CancellationToken.None, so callers may leave it out. The result
        /// comes back through the returned Task rather than by blocking the caller.
        /// </summary>
        Task<MailFilingResult> FileAsync( MailFilingRequest request, CancellationToken cancellationToken = default );
    }

    public interface IMailLinkService {
        /// <summary>
        /// Links existing entries, given by Oid, to the target task.
        /// </summary>
        Task<MailLinkResult> LinkAsync( Guid targetTaskOid, IReadOnlyCollection<Guid> sourceEntryOids, CancellationToken cancellationToken = default );
    }
}
