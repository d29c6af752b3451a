using System.Threading.Tasks;

namespace Elledex.Mail;

/// <summary>
/// Decrypts S/MIME encrypted mails (MSG or EML) into new temp files.
/// </summary>
public interface IMailDecryptionService
{
    /// <summary>Decrypts the mail into a new .eml file in a temp folder and returns its path.</summary>
    Task<string> DecryptToEmlAsync(string encryptedPath, CancellationToken cancellationToken = default);

    /// <summary>Decrypts the mail into a new .msg file in a temp folder and returns its path.</summary>
    Task<string> DecryptToMsgAsync(string encryptedPath, CancellationToken cancellationToken = default);
}
