/*
 * Turns a mail file or an uploaded stream into a MailItem, picking the EML or MSG parser by the
 * file's signature and falling back to the name's extension when the signature is unknown.
 * ReadAsync first copies the stream into its own temp folder, gives the copy the right extension,
 * and parses it on the thread pool. The temp file then either passes to the mail through
 * OwnsSourceFile or is deleted together with its folder.
 */
using System.Threading.Tasks;
using System.IO;
using Elledex.Mail;
using MsgReader.Outlook;
using Elledex.Mapi.Internal;

namespace Elledex.Mapi
{
    /// <summary>
    /// Файловый адаптер формат/кодировка → <see cref="MailItem"/>. Формат определяется по сигнатуре файла, не по расширению.
    /// </summary>
    public static class MailFileReader
    {
        public static MailItem Read(string filePath, MailReadOptions options)
        {
            // Throws for a null or empty path; a null options object falls back to
            // MailReadOptions.Default below.
            ArgumentException.ThrowIfNullOrEmpty(filePath);
            options ??= MailReadOptions.Default;

            // Anything not detected as EML, including an unrecognised file without an .eml name,
            // goes to the MSG parser.
            return ResolveFormat(filePath) == MailFileFormat.Eml ? 
                OutlookExtensions.GetMailItemFromEMLFile(filePath, options.ExtractAttachments, options.FillBody ) : 
                OutlookExtensions.GetMailItemFromMSGFile(filePath, options.ExtractAttachments, options.FillBody );
        }

        /// <summary>Asynchronously reads mail from a stream (e. g. an HTTP upload via <c>IFormFile.OpenReadStream()</c>).</summary>
        public static async Task<MailItem> ReadAsync(Stream stream, string fileName, MailReadOptions options, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(stream);
            options ??= MailReadOptions.Default;

            // GetTempFileName creates a new folder, so the file does not exist yet, and the ".tmp"
            // extension is replaced once the format is known.
            string tempPath = Internal.Extensions.GetTempFileName(Path.GetFileNameWithoutExtension(fileName), "tmp");
            try
            {
                // CreateNew fails if the file already exists instead of overwriting it.
                using (var target = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                 bufferSize: 81920, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    // A cancellation during the copy ends up in the catch below, which removes the
                    // partial file and its folder.
                    await stream.CopyToAsync(target, 81920, cancellationToken).ConfigureAwait(false);
                }

                var format = MailFormatDetector.DetectFile(tempPath);
                // The temp copy's name says nothing about its format, so the caller's file name is
                // used for the fallback instead.
                if (format == MailFileFormat.Unknown) format = OutlookExtensions.IsEmlFile(fileName) ? MailFileFormat.Eml : MailFileFormat.Msg;
                string finalPath = Path.ChangeExtension(tempPath, format == MailFileFormat.Eml ? "eml" : "msg");
                if (!string.Equals(tempPath, finalPath, StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(tempPath, finalPath);
                    // tempPath is updated so that the reading and the cleanup both use the renamed
                    // file.
                    tempPath = finalPath;
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Read is synchronous, so it runs on the thread pool to keep the caller's thread
                // free.
                var mail = await Task.Run(() => Read(tempPath, options), cancellationToken).ConfigureAwait(false);

                // If the mail keeps no reference to its source file, the temp copy and its folder
                // are no longer needed.
                if (string.IsNullOrEmpty(mail.SourceFilePath))
                {
                    TryDelete(tempPath);
                    TryDeleteDirectory(Path.GetDirectoryName(tempPath));
                    return mail;
                }

                // The mail now owns the temp file; it is not deleted here, and its cleanup is left
                // to code that checks OwnsSourceFile.
                mail.OwnsSourceFile = true;
                return mail;
            }
            catch
            {
                // Any failure after the temp path was chosen removes the file and folder, then
                // rethrows with the original stack.
                TryDelete(tempPath);
                TryDeleteDirectory(Path.GetDirectoryName(tempPath));
                throw;
            }
        }

        private static MailFileFormat ResolveFormat(string filePath)
        {
            var format = MailFormatDetector.DetectFile(filePath);
            if (format != MailFileFormat.Unknown) return format;
            return OutlookExtensions.IsEmlFile(filePath) ? MailFileFormat.Eml : MailFileFormat.Msg;
        }
        
        /// <summary>
        /// Only IO and access errors are swallowed; any other exception still reaches the caller.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static void TryDeleteDirectory(string? directory)
        {
            // With recursive set to false, a folder that is not empty throws IOException, which is
            // swallowed, so only an empty folder is removed.
            try { if (!string.IsNullOrEmpty(directory)) Directory.Delete(directory, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
