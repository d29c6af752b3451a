/*
 * An email stored as a Document subtype, with To, CC, BCC, sender, send and receive dates, an
 * attachment flag, and threading headers (message id, references, reply target and thread root).
 * Type is always Email: it is set after the base constructor has set Document, and again on every
 * file name change, which replaces Document's extension mapping. EntryDate gives one date for
 * sorting and filtering, whether the mail was sent or received.
 */
using System.ComponentModel;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Xpo;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Validation;
using DevExpress.Data.Filtering;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// With ParentTable mapping, Email has no table of its own, and its columns are added to Document's
/// table. Indices defines one composite index over ReceiveDate and SenderAddress.
/// </summary>
[ImageName("glyph_mail"), MapInheritance(MapInheritanceType.ParentTable), Indices("ReceiveDate;SenderAddress")]
[XafDisplayName("E-Mail")]
[NavigationItem(false)]
public class Email : Document
{
    public override void AfterConstruction()
    {
        base.AfterConstruction();
        // Document.AfterConstruction has already set Type to Document, and this replaces it.
        Type = EntryType.Email;
    }
    public Email(Session session) : base(session) { }

    private bool _hasAttachment;
    private DateTime? _receiveDate;
    private DateTime? _sendDate;
    private string? _cC;
    private string? _bCC;
    private string? _senderName;
    private string? _senderAddress;
    private string? _to;
    private string? _messageId;
    private string? _references;
    private string? _inReplyTo;
    private string? _threadRootId;

    /// <summary>
    /// The recipient lists To, CC and BCC are stored as plain strings of up to 5000 characters
    /// each.
    /// </summary>
    [XafDisplayName("An"), Size(5000)]
    public string? To
    {
        get => _to;
        set => SetPropertyValue(nameof(To), ref _to, value);
    }

    // RFC 5322 Message-ID-Kopfzeile, z. B. "<abc123@mail.example.com>".
    // Eindeutige Kennung einer einzelnen Mail.
    [XafDisplayName("Message-ID"), Size(500), Indexed]
    public string? MessageId
    {
        get => _messageId;
        set => SetPropertyValue(nameof(MessageId), ref _messageId, value);
    }

    // RFC 5322 References-Kopfzeile: Liste der vorherigen Message-IDs
    // eines Threads (Leerzeichen-getrennt).
    [XafDisplayName("References"), Size(SizeAttribute.Unlimited)]
    public string? References
    {
        get => _references;
        set => SetPropertyValue(nameof(References), ref _references, value);
    }

    // Die Message-ID, auf die diese Mail direkt antwortet.
    [XafDisplayName("In-Reply-To"), Size(500), Indexed]
    public string? InReplyTo
    {
        get => _inReplyTo;
        set => SetPropertyValue(nameof(InReplyTo), ref _inReplyTo, value);
    }

    // Wurzelbezeichner eines Threads.
    [XafDisplayName("Thread (Wurzel-ID)"), Size(500), Indexed]
    public string? ThreadRootId
    {
        get => _threadRootId;
        set => SetPropertyValue(nameof(ThreadRootId), ref _threadRootId, value);
    }

    [XafDisplayName("Von"), Size(255)]
    public string? SenderAddress
    {
        get => _senderAddress;
        set => SetPropertyValue(nameof(SenderAddress), ref _senderAddress, value);
    }

    /// <summary>
    /// Browsable(false) hides SenderName from the views, but it is still stored.
    /// </summary>
    [XafDisplayName("Von (Name)"), Size(100), Browsable(false)]
    public string? SenderName
    {
        get => _senderName;
        set => SetPropertyValue(nameof(SenderName), ref _senderName, value);
    }

    [Size(5000)]
    public string? BCC
    {
        get => _bCC;
        set => SetPropertyValue(nameof(BCC), ref _bCC, value);
    }

    [Size(5000)]
    public string? CC
    {
        get => _cC;
        set => SetPropertyValue(nameof(CC), ref _cC, value);
    }

    [XafDisplayName("Erhalten"), ModelDefault("DisplayFormat", "G")]
    public DateTime? ReceiveDate
    {
        get => _receiveDate;
        set => SetPropertyValue(nameof(ReceiveDate), ref _receiveDate, value);
    }

    [XafDisplayName("Gesendet"), ModelDefault("DisplayFormat", "G")]
    public DateTime? SendDate
    {
        get => _sendDate;
        set => SetPropertyValue(nameof(SendDate), ref _sendDate, value);
    }

    /// <summary>
    /// This alias is evaluated both in memory through EvaluateAlias and in database criteria. It
    /// uses SendDate when it is set and ReceiveDate otherwise. For example, a sent mail with
    /// SendDate 10:00 and no ReceiveDate shows 10:00, and a mail with both dates shows SendDate. It
    /// is null only when both dates are null.
    /// </summary>
    [XafDisplayName("Datum")]
    [ModelDefault("DisplayFormat", "G")]
    [PersistentAlias("Iif(IsNull(SendDate), ReceiveDate, SendDate)")]
    public DateTime? EntryDate => (DateTime?)EvaluateAlias(nameof(EntryDate));

    [XafDisplayName("Anlage")]
    public bool HasAttachments
    {
        get => _hasAttachment;
        set => SetPropertyValue(nameof(HasAttachments), ref _hasAttachment, value);
    }

    /// <summary>
    /// The override does not call Document's mapping, so attaching a file named "report.pdf" still
    /// leaves Type as Email.
    /// </summary>
    protected override void OnFileNameChanged()
    {
        Type = EntryType.Email;
    }
}
