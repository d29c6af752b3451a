namespace Elledex.Mail;

/// <summary>
/// How mails are read from a file or from Outlook.
/// </summary>
public sealed class MailReadOptions
{
    public static MailReadOptions Default { get; } = new();

    /// <param name="extractAttachments">Save the attachments as separate files.</param>
    /// <param name="fillBody">Read the body text.</param>
    /// <param name="dropCompressedRtfBody">Do not keep the compressed RTF body of MSG files.</param>
    /// <param name="skipDeleted">Outlook: skip mails that are in the deleted items folder.</param>
    /// <param name="cleanupOutlookAfterRead">Outlook: release the Outlook objects once read.</param>
    public MailReadOptions(bool extractAttachments = false, bool fillBody = true, bool dropCompressedRtfBody = false,
        bool skipDeleted = false, bool cleanupOutlookAfterRead = false)
    {
        ExtractAttachments = extractAttachments;
        FillBody = fillBody;
        DropCompressedRtfBody = dropCompressedRtfBody;
        SkipDeleted = skipDeleted;
        CleanupOutlookAfterRead = cleanupOutlookAfterRead;
    }

    public bool ExtractAttachments { get; }

    public bool FillBody { get; }

    public bool DropCompressedRtfBody { get; }

    public bool SkipDeleted { get; }

    public bool CleanupOutlookAfterRead { get; }
}
