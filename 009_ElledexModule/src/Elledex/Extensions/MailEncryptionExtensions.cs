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
}
