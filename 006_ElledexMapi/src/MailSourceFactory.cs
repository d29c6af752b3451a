/*
 * Creates the mail sources callers read from: one for the current Outlook selection, or one for a
 * single EML or MSG file on disk.
 */
using Elledex.Mail;

namespace Elledex.Mapi
{
    /// <summary>Фабрика mail-источников.</summary>
    public sealed class MailSourceFactory : IMailSourceFactory
    {
        public IMailSource FromOutlookSelection(bool noClearSelection = false)
        {
            return new OutlookSelectionMailSource(noClearSelection);
        }

        public IMailSource FromFile(string filePath)
        {
            return new MailFileSource(filePath);
        }
    }
}
