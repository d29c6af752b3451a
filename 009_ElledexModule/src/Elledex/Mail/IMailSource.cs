using System.Threading.Tasks;
using Elledex.Mapi;

namespace Elledex.Mail;

/// <summary>
/// Where mails come from: a mail file, or the mails selected in Outlook.
/// </summary>
public interface IMailSource
{
    Task<IReadOnlyList<MailItem>> GetMailsAsync(MailReadOptions options, CancellationToken cancellationToken = default);
}

/// <summary>
/// Creates mail sources.
/// </summary>
public interface IMailSourceFactory
{
    /// <summary>The mails selected in Outlook's active explorer; noClearSelection keeps the selection.</summary>
    IMailSource FromOutlookSelection(bool noClearSelection = false);

    /// <summary>The mail in an MSG or EML file.</summary>
    IMailSource FromFile(string filePath);
}
