using System;

namespace Elledex.Mapi
{
    /// <summary>Thread information of a mail, worked out from its Message-ID, In-Reply-To and References headers.</summary>
    public static class MailItemThreadExtensions
    {
        extension(MailItem mail)
        {
            /// <summary>
            /// Id of the first mail of the thread: the first id of References, else In-Reply-To, else
            /// the mail's own Message-ID (a mail that starts a thread is its own root); null when the
            /// mail has none of them.
            /// </summary>
            public string ThreadRootId
            {
                get
                {
                    var references = mail.References?.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
                    if (references is { Length: > 0 })
                        return references[0];
                    if (!string.IsNullOrWhiteSpace(mail.InReplyTo))
                        return mail.InReplyTo.Trim();
                    return string.IsNullOrWhiteSpace(mail.MessageId) ? null : mail.MessageId.Trim();
                }
            }
        }
    }
}
