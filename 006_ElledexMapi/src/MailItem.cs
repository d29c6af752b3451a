namespace Elledex.Mapi
{
    /// <summary>
    /// A mail read from Outlook, a MSG or an EML file, independent of Outlook: its header data, the
    /// path of its stored copy (SourceFilePath) and the paths of its extracted attachments.
    /// Attachments are always extracted into temp folders of their own; the source file belongs to
    /// the mail when OwnsSourceFile is set (a temp copy). Both are deleted by
    /// DiscardOwnedTempFiles or Dispose unless they were moved away before.
    /// </summary>
    public sealed class MailItem : IDisposable
    {
        public string Subject { get; set; }

        /// <summary>Subject used for the filed document; starts as the mail subject.</summary>
        public string DocumentSubject { get; set; }

        public string SenderName { get; set; }

        public string SenderEmailAddress { get; set; }

        /// <summary>Recipients, separated by "; ".</summary>
        public string To { get; set; }

        public string CC { get; set; }

        public string BCC { get; set; }

        public DateTime? SendDate { get; set; }

        /// <summary>Null for outgoing mails.</summary>
        public DateTime? ReceiveDate { get; set; }

        /// <summary>
        /// Date of the mail entry, as the Email business object computes it: the send date if present,
        /// otherwise the receive date; null only when both are null.
        /// </summary>
        public DateTime? EntryDate => SendDate ?? ReceiveDate;

        public bool IsOutgoing { get; set; }

        public bool IsEncrypted { get; set; }

        public bool HasAttachments { get; set; }

        /// <summary>Size of the stored file in bytes.</summary>
        public int Size { get; set; }

        public string Body { get; set; }

        public string HtmlBody { get; set; }

        /// <summary>Outlook's EntryID when the mail came from Outlook.</summary>
        public string EntryID { get; set; }

        /// <summary>Internet message id (Message-ID header).</summary>
        public string MessageId { get; set; }

        public string InReplyTo { get; set; }

        /// <summary>References header, ids separated by single spaces.</summary>
        public string References { get; set; }

        /// <summary>Where the mail file lies now.</summary>
        public string SourceFilePath { get; set; }

        /// <summary>Where the mail file is filed to; set when the destination is known.</summary>
        public string DestinationFilePath { get; set; }

        /// <summary>True when SourceFilePath is a temp copy that belongs to this mail.</summary>
        public bool OwnsSourceFile { get; set; }

        /// <summary>Paths of the extracted attachment files (temp files of this mail).</summary>
        public List<string> Attachments { get; } = [];

        /// <summary>
        /// Deletes the temp files that belong to the mail and are still in place: the owned source
        /// file and the attachment files, each with its folder when that is left empty. Files that
        /// were moved away are gone already and are skipped. Never throws.
        /// </summary>
        public void DiscardOwnedTempFiles()
        {
            if (OwnsSourceFile && !string.IsNullOrEmpty(SourceFilePath)
                && !string.Equals(SourceFilePath, DestinationFilePath, StringComparison.OrdinalIgnoreCase))
            {
                DeleteFileAndEmptyFolder(SourceFilePath);
            }
            foreach (var attachment in Attachments)
            {
                DeleteFileAndEmptyFolder(attachment);
            }
            Attachments.Clear();
        }

        public void Dispose() => DiscardOwnedTempFiles();

        public override string ToString() => Subject ?? string.Empty;

        private static void DeleteFileAndEmptyFolder(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                var folder = Path.GetDirectoryName(path);
                // Only the mail's own temp folder below the temp path is removed, and only when empty.
                if (!string.IsNullOrEmpty(folder)
                    && folder.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(folder)
                    && !Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder, false);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Encryption of a message, from its security flags (PR_SECURITY_FLAGS, low bits: 1 encrypted,
    /// 2 signed). -1 stands for "unknown" (property missing).
    /// </summary>
    public enum EncryptionKind
    {
        None = 0,
        /// <summary>Encrypted (S/MIME).</summary>
        EncryptedStandard = 1,
        Signed = 2,
        /// <summary>Encrypted and signed, as Outlook's own encryption stores it.</summary>
        EncryptedMicrosoft = 3,
    }

    /// <summary>
    /// In which form a mail from Outlook is saved to a file.
    /// </summary>
    public enum MailSaveType
    {
        /// <summary>As Outlook message (MSG, Unicode).</summary>
        Msg = 0,
        /// <summary>As PDF (attachments extracted separately).</summary>
        Pdf,
    }
}
