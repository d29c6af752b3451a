using System.Threading.Tasks;
using Elledex.Mail;
using MimeKit.Cryptography;
using MsgReader;
using MsgReader.Outlook;
using Elledex.Mapi.Internal;

namespace Elledex.Mapi
{
    public static class MsgHelper
    {
        /// <summary>
        /// One service shared by all calls. It gets its S/MIME context through a factory delegate.
        /// </summary>
        private static readonly IMailDecryptionService Decryption = new MailDecryptionService(() => new WindowsSecureMimeContext());

        /// <summary>
        /// Extracts the contents of the specified .msg file to a temp folder (with 10s timeout).
        /// </summary>
        /// <param name="file">The path to the .msg file to extract</param>
        public static async Task<string> ExtractMsgFileToFolderAsync(string file)
        {
            // Each phase has its own 10 s budget, so extraction plus the decryption retry can take
            // about 20 s in all.
            TimeSpan timeout = TimeSpan.FromSeconds(10);
            try
            {
                // An encrypted file is decrypted to EML first and then extracted again, with a new timeout.
                using var timeoutToken = new CancellationTokenSource(timeout);
                try
                {
                    return await ExtractToTempFolderAsync(file, timeoutToken.Token).ConfigureAwait(false);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // Decryption and the second extraction share this one token.
                    using var decryptionToken = new CancellationTokenSource(timeout);
                    file = await DecryptMsgFileSaveToEmlAsync(file, decryptionToken.Token).ConfigureAwait(false);
                    return await ExtractToTempFolderAsync(file, decryptionToken.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from either token becomes a TimeoutException. After decryption,
                // file names the decrypted path.
                throw new TimeoutException($"Die Extraktion der MSG-Datei '{file}' hat das Timeout von {timeout.TotalSeconds} Sekunden überschritten.");
            }
        }

        /// <summary>
        /// Decrypts an encrypted .msg/.eml file to a new .eml file in the system temp directory.<br />
        /// Handling is delegated to <see cref="IMailDecryptionService"/>.
        /// </summary>
        public static Task<string> DecryptMsgFileSaveToEmlAsync(string encryptedMsgPath, CancellationToken ct = default)
            => Decryption.DecryptToEmlAsync(encryptedMsgPath, ct);

        /// <summary>
        /// Decrypts an encrypted .msg/.eml file to a .msg file in the system temp directory
        /// via <see cref="IMailDecryptionService"/>.
        /// </summary>
        public static Task<string> DecryptMsgFileSaveToMsgAsync(string encryptedMsgPath, CancellationToken ct = default)
            => Decryption.DecryptToMsgAsync(encryptedMsgPath, ct);

        /// <summary>
        /// Returns the first extracted file on the first extraction and the existing .htm file on
        /// later calls. If the file does not exist, the input path is returned.
        /// </summary>
        internal static async Task<string> ExtractToTempFolderAsync(string file, CancellationToken ct)
        {
            return await Task.Run(() =>
            {
                FileInfo FI = new FileInfo(file);
                if (FI.Exists == true)
                {
                    DirectoryInfo DIAttachmentStamm = FI.GetTempFolderFromFilePath();

                    //Da bei großen Anhängen ein Wechsel zwischen Dateien stattfindet, kann eine zeitweilige Prüfung eines PDF in Attachment-Ordner auf ocr fehlschlagen. Nur für die erste Extraktion aktiv.
                    if (DIAttachmentStamm.EnumerateFiles().Count() == 0)
                    {
                        // Cancellation is checked only before the reader starts. ExtractToFolder
                        // itself runs to the end.
                        ct.ThrowIfCancellationRequested();
                        var reader = new Reader();
                        string[] AttachmentFileNames = reader.ExtractToFolder(FI.FullName, DIAttachmentStamm.FullName, ReaderHyperLinks.None, null, null, false);
                        var error = reader.GetErrorMessage();
                        // Throws even though files may already be in the folder. A later call then
                        // finds the folder not empty and returns the .htm file.
                        if (string.IsNullOrEmpty(error) == false) //hier wird Falsche Uchstabe im Dateinamen gemeldet
                            throw new Exception(error);
                        return AttachmentFileNames.FirstOrDefault();
                    }
                    else
                    {
                        //Bereits extrahiert: vorhandene HTML-Datei zurückgeben
                        FileInfo fi = DIAttachmentStamm.EnumerateFiles("*.htm").FirstOrDefault(x => x.Extension == ".htm");
                        // On Windows "*.htm" also matches ".html". The Extension check keeps only
                        // ".htm". Null if there is none.
                        return fi?.FullName;
                    }
                }
                return file;
            }, ct).ConfigureAwait(false);
        }
    }
}
