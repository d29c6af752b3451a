using DevExpress.ExpressApp.DC;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// How a new mail relates to an existing one: a new mail (None), a reply, a reply to all, or a forward.
/// </summary>
public enum MailReplyOption
{
    [XafDisplayName("Keine")]
    None = 0,
    [XafDisplayName("Antworten")]
    Reply = 1,
    [XafDisplayName("Allen antworten")]
    ReplyAll = 2,
    [XafDisplayName("Weiterleiten")]
    Forward = 3,
}
