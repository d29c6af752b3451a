using System.Security.Cryptography;
using System.Threading.Tasks;
using DevExpress.ExpressApp;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Services;

namespace Elledex.Extensions;

public static class MailEncryptionExtensions
{
    /// <summary>
    /// Any other storage value, including one added to the enum later, falls back to Eml.
    /// </summary>
    public static SaveFormatEncryptedMessage ToSaveFormat(this EncryptedMailStorage storage) => storage switch
    {
        EncryptedMailStorage.MsgEncrypted => SaveFormatEncryptedMessage.MsgEncrypted,
        EncryptedMailStorage.MsgPlaintext => SaveFormatEncryptedMessage.MsgPlaintext,
        _ => SaveFormatEncryptedMessage.Eml
    };

    /// <summary>
    /// Decides for an encrypted mail whether it is filed decrypted: MsgEncrypted keeps it
    /// encrypted, MsgPlaintext decrypts it, otherwise (no storage mode configured) the user is
    /// asked through the messaging service (without one it stays encrypted). A mail that cannot be
    /// decrypted (no key) stays encrypted and the user is told. Unencrypted mails are left as they are.
    /// </summary>
    public static async Task ResolveEncryptionAsync(this MailItem mail, IMessagingService messaging, SaveFormatEncryptedMessage format,
        bool extractAttachments = false, bool isFileImport = false)
    {
        if (mail is null || !mail.IsEncrypted) return;

        var subject = mail.Subject ?? string.Empty;
        bool decrypt = format switch
        {
            SaveFormatEncryptedMessage.MsgEncrypted => false,
            SaveFormatEncryptedMessage.MsgPlaintext => true,
            _ => messaging is not null && await messaging.GetUserChoiceAsync(
                $"Die E-Mail '{subject}' ist verschlüsselt." + Environment.NewLine + Environment.NewLine
                + $"Soll sie entschlüsselt {(isFileImport ? "importiert" : "im Vorgang abgelegt")} werden?", "Verschlüsselte E-Mail").ConfigureAwait(true)
        };
        if (!decrypt) return;

        try
        {
            await mail.DecryptAsync(extractAttachments).ConfigureAwait(true);
        }
        catch (CryptographicException ex)
        {
            messaging?.ShowInfoBox($"Die E-Mail '{subject}' konnte nicht entschlüsselt werden und wird verschlüsselt abgelegt."
                + Environment.NewLine + ex.Message, "Verschlüsselte E-Mail");
        }
    }
}
