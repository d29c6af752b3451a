// Stand-in for NetOffice Outlook items (NetOffice.OutlookApi): mail, meeting, appointment and contact items with
// their recipients, attachments and properties, kept in memory. Display/Send/Save/Delete act on the in-memory
// session (Send files the mail into the sent folder), so the product's results can be read back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using NetOffice.OutlookApi.Enums;

namespace NetOffice.OutlookApi
{
    /// <summary>What all Outlook items share (not a NetOffice type: the common base of the in-memory items).</summary>
    public abstract partial class OutlookItem : COMObject
    {
        private string _subject;
        private string _body;
        private Inspector _inspector;

        protected OutlookItem(NameSpace session, MAPIFolder parentFolder)
        {
            Session = session;
            ParentFolder = parentFolder;
            EntryID = string.Empty;
            CreationTime = DateTime.Now;
            LastModificationTime = CreationTime;
            UserProperties = new UserProperties();
            PropertyAccessor = new PropertyAccessor(GetKnownProperty, UserProperties);
            Attachments = new Attachments();
        }

        internal MAPIFolder ParentFolder { get; set; }

        internal abstract string KindCaption { get; }

        public NameSpace Session { get; }

        public Application Application => Session.Application;

        /// <summary>The folder holding the item.</summary>
        public object Parent => ParentFolder;

        /// <summary>Empty until the item is saved the first time.</summary>
        public string EntryID { get; internal set; }

        public abstract string MessageClass { get; }

        public string Subject
        {
            get => _subject;
            set
            {
                _subject = value;
                Saved = false;
            }
        }

        public string Body
        {
            get => _body;
            set
            {
                _body = value;
                Saved = false;
                OnBodyChanged();
            }
        }

        public string Categories { get; set; }

        public DateTime CreationTime { get; internal set; }

        public DateTime LastModificationTime { get; internal set; }

        public bool Saved { get; protected internal set; }

        public bool UnRead { get; set; }

        public OlFlagStatus FlagStatus { get; set; }

        public UserProperties UserProperties { get; }

        public PropertyAccessor PropertyAccessor { get; }

        public Attachments Attachments { get; }

        public Inspector GetInspector => _inspector ??= new Inspector(Session, this);

        protected virtual void OnBodyChanged()
        {
        }

        internal virtual void SetBodyFromEditor(string text) => Body = text;

        /// <summary>Opens the item's inspector (no window here: the inspector is recorded as open).</summary>
        public void Display(object modal = null) => GetInspector.Display(modal);

        public void Close(OlInspectorClose saveMode) => _inspector?.Close(saveMode);

        /// <summary>Stores the item in its folder; the first save gives it an EntryID.</summary>
        public virtual void Save()
        {
            if (string.IsNullOrEmpty(EntryID))
                EntryID = Ids.NewEntryId();
            LastModificationTime = DateTime.Now;
            ParentFolder?.AddItem(this);
            Saved = true;
        }

        /// <summary>Moves the item to Deleted Items, or removes it for good when it is already there.</summary>
        public void Delete()
        {
            var deleted = Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            ParentFolder?.RemoveItem(this);
            if (ParentFolder != deleted && !string.IsNullOrEmpty(EntryID))
            {
                ParentFolder = deleted;
                deleted.AddItem(this);
            }
        }

        public object Move(MAPIFolder destFldr)
        {
            ParentFolder?.RemoveItem(this);
            ParentFolder = destFldr;
            if (string.IsNullOrEmpty(EntryID)) EntryID = Ids.NewEntryId();
            destFldr.AddItem(this);
            return this;
        }

        /// <summary>Writes the item to a file: text, HTML/MHTML, vCard or an Outlook .msg file.</summary>
        public void SaveAs(string path, object type = null)
        {
            var saveType = type is OlSaveAsType t ? t : type is int n ? (OlSaveAsType)n : OlSaveAsType.olMSGUnicode;
            switch (saveType)
            {
                // Only a Subject line and the body are written here, whereas Outlook's text export
                // also lists header lines such as From, Sent and To above the body.
                case OlSaveAsType.olTXT:
                    File.WriteAllText(path, $"Subject: {Subject}{Environment.NewLine}{Environment.NewLine}{Body}", Encoding.UTF8);
                    break;
                case OlSaveAsType.olHTML:
                // MHTML gets the same single HTML document as olHTML, not the MIME archive that
                // Outlook writes for this format.
                case OlSaveAsType.olMHTML:
                    File.WriteAllText(path, HtmlForSave(), Encoding.UTF8);
                    break;
                case OlSaveAsType.olMSG:
                case OlSaveAsType.olMSGUnicode:
                    MsgFiles.Write(this, path);
                    break;
                case OlSaveAsType.olVCard when this is ContactItem contact:
                    File.WriteAllText(path, contact.ToVCard(), Encoding.UTF8);
                    break;
                // Formats such as olRTF or olICal always throw in this stub, while Outlook writes
                // them for the item kinds that support them.
                default:
                    throw new COMException($"Saving a {KindCaption} as {saveType} is not supported by the in-memory Outlook.");
            }
        }

        internal virtual string HtmlForSave()
            => "<html><head><title>" + WebUtility.HtmlEncode(Subject) + "</title></head><body><pre>" + WebUtility.HtmlEncode(Body) + "</pre></body></html>";

        /// <summary>Values of MAPI properties that Outlook derives from the item itself.</summary>
        protected virtual object GetKnownProperty(string schemaName)
        {
            // Only these few schema names are derived from the item; Outlook derives many more
            // MAPI properties from an item, so other names come back null here and then fall
            // through to user properties or a COMException.
            switch (schemaName.ToLowerInvariant())
            {
                case "urn:schemas:httpmail:subject":
                case "http://schemas.microsoft.com/mapi/proptag/0x0037001f":
                    return Subject;
                case "urn:schemas:httpmail:textdescription":
                case "http://schemas.microsoft.com/mapi/proptag/0x1000001f":
                    return Body;
                case "urn:schemas:httpmail:hasattachment":
                    return Attachments.Count > 0;
                case "http://schemas.microsoft.com/mapi/proptag/0x001a001f":
                    return MessageClass;
            }
            return null;
        }

        /// <summary>A property for filters and tables: "[Name]"-style item properties, then MAPI schema names, then user properties.</summary>
        internal bool TryGetFilterValue(string name, out object value)
        {
            var property = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                value = property.GetValue(this);
                return true;
            }
            if (PropertyAccessor.TryGetProperty(name, out value))
                return true;
            var userProperty = UserProperties.Find(name);
            value = userProperty?.Value;
            return userProperty != null;
        }
    }

    public delegate void MailItem_SendEventHandler(ref bool Cancel);

    public partial class _MailItem : OutlookItem
    {
        internal _MailItem(NameSpace session, MAPIFolder parentFolder) : base(session, parentFolder)
        {
        }

        internal override string KindCaption => "Message";

        public override string MessageClass => "IPM.Note";
    }

    public partial class MailItem : _MailItem
    {
        private string _htmlBody;
        private bool _syncingBody;

        internal MailItem(NameSpace session, MAPIFolder parentFolder) : base(session, parentFolder)
        {
            Recipients = new Recipients(session);
            BodyFormat = OlBodyFormat.olFormatHTML;
        }

        public event MailItem_SendEventHandler SendEvent;

        public Recipients Recipients { get; }

        public string To
        {
            get => Recipients.Join(OlMailRecipientType.olTo);
            set => Recipients.Replace(OlMailRecipientType.olTo, value);
        }

        public string CC
        {
            get => Recipients.Join(OlMailRecipientType.olCC);
            set => Recipients.Replace(OlMailRecipientType.olCC, value);
        }

        public string BCC
        {
            get => Recipients.Join(OlMailRecipientType.olBCC);
            set => Recipients.Replace(OlMailRecipientType.olBCC, value);
        }

        public string HTMLBody
        {
            get => _htmlBody ?? (Body == null ? null : "<html><body>" + WebUtility.HtmlEncode(Body).Replace("\r\n", "<br>").Replace("\n", "<br>") + "</body></html>");
            set
            {
                _htmlBody = value;
                BodyFormat = OlBodyFormat.olFormatHTML;
                _syncingBody = true;
                try
                {
                    Body = HtmlText.ToPlainText(value);
                }
                finally
                {
                    _syncingBody = false;
                }
            }
        }

        protected override void OnBodyChanged()
        {
            // Setting the plain body drops the HTML version, as Outlook regenerates it from the text.
            if (!_syncingBody) _htmlBody = null;
        }

        public OlBodyFormat BodyFormat { get; set; }

        public string SenderName { get; set; }

        public string SenderEmailAddress { get; set; }

        public AddressEntry Sender
        {
            get => string.IsNullOrEmpty(SenderEmailAddress) ? null : new AddressEntry(SenderName.IfNullOrEmpty(SenderEmailAddress), SenderEmailAddress);
            set
            {
                SenderName = value?.Name;
                SenderEmailAddress = value?.Address;
            }
        }

        public string SentOnBehalfOfName { get; set; }

        public Account SendUsingAccount { get; set; }

        private MAPIFolder _saveSentMessageFolder;

        /// <summary>Where Send files the mail; the default store's Sent Items unless set.</summary>
        public MAPIFolder SaveSentMessageFolder
        {
            get => _saveSentMessageFolder ??= (SendUsingAccount?.DeliveryStore ?? Session.DefaultStore).GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
            set => _saveSentMessageFolder = value;
        }

        public bool DeleteAfterSubmit { get; set; }

        public bool ReadReceiptRequested { get; set; }

        public bool Sent { get; internal set; }

        /// <summary>Outlook's "none" date (4501-01-01) until the mail is sent.</summary>
        public DateTime SentOn { get; internal set; } = new DateTime(4501, 1, 1);

        public DateTime ReceivedTime { get; set; } = new DateTime(4501, 1, 1);

        public string ReceivedByEntryID { get; set; } = string.Empty;

        public string ReceivedByName { get; set; }

        /// <summary>Raises SendEvent; unless cancelled the mail leaves its folder and, unless DeleteAfterSubmit, is filed in SaveSentMessageFolder.</summary>
        public void Send()
        {
            var cancel = false;
            SendEvent?.Invoke(ref cancel);
            if (cancel) return;
            if (Recipients.Count == 0)
                throw new COMException("Outlook does not recognize one or more names.");
            var sentFolder = SaveSentMessageFolder;
            if (SendUsingAccount != null)
            {
                SenderEmailAddress ??= SendUsingAccount.SmtpAddress;
                SenderName ??= SendUsingAccount.DisplayName;
            }
            // The mail is filed straight into the sent folder, or dropped when DeleteAfterSubmit
            // is set. No message is transmitted and nothing passes through the Outbox, unlike
            // Outlook, which hands the mail to its transport.
            Sent = true;
            SentOn = DateTime.Now;
            UnRead = false;
            PropertyAccessor.SetPropertyIfMissing("http://schemas.microsoft.com/mapi/proptag/0x1035001F", "<" + Guid.NewGuid().ToString("N") + "@elledex.local>");
            ParentFolder?.RemoveItem(this);
            if (string.IsNullOrEmpty(EntryID)) EntryID = Ids.NewEntryId();
            if (!DeleteAfterSubmit)
            {
                ParentFolder = sentFolder;
                sentFolder.AddItem(this);
            }
            Saved = true;
            Close(OlInspectorClose.olDiscard);
        }

        public MailItem Reply() => CreateResponse("RE: ", false, false);

        public MailItem ReplyAll() => CreateResponse("RE: ", true, false);

        public MailItem Forward() => CreateResponse("FW: ", false, true);

        private MailItem CreateResponse(string prefix, bool toAll, bool forward)
        {
            var response = new MailItem(Session, Session.GetDefaultFolder(OlDefaultFolders.olFolderDrafts))
            {
                Subject = prefix + Subject,
                BodyFormat = BodyFormat
            };
            var quoted = $"{Environment.NewLine}{Environment.NewLine}-----Original Message-----{Environment.NewLine}From: {SenderName} <{SenderEmailAddress}>{Environment.NewLine}Subject: {Subject}{Environment.NewLine}{Environment.NewLine}{Body}";
            response.Body = quoted;
            if (forward)
            {
                foreach (Attachment attachment in Attachments)
                    response.Attachments.AddCopy(attachment);
            }
            else
            {
                if (!string.IsNullOrEmpty(SenderEmailAddress))
                    response.Recipients.Add(SenderEmailAddress).Type = (int)OlMailRecipientType.olTo;
                if (toAll)
                    foreach (Recipient r in Recipients)
                        if (r.Type != (int)OlMailRecipientType.olBCC && !string.Equals(r.Address, SenderEmailAddress, StringComparison.OrdinalIgnoreCase))
                            response.Recipients.Add(r.Address).Type = r.Type;
            }
            return response;
        }

        internal override string HtmlForSave() => HTMLBody ?? base.HtmlForSave();

        internal override void SetBodyFromEditor(string text)
        {
            Body = text;
        }

        protected override object GetKnownProperty(string schemaName)
        {
            switch (schemaName.ToLowerInvariant())
            {
                case "http://schemas.microsoft.com/mapi/proptag/0x5d02001f":
                case "http://schemas.microsoft.com/mapi/proptag/0x5d01001f":
                    return SenderEmailAddress;
                case "http://schemas.microsoft.com/mapi/proptag/0x0c1a001f":
                    return SenderName;
                case "http://schemas.microsoft.com/mapi/proptag/0x1013001f":
                    return HTMLBody;
            }
            return base.GetKnownProperty(schemaName);
        }
    }

    public partial class MeetingItem : OutlookItem
    {
        internal MeetingItem(NameSpace session, MAPIFolder parentFolder) : base(session, parentFolder)
        {
            Recipients = new Recipients(session);
        }

        internal override string KindCaption => "Meeting";

        public override string MessageClass => "IPM.Schedule.Meeting.Request";

        public Recipients Recipients { get; }

        public string SenderName { get; set; }

        public string SenderEmailAddress { get; set; }

        public DateTime SentOn { get; set; } = new DateTime(4501, 1, 1);

        public DateTime ReceivedTime { get; set; } = new DateTime(4501, 1, 1);
    }

    public partial class AppointmentItem : OutlookItem
    {
        private DateTime _start;
        private DateTime _end;
        private string _location;

        internal AppointmentItem(NameSpace session, MAPIFolder parentFolder) : base(session, parentFolder)
        {
            Recipients = new Recipients(session);
            // Outlook proposes the next half hour, lasting 30 minutes.
            var now = DateTime.Now;
            _start = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute >= 30 ? 30 : 0, 0).AddMinutes(30);
            _end = _start.AddMinutes(30);
            BusyStatus = OlBusyStatus.olBusy;
        }

        internal override string KindCaption => "Appointment";

        public override string MessageClass => "IPM.Appointment";

        public Recipients Recipients { get; }

        public DateTime Start
        {
            get => _start;
            set
            {
                var duration = _end - _start;
                _start = value;
                _end = value + duration;
                Saved = false;
            }
        }

        public DateTime End
        {
            get => _end;
            set
            {
                _end = value;
                Saved = false;
            }
        }

        public int Duration
        {
            get => (int)(_end - _start).TotalMinutes;
            set => End = _start.AddMinutes(value);
        }

        public string Location
        {
            get => _location;
            set
            {
                _location = value;
                Saved = false;
            }
        }

        public bool AllDayEvent { get; set; }

        public OlBusyStatus BusyStatus { get; set; }

        public OlMeetingStatus MeetingStatus { get; set; }

        public string Organizer { get; set; }

        public string RequiredAttendees
        {
            get => Recipients.Join(OlMailRecipientType.olTo);
            set => Recipients.Replace(OlMailRecipientType.olTo, value);
        }

        public string OptionalAttendees
        {
            get => Recipients.Join(OlMailRecipientType.olCC);
            set => Recipients.Replace(OlMailRecipientType.olCC, value);
        }

        /// <summary>
        /// Always false, since this stub keeps no recurrence at all, whereas Outlook reports true
        /// for recurring appointments.
        /// </summary>
        public bool IsRecurring => false;

        public bool ReminderSet { get; set; }

        public int ReminderMinutesBeforeStart { get; set; } = 15;

        public string GlobalAppointmentID { get; } = "040000008200E00074C5B7101A82E008" + Guid.NewGuid().ToString("N").ToUpperInvariant();
    }

    public partial class ContactItem : OutlookItem
    {
        internal ContactItem(NameSpace session, MAPIFolder parentFolder) : base(session, parentFolder)
        {
        }

        internal override string KindCaption => "Contact";

        public override string MessageClass => "IPM.Contact";

        /// <summary>Outlook's "none" date (4501-01-01) when no birthday is set.</summary>
        public DateTime Birthday { get; set; } = new DateTime(4501, 1, 1);

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public string Title { get; set; }
        public string Suffix { get; set; }
        public string FileAs { get; set; }
        public string CompanyName { get; set; }
        public string Department { get; set; }
        public string JobTitle { get; set; }
        public string OfficeLocation { get; set; }
        public string Profession { get; set; }
        public string CustomerID { get; set; }
        public string Email1Address { get; set; }
        public string Email2Address { get; set; }
        public string Email3Address { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string Business2TelephoneNumber { get; set; }
        public string BusinessFaxNumber { get; set; }
        public string CompanyMainTelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string Home2TelephoneNumber { get; set; }
        public string HomeFaxNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string OtherTelephoneNumber { get; set; }
        public string OtherFaxNumber { get; set; }
        public string PrimaryTelephoneNumber { get; set; }
        public string BusinessAddressCity { get; set; }
        public string BusinessAddressCountry { get; set; }
        public string BusinessAddressPostalCode { get; set; }
        public string BusinessAddressState { get; set; }
        public string BusinessAddressStreet { get; set; }
        public string HomeAddressCity { get; set; }
        public string HomeAddressCountry { get; set; }
        public string HomeAddressPostalCode { get; set; }
        public string HomeAddressState { get; set; }
        public string HomeAddressStreet { get; set; }
        public string OtherAddressCity { get; set; }
        public string OtherAddressCountry { get; set; }
        public string OtherAddressPostalCode { get; set; }
        public string OtherAddressState { get; set; }
        public string OtherAddressStreet { get; set; }
        public string WebPage { get; set; }

        /// <summary>
        /// This stub builds FullName from the name parts and has no setter; in Outlook the property
        /// can also be written, and a written value is split back into the name parts.
        /// </summary>
        public string FullName => string.Join(" ", new[] { Title, FirstName, MiddleName, LastName, Suffix }.Where(s => !string.IsNullOrWhiteSpace(s)));

        /// <summary>A new mail carrying the contact as a .vcf attachment.</summary>
        public MailItem ForwardAsVcard()
        {
            var mail = new MailItem(Session, Session.GetDefaultFolder(OlDefaultFolders.olFolderDrafts)) { Subject = FullName };
            var name = (string.IsNullOrWhiteSpace(FullName) ? "Contact" : FullName) + ".vcf";
            mail.Attachments.AddData(name, Encoding.UTF8.GetBytes(ToVCard()));
            return mail;
        }

        internal string ToVCard()
        {
            var sb = new StringBuilder();
            void Line(string key, string value)
            {
                if (!string.IsNullOrEmpty(value)) sb.Append(key).Append(':').Append(value.Replace("\r\n", "\\n").Replace("\n", "\\n")).Append("\r\n");
            }
            sb.Append("BEGIN:VCARD\r\nVERSION:3.0\r\n");
            sb.Append("N:").Append(LastName).Append(';').Append(FirstName).Append(';').Append(MiddleName).Append(';').Append(Title).Append(';').Append(Suffix).Append("\r\n");
            sb.Append("FN:").Append(FullName).Append("\r\n");
            if (!string.IsNullOrEmpty(CompanyName) || !string.IsNullOrEmpty(Department))
                sb.Append("ORG:").Append(CompanyName).Append(';').Append(Department).Append("\r\n");
            Line("TITLE", JobTitle);
            Line("TEL;TYPE=WORK,VOICE", BusinessTelephoneNumber);
            Line("TEL;TYPE=WORK,VOICE", Business2TelephoneNumber);
            Line("TEL;TYPE=WORK,FAX", BusinessFaxNumber);
            Line("TEL;TYPE=HOME,VOICE", HomeTelephoneNumber);
            Line("TEL;TYPE=HOME,FAX", HomeFaxNumber);
            Line("TEL;TYPE=CELL,VOICE", MobileTelephoneNumber);
            Line("TEL;TYPE=VOICE", OtherTelephoneNumber);
            if (!string.IsNullOrEmpty(BusinessAddressStreet) || !string.IsNullOrEmpty(BusinessAddressCity))
                sb.Append($"ADR;TYPE=WORK:;;{BusinessAddressStreet};{BusinessAddressCity};{BusinessAddressState};{BusinessAddressPostalCode};{BusinessAddressCountry}\r\n");
            if (!string.IsNullOrEmpty(HomeAddressStreet) || !string.IsNullOrEmpty(HomeAddressCity))
                sb.Append($"ADR;TYPE=HOME:;;{HomeAddressStreet};{HomeAddressCity};{HomeAddressState};{HomeAddressPostalCode};{HomeAddressCountry}\r\n");
            Line("EMAIL;TYPE=INTERNET", Email1Address);
            Line("EMAIL;TYPE=INTERNET", Email2Address);
            Line("EMAIL;TYPE=INTERNET", Email3Address);
            Line("URL", WebPage);
            if (Birthday.Year != 4501) sb.Append("BDAY:").Append(Birthday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append("\r\n");
            Line("NOTE", Body);
            sb.Append("END:VCARD\r\n");
            return sb.ToString();
        }
    }

    public partial class Recipients : COMObject, IEnumerable
    {
        private readonly NameSpace _session;
        private readonly List<Recipient> _recipients = new List<Recipient>();

        internal Recipients(NameSpace session)
        {
            _session = session;
        }

        public int Count => _recipients.Count;

        public Recipient this[object index] => index is int i
            ? _recipients[i - 1]
            : _recipients.FirstOrDefault(r => string.Equals(r.Name, Convert.ToString(index), StringComparison.OrdinalIgnoreCase));

        /// <summary>Adds a To recipient by name or address.</summary>
        public Recipient Add(string name)
        {
            var recipient = new Recipient(name?.Trim(), (int)OlMailRecipientType.olTo);
            _recipients.Add(recipient);
            return recipient;
        }

        public void Remove(int index) => _recipients.RemoveAt(index - 1);

        /// <summary>Every recipient resolves here: an address stands for itself.</summary>
        public bool ResolveAll() => _recipients.All(r => r.Resolve());

        internal string Join(OlMailRecipientType type)
            => string.Join("; ", _recipients.Where(r => r.Type == (int)type).Select(r => r.Name));

        internal void Replace(OlMailRecipientType type, string value)
        {
            _recipients.RemoveAll(r => r.Type == (int)type);
            if (string.IsNullOrWhiteSpace(value)) return;
            foreach (var part in value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0))
                _recipients.Add(new Recipient(part, (int)type));
        }

        public IEnumerator GetEnumerator() => _recipients.ToList().GetEnumerator();
    }

    public partial class Recipient : COMObject
    {
        internal Recipient(string nameOrAddress, int type)
        {
            Name = nameOrAddress;
            Address = ExtractAddress(nameOrAddress);
            Type = type;
            PropertyAccessor = new PropertyAccessor(GetKnownProperty, null);
        }

        public string Name { get; set; }

        public string Address { get; set; }

        /// <summary>An OlMailRecipientType (or OlMeetingRecipientType) value.</summary>
        public int Type { get; set; }

        public bool Resolved { get; private set; }

        public PropertyAccessor PropertyAccessor { get; }

        public AddressEntry AddressEntry => new AddressEntry(Name, Address);

        public bool Resolve()
        {
            // Any non-empty address counts as resolved and no address book is consulted, whereas
            // Outlook resolves names against its address lists and leaves unknown names
            // unresolved.
            Resolved = !string.IsNullOrEmpty(Address);
            return Resolved;
        }

        private object GetKnownProperty(string schemaName)
            => schemaName.Equals("http://schemas.microsoft.com/mapi/proptag/0x39FE001E", StringComparison.OrdinalIgnoreCase)
               || schemaName.Equals("http://schemas.microsoft.com/mapi/proptag/0x39FE001F", StringComparison.OrdinalIgnoreCase)
                ? Address
                : null;

        internal static string ExtractAddress(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var lt = value.IndexOf('<');
            var gt = value.IndexOf('>', lt + 1);
            if (lt >= 0 && gt > lt) return value.Substring(lt + 1, gt - lt - 1).Trim();
            return value.Trim();
        }
    }

    public partial class AddressEntry : COMObject
    {
        internal AddressEntry(string name, string address)
        {
            Name = name;
            Address = address;
            PropertyAccessor = new PropertyAccessor(s =>
                s.Equals("http://schemas.microsoft.com/mapi/proptag/0x39FE001E", StringComparison.OrdinalIgnoreCase) ? Address : null, null);
        }

        public string Name { get; set; }

        public string Address { get; set; }

        /// <summary>
        /// Both kinds are fixed to SMTP here, while Outlook reports other types, such as Exchange
        /// entries, for address book users.
        /// </summary>
        public string Type => "SMTP";

        public OlAddressEntryUserType AddressEntryUserType => OlAddressEntryUserType.olSmtpAddressEntry;

        public PropertyAccessor PropertyAccessor { get; }
    }

    public partial class Attachments : COMObject, IEnumerable
    {
        private readonly List<Attachment> _attachments = new List<Attachment>();

        public int Count => _attachments.Count;

        public Attachment this[int index] => _attachments[index - 1];

        /// <summary>Attaches a file (its bytes are copied now) or another item.</summary>
        public Attachment Add(object source, object type = null, object position = null, object displayName = null)
        {
            // The type argument is ignored and position is only stored, whereas Outlook honours
            // the attachment type (by value, by reference or embedded item). An Outlook item is
            // always attached as the bytes of a .msg file.
            Attachment attachment;
            switch (source)
            {
                case string path:
                    attachment = new Attachment(Path.GetFileName(path), File.ReadAllBytes(path)) { PathName = path };
                    break;
                case OutlookItem item:
                    var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".msg");
                    try
                    {
                        item.SaveAs(temp, OlSaveAsType.olMSGUnicode);
                        attachment = new Attachment((item.Subject ?? "Item") + ".msg", File.ReadAllBytes(temp));
                    }
                    finally
                    {
                        File.Delete(temp);
                    }
                    break;
                default:
                    throw new COMException("Only file paths and Outlook items can be attached.");
            }
            if (displayName is string dn && dn.Length > 0) attachment.DisplayName = dn;
            if (position is int p) attachment.Position = p;
            Attach(attachment);
            return attachment;
        }

        internal Attachment AddData(string fileName, byte[] data) => Attach(new Attachment(fileName, data));

        internal Attachment AddCopy(Attachment other) => Attach(new Attachment(other.FileName, other.Data) { DisplayName = other.DisplayName });

        private Attachment Attach(Attachment attachment)
        {
            _attachments.Add(attachment);
            attachment.Index = _attachments.Count;
            return attachment;
        }

        public void Remove(int index)
        {
            _attachments.RemoveAt(index - 1);
            for (var i = 0; i < _attachments.Count; i++) _attachments[i].Index = i + 1;
        }

        public IEnumerator GetEnumerator() => _attachments.ToList().GetEnumerator();
    }

    public partial class Attachment : COMObject
    {
        internal Attachment(string fileName, byte[] data)
        {
            FileName = fileName;
            DisplayName = fileName;
            Data = data;
            PropertyAccessor = new PropertyAccessor(GetKnownProperty, null);
        }

        internal byte[] Data { get; }

        public string FileName { get; }

        public string DisplayName { get; set; }

        public string PathName { get; internal set; }

        public int Position { get; set; }

        public int Index { get; internal set; }

        public int Size => Data.Length;

        public PropertyAccessor PropertyAccessor { get; }

        public void SaveAsFile(string path) => File.WriteAllBytes(path, Data);

        private object GetKnownProperty(string schemaName)
        {
            switch (schemaName.ToLowerInvariant())
            {
                case "http://schemas.microsoft.com/mapi/proptag/0x3707001f":
                case "http://schemas.microsoft.com/mapi/proptag/0x3704001f":
                    return FileName;
                case "http://schemas.microsoft.com/mapi/proptag/0x0e200003":
                    return Size;
            }
            return null;
        }
    }

    /// <summary>MAPI properties by schema name: values set on the item, then the ones Outlook derives from it.</summary>
    public partial class PropertyAccessor : COMObject
    {
        private const string PublicStrings = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-c000-000000000046}/";
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Func<string, object> _known;
        private readonly UserProperties _userProperties;

        internal PropertyAccessor(Func<string, object> known, UserProperties userProperties)
        {
            _known = known;
            _userProperties = userProperties;
        }

        /// <summary>Throws a COMException, as Outlook does, when the property is not set.</summary>
        public object GetProperty(string schemaName)
        {
            if (TryGetProperty(schemaName, out var value)) return value;
            throw new COMException($"The property \"{schemaName}\" is unknown or cannot be found.", unchecked((int)0x8004010F));
        }

        public void SetProperty(string schemaName, object value)
        {
            // Any name and value are stored without validation, even ones that Outlook rejects as
            // read-only. Setting a derived property such as the subject changes only what
            // GetProperty returns, not the item's Subject, unlike Outlook, where the two stay in
            // step.
            lock (_values) _values[schemaName] = value;
        }

        public void DeleteProperty(string schemaName)
        {
            lock (_values) _values.Remove(schemaName);
        }

        internal void SetPropertyIfMissing(string schemaName, object value)
        {
            lock (_values)
                if (!_values.ContainsKey(schemaName)) _values[schemaName] = value;
        }

        internal bool TryGetProperty(string schemaName, out object value)
        {
            lock (_values)
                if (_values.TryGetValue(schemaName, out value)) return true;
            value = _known?.Invoke(schemaName);
            if (value != null) return true;
            // Named properties in PS_PUBLIC_STRINGS are the item's user properties.
            if (_userProperties != null && schemaName.StartsWith(PublicStrings, StringComparison.OrdinalIgnoreCase))
            {
                var rest = schemaName.Substring(PublicStrings.Length);
                var slash = rest.IndexOf('/');
                var name = slash < 0 ? rest : rest.Substring(0, slash);
                var userProperty = _userProperties.Find(name);
                if (userProperty != null)
                {
                    value = userProperty.Value;
                    return true;
                }
            }
            return false;
        }
    }

    public partial class UserProperties : COMObject, IEnumerable
    {
        private readonly List<UserProperty> _properties = new List<UserProperty>();

        public int Count => _properties.Count;

        public UserProperty this[object index] => index is int i ? _properties[i - 1] : Find(Convert.ToString(index));

        /// <summary>Adds the property, or returns the existing one of that name.</summary>
        public UserProperty Add(string name, OlUserPropertyType type, object addToFolderFields = null, object displayFormat = null)
        {
            var existing = Find(name);
            if (existing != null) return existing;
            var property = new UserProperty(name, type);
            _properties.Add(property);
            return property;
        }

        public UserProperty Find(string name, object custom = null)
            => _properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public void Remove(int index) => _properties.RemoveAt(index - 1);

        public IEnumerator GetEnumerator() => _properties.ToList().GetEnumerator();
    }

    public partial class UserProperty : COMObject
    {
        internal UserProperty(string name, OlUserPropertyType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public OlUserPropertyType Type { get; }

        public object Value { get; set; }
    }

    internal static class HtmlText
    {
        public static string ToPlainText(string html)
        {
            if (string.IsNullOrEmpty(html)) return html;
            var text = System.Text.RegularExpressions.Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            text = System.Text.RegularExpressions.Regex.Replace(text, "<br\\s*/?>|</(p|div|tr|li|h[1-6])>", "\r\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "");
            return WebUtility.HtmlDecode(text).Trim();
        }
    }
}
