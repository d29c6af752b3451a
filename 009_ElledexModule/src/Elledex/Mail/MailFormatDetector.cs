namespace Elledex.Mail;

/// <summary>
/// File format of a stored mail.
/// </summary>
public enum MailFileFormat
{
    Unknown = 0,
    /// <summary>Outlook message (OLE compound file).</summary>
    Msg,
    /// <summary>MIME message (RFC 822 text).</summary>
    Eml,
}

/// <summary>
/// Tells MSG and EML files apart by their content, and mail files by their extension.
/// </summary>
public static class MailFormatDetector
{
    private static readonly byte[] CompoundFileSignature = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    private static readonly string[] MailExtensions = [".msg", ".eml"];

    /// <summary>True when the path ends in .msg or .eml (any case).</summary>
    public static bool HasMailExtension(string path)
        => !string.IsNullOrEmpty(path) && MailExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>True when the file exists and its content is a MSG or an EML.</summary>
    public static bool IsMailFile(string path) => DetectFile(path) != MailFileFormat.Unknown;

    /// <summary>
    /// The format by the file's first bytes: the compound file signature is MSG, a first line that
    /// is a mail header ("Name: value") is EML. Unknown when the file is missing, unreadable or
    /// neither.
    /// </summary>
    public static MailFileFormat DetectFile(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return MailFileFormat.Unknown;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            byte[] head = new byte[1024];
            int read = 0;
            while (read < head.Length)
            {
                int n = stream.Read(head, read, head.Length - read);
                if (n == 0) break;
                read += n;
            }
            return Detect(head, read);
        }
        catch (IOException)
        {
            return MailFileFormat.Unknown;
        }
        catch (UnauthorizedAccessException)
        {
            return MailFileFormat.Unknown;
        }
    }

    private static MailFileFormat Detect(byte[] head, int length)
    {
        if (length >= CompoundFileSignature.Length && CompoundFileSignature.Select((b, i) => head[i] == b).All(x => x))
        {
            return MailFileFormat.Msg;
        }

        // EML: the first non-empty line is a header field, i.e. printable ASCII name, colon.
        int start = 0;
        // Skip a UTF-8 byte order mark.
        if (length >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) start = 3;
        while (start < length && (head[start] == (byte)'\r' || head[start] == (byte)'\n')) start++;
        int nameLength = 0;
        for (int i = start; i < length; i++)
        {
            byte b = head[i];
            if (b == (byte)':')
            {
                return nameLength > 0 ? MailFileFormat.Eml : MailFileFormat.Unknown;
            }
            if (b <= 32 || b >= 127)
            {
                return MailFileFormat.Unknown;
            }
            nameLength++;
        }
        return MailFileFormat.Unknown;
    }
}
