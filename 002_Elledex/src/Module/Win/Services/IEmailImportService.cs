/*
 * Declares the import operations the Windows module exposes. Each method is asynchronous, accepts
 * an optional cancellation token and reports an ImportResult nested in
 * EMailImportMainWindowController. They cover folder imports for one or all profiles and imports
 * of marked Outlook mails.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using DevExpress.ExpressApp;

using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers;

using Elledex.Mapi;

namespace Elledex.Module.Win.Services;

public interface IEmailImportService
{
    Task<EMailImportMainWindowController.ImportResult> ImportFromMonitoredFolderAllProfilesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The object space defaults to null, so callers may omit it.
    /// </summary>
    Task<EMailImportMainWindowController.ImportResult> ImportFromMonitoredFolderAsync(ImportProfile profile, IObjectSpace os = null, CancellationToken cancellationToken = default);

    Task<EMailImportMainWindowController.ImportResult> ImportMarkedOLMailsAsync(ImportProfile? importProfile = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Overload that takes an explicit read-only mail collection. The profile argument is nullable
    /// and defaults to null.
    /// </summary>
    Task<EMailImportMainWindowController.ImportResult> ImportMarkedOLMailsAsync(IReadOnlyCollection<MailItem> mails, ImportProfile? importProfile = null, CancellationToken cancellationToken = default);
}
