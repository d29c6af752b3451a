using System;
using NetOffice.OutlookApi;

namespace Elledex.Mapi
{
    /// <summary>Access to the Word editor of an Outlook mail.</summary>
    public static class MailItemWordExtensions
    {
        /// <summary>
        /// The mail's body as a Word document (the WordEditor of its inspector); null when the mail
        /// has no Word editor or Outlook refuses access.
        /// </summary>
        public static NetOffice.WordApi.Document TryGetWordDocumentBody(this NetOffice.OutlookApi.MailItem mail)
        {
            if (mail is null)
                return null;
            try
            {
                return mail.GetInspector?.WordEditor as NetOffice.WordApi.Document;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
