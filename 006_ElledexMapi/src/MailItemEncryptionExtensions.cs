using System.Threading.Tasks;
using Elledex.Mail;
using MimeKit;
using MsgReader.Outlook;

namespace Elledex.Mapi;

public static class MailItemEncryptionExtensions
{
    /// <summary>
    /// Decrypts an encrypted e-mail file (<see cref="MailItem.IsEncrypted"/>) in place: replaces <see cref="MailItem.SourceFilePath"/>
    /// with the decrypted temp file and clears the encrypted flag.
    /// The decrypted output keeps the source file format: encrypted <c>.eml</c> is decrypted via
    /// <c>MsgHelper.DecryptMsgFileSaveToEmlAsync</c>, encrypted <c>.msg</c> via
    /// <c>MsgHelper.DecryptMsgFileSaveToMsgAsync</c>.<br />
    /// If <paramref name="extractAttachments"/> is <see langword="true"/>, the decrypted file is parsed with the
    /// appropriate parser (MimeKit for decrypted EML, MsgReader for decrypted MSG) and its attachments are added to the mail.
    /// </summary>
    /// <exception cref="System.Security.Cryptography.CryptographicException">Decryption failed.</exception>
    public static async Task DecryptAsync(this MailItem mail, bool extractAttachments, CancellationToken cancellationToken = default)
    {
        // Does nothing when the mail is not encrypted or has no source file.
        if (!mail.IsEncrypted || string.IsNullOrEmpty(mail.SourceFilePath)) return;

        string encryptedPath = mail.SourceFilePath;
        // Detection is by content. Anything not detected as EML, including unknown content, goes
        // through the MSG path.
        bool isEml = MailFormatDetector.DetectFile(encryptedPath) == MailFileFormat.Eml;
        string decryptedPath = isEml
            ? await MsgHelper.DecryptMsgFileSaveToEmlAsync(encryptedPath, cancellationToken).ConfigureAwait(false)
            : await MsgHelper.DecryptMsgFileSaveToMsgAsync(encryptedPath, cancellationToken).ConfigureAwait(false);

        // The EML decryption returned the encrypted file itself - nothing could be decrypted.
        if (isEml && string.Equals(decryptedPath, encryptedPath, StringComparison.OrdinalIgnoreCase))
        {
            // Only the EML path treats getting the same path back as failure. On the MSG path the
            // same path is accepted and the flag is still cleared.
            throw new System.Security.Cryptography.CryptographicException(
                "Die E-Mail konnte nicht entschlüsselt werden: " + Path.GetFileName(encryptedPath));
        }
        // Replace the source in place, then remove the encrypted temp leftovers.
        if (!string.Equals(decryptedPath, encryptedPath, StringComparison.OrdinalIgnoreCase))
        {
            decryptedPath = GiveOriginalName(decryptedPath, encryptedPath);
            // Ownership is read before it is overwritten, so the encrypted file is deleted only if
            // this mail owned it.
            bool ownedEncrypted = mail.OwnsSourceFile;
            mail.SourceFilePath = decryptedPath;
            mail.Size = (int)new FileInfo(decryptedPath).Length;
            mail.OwnsSourceFile = true;
            if (ownedEncrypted)
            {
                try
                {
                    File.Delete(encryptedPath);
                    string? encryptedDirectory = Path.GetDirectoryName(encryptedPath);
                    // The encrypted file's folder is removed only if it lies under the temp root
                    // and is now empty.
                    string tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\');
                    if (!string.IsNullOrEmpty(encryptedDirectory)
                        && Path.GetFullPath(encryptedDirectory).StartsWith(tempRoot + "\\", StringComparison.OrdinalIgnoreCase)
                        && !Directory.EnumerateFileSystemEntries(encryptedDirectory).Any())
                    {
                        Directory.Delete(encryptedDirectory);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        // Cleared on every path that gets here, including when the source path did not change.
        mail.IsEncrypted = false;

        // Extract attachments now, from the decrypted file.
        if (extractAttachments && isEml)
        {
            // Attachment names are appended to any already on the mail, not substituted for them.
            using var decryptedMessage = MimeMessage.Load(mail.SourceFilePath);
            foreach (string name in OutlookExtensions.ExtractAttachments(decryptedMessage).ToList())
                mail.Attachments.Add(name);
        }
        else if (extractAttachments)
        {
            using var decryptedMessage = new Storage.Message(mail.SourceFilePath, FileAccess.Read);
            foreach (string name in OutlookExtensions.ExtractAttachments(decryptedMessage).ToList())
                mail.Attachments.Add(name);
        }
    }

    /// <summary>
    /// Moves <paramref name="decryptedPath"/> into a new temp directory, named after the encrypted mail file
    /// with the decrypted file's extension.<br />
    /// The name is sanitized via <see cref="OutlookExtensions.ToSafeFileName(string, string)"/>.
    /// </summary>
    private static string GiveOriginalName(string decryptedPath, string encryptedPath)
    {
        // "Report.msg" decrypted to "x.eml" ends up as "Report.eml" in a new temp folder. On IO,
        // access or argument errors the decrypted file keeps its path.
        try
        {
            string desired = Path.ChangeExtension(OutlookExtensions.ToSafeFileName(Path.GetFileName(encryptedPath), "Email"), Path.GetExtension(decryptedPath));
            string newPath = Path.Combine(OutlookExtensions.NewAttachmentTempDirectory(), desired);
            File.Move(decryptedPath, newPath);
            return newPath;
        }
        catch (IOException) { return decryptedPath; } // keep the decrypted file if it cannot be renamed
        catch (UnauthorizedAccessException) { return decryptedPath; }
        catch (ArgumentException) { return decryptedPath; } // invalid character (e. g. ':'), see Extensions.ReplaceInvalidFileNameChars
    }
}
