/*
 * Decrypts S/MIME-encrypted mail files into new, unencrypted files in a temp folder. Decrypt turns
 * the input into a MimeMessage. An EML is loaded directly; for an MSG, a message is rebuilt from
 * the MSG's headers and its p7m attachment. It then requires enveloped data and replaces the body
 * with the content decrypted by a context from the injected factory. DecryptToEmlAsync writes that
 * message to a fresh temp folder. DecryptToMsgAsync builds on it, converts the EML to an MSG
 * beside it and removes the intermediate EML. The returned file and its folder are left for the
 * caller.
 */
using System.Security.Cryptography;
using System.Threading.Tasks;
using Elledex.Mail;
using MimeKit;
using MimeKit.Cryptography;
using Message = MsgReader.Outlook.Storage.Message;

namespace Elledex.Mapi
{
    /// <summary>
    /// S/MIME decryption of stored mails with MimeKit. An EML must have an application/pkcs7-mime
    /// body; an encrypted MSG carries it as the attachment "smime.p7m", and its headers are taken
    /// over from the MSG. The certificates come from the context the factory creates (e.g. the
    /// Windows certificate store).
    /// </summary>
    public sealed class MailDecryptionService : IMailDecryptionService
    {
        /// <summary>
        /// Called once for each decryption, and the context is disposed right after it, so
        /// concurrent calls never share a context.
        /// </summary>
        private readonly Func<SecureMimeContext> _contextFactory;

        public MailDecryptionService(Func<SecureMimeContext> contextFactory)
        {
            _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        }

        /// <summary>
        /// Runs the blocking load, decrypt and write on the thread pool; the token stops the task
        /// from starting and is also passed to loading and writing.
        /// </summary>
        public Task<string> DecryptToEmlAsync(string encryptedPath, CancellationToken cancellationToken = default)
            => Task.Run(() =>
            {
                var message = Decrypt(encryptedPath, cancellationToken);
                var emlPath = NewTempPath(encryptedPath, "eml");
                message.WriteTo(emlPath, cancellationToken);
                return emlPath;
            }, cancellationToken);

        public async Task<string> DecryptToMsgAsync(string encryptedPath, CancellationToken cancellationToken = default)
        {
            // Awaited first so that the EML file exists before the conversion starts; a decryption
            // failure propagates and no MSG is attempted.
            var emlPath = await DecryptToEmlAsync(encryptedPath, cancellationToken).ConfigureAwait(false);
            return await Task.Run(() =>
            {
                // The MSG goes into the same private temp folder under the same name, e.g.
                // "…\k3f9x2\Offer.eml" becomes "…\k3f9x2\Offer.msg".
                var msgPath = Path.ChangeExtension(emlPath, "msg");
                MsgKit.Converter.ConvertEmlToMsg(emlPath, msgPath);
                // Only the intermediate EML is removed. If the conversion throws, this is not
                // reached and the EML stays in the temp folder.
                TryDelete(emlPath);
                return msgPath;
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The decrypted message. Throws a CryptographicException when the mail is not encrypted or
        /// no matching private key is available.
        /// </summary>
        private MimeMessage Decrypt(string encryptedPath, CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrEmpty(encryptedPath);
            // Anything the detector does not report as MSG is handed to MimeKit as a MIME file.
            var message = MailFormatDetector.DetectFile(encryptedPath) == MailFileFormat.Msg
                ? LoadFromMsg(encryptedPath)
                : MimeMessage.Load(encryptedPath, cancellationToken);

            // Plain and signed-only mails are rejected here, before any certificate context is
            // created.
            if (message.Body is not ApplicationPkcs7Mime pkcs7 || pkcs7.SecureMimeType != SecureMimeType.EnvelopedData)
                throw new CryptographicException("Die E-Mail ist nicht S/MIME-verschlüsselt.");

            using var context = _contextFactory();
            try
            {
                // Only the body is replaced, so the subject, addresses and date of the loaded
                // message stay as they were.
                message.Body = pkcs7.Decrypt(context, cancellationToken);
            }
            catch (Org.BouncyCastle.Cms.CmsException ex)
            {
                // MimeKit's BouncyCastle contexts report a missing key as CmsException.
                throw new CryptographicException(ex.Message, ex);
            }
            return message;
        }

        /// <summary>
        /// A MIME message with the MSG's headers and its "smime.p7m" attachment as body.
        /// </summary>
        private static MimeMessage LoadFromMsg(string path)
        {
            using var msg = new Message(path, FileAccess.Read);
            // Takes the first attachment, in attachment order, that is named "smime.p7m" or ends
            // with ".p7m"; an exactly named one is not preferred over an earlier ".p7m" one.
            var p7m = msg.Attachments.OfType<Message.Attachment>()
                .FirstOrDefault(a => string.Equals(a.FileName, "smime.p7m", StringComparison.OrdinalIgnoreCase)
                                     || (a.FileName ?? string.Empty).EndsWith(".p7m", StringComparison.OrdinalIgnoreCase))
                ?? throw new CryptographicException("Die MSG-Datei enthält keinen S/MIME-Inhalt (smime.p7m).");

            var message = new MimeMessage { Subject = msg.Subject ?? string.Empty };
            if (msg.SentOn.HasValue) message.Date = msg.SentOn.Value;
            if (!string.IsNullOrWhiteSpace(msg.Sender?.Email))
                message.From.Add(new MailboxAddress(msg.Sender.DisplayName ?? string.Empty, msg.Sender.Email));
            // Recipients without an address are skipped; every type other than Cc and Bcc is
            // treated as To.
            foreach (var recipient in msg.Recipients.Where(r => !string.IsNullOrWhiteSpace(r.Email)))
            {
                var address = new MailboxAddress(recipient.DisplayName ?? string.Empty, recipient.Email);
                switch (recipient.Type)
                {
                    case MsgReader.Outlook.RecipientType.Cc: message.Cc.Add(address); break;
                    case MsgReader.Outlook.RecipientType.Bcc: message.Bcc.Add(address); break;
                    default: message.To.Add(address); break;
                }
            }
            // Wraps the raw attachment bytes as enveloped data, so the check in Decrypt accepts
            // the rebuilt message.
            message.Body = new ApplicationPkcs7Mime(SecureMimeType.EnvelopedData, new MemoryStream(p7m.Data));
            return message;
        }

        private static string NewTempPath(string sourcePath, string extension)
        {
            // A random file name with its dot removed serves as a folder of its own for each call,
            // so two sources with the same name never overwrite each other.
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName().Replace(".", ""));
            Directory.CreateDirectory(folder);
            var name = Path.GetFileNameWithoutExtension(sourcePath);
            // A path without a file name still yields a usable name, e.g. "Email.eml".
            if (string.IsNullOrWhiteSpace(name)) name = "Email";
            return Path.Combine(folder, name + "." + extension);
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
