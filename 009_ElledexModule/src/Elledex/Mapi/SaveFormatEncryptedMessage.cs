namespace Elledex.Mapi
{
    /// <summary>
    /// In which form an encrypted mail is filed.
    /// </summary>
    public enum SaveFormatEncryptedMessage
    {
        /// <summary>Decrypted and saved as EML.</summary>
        Eml = 0,
        /// <summary>The encrypted MSG as received.</summary>
        MsgEncrypted,
        /// <summary>Decrypted and saved as MSG.</summary>
        MsgPlaintext,
        /// <summary>Encrypted with a PIN (password based).</summary>
        PinEncrypted,
        /// <summary>Encrypted for a certificate found in the directory (LDAP).</summary>
        LdapEncrypted,
    }
}
