using DevExpress.ExpressApp.DC;

namespace Elledex.Module.BusinessObjects.Config;

/// <summary>
/// How an encrypted e-mail is stored in a task (GlobalConfig.EncryptedMailStorage).
/// </summary>
public enum EncryptedMailStorage
{
    /// <summary>Not configured: the user is asked for each encrypted mail.</summary>
    [XafDisplayName("Nachfragen")]
    Undefined = 0,
    /// <summary>As received, still encrypted (without separate attachments).</summary>
    [XafDisplayName("Verschlüsselt")]
    MsgEncrypted = 1,
    /// <summary>Decrypted.</summary>
    [XafDisplayName("Entschlüsselt")]
    MsgPlaintext = 2,
}
