namespace Elledex.Mapi
{
    /// <summary>
    /// In which form an encrypted mail is filed.
    /// </summary>
    public enum SaveFormatEncryptedMessage
    {
        /// <summary>No storage mode configured: the user is asked; decrypted mails keep their file format.</summary>
        Eml = 0,
        /// <summary>The encrypted MSG as received.</summary>
        MsgEncrypted,
        /// <summary>Decrypted and saved as MSG.</summary>
        MsgPlaintext,
    }
}
