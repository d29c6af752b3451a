/*
 * Builds and tracks one Outlook mail through NetOffice for a task. It fills recipients, sending
 * account, salutation, subject and template placeholders, and can open a saved .msg file to reply
 * to or forward it. When Outlook raises the mail's send event, it records where the sent copy will
 * be stored and hands a MailWorkerItem to the injected queue. The fields olApp, olMail, the
 * inspector, activity and mwi are shared by all instance methods, and mailID stays the same for
 * the instance's lifetime. CleanUp detaches the send and close handlers and releases the COM
 * wrappers, and it runs after a send or when the inspector window closes.
 */
using DevExpress.XtraEditors;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Win.Services;
using Elledex.Xpo.Persistent;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using NetOffice.WordApi;
using NetOffice.WordApi.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using IOPath = System.IO.Path;

namespace Elledex.Mapi
{
    public partial class MailSender
    {
        /// <summary>
        /// Receives the filled MailWorkerItem in SaveMailItem; nothing else in this class reads it.
        /// </summary>
        private IMailWorkerQueue mailWorkerQueue;
        private const string PR_SECURITY_FLAGS = "http://schemas.microsoft.com/mapi/proptag/0x6E010003";
        public const string LetterTitleSGDH = "Sehr geehrte Damen und Herren";
        /// <summary>
        /// Created once in the constructor, then written both into mwi and into a custom mail
        /// header so the queued entry can be paired with the mail in the Sent folder.
        /// </summary>
        private string mailID;
        NetOffice.OutlookApi.Application olApp;
        NetOffice.OutlookApi.MailItem olMail;
        NetOffice.OutlookApi.Inspector _olInsp;
        /// <summary>
        /// Task the mail belongs to; its OITaskID becomes the body marker, its Contact is the
        /// fallback contact and its Index1 name feeds the signature project property.
        /// </summary>
        Elledex.Module.BusinessObjects.Task activity;
        /// <summary>
        /// Created empty in the constructor, filled by the option and save steps, and queued whole
        /// in SaveMailItem.
        /// </summary>
        private MailWorkerItem mwi;

        /// <summary>
        /// Swapping the inspector moves the CloseEvent subscription from the old window to the new
        /// one, so only the current window triggers olInsp_Close; both accessors lock on the
        /// instance.
        /// </summary>
        NetOffice.OutlookApi.Inspector olInsp
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_olInsp != null)
                {
                    _olInsp.CloseEvent -= olInsp_Close;
                }
                _olInsp = value;

                if (_olInsp != null)
                {
                    _olInsp.CloseEvent += olInsp_Close;
                }
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return _olInsp; }
        }

        /// <summary>
        /// Prefers the contact on mwi.FilePathOptions; when FilePathOptions is null the
        /// null-conditional yields null and the task's contact is used instead.
        /// </summary>
        private Contact contact
        {
            get
            {
                Contact c = mwi.FilePathOptions?.Contact;
                if (c.IsNull())
                    c = activity.Contact;
                return c;
            }
        }

        /// <summary>
        /// Each instance gets its own GUID text, so two senders never share a mail header value.
        /// </summary>
        public MailSender(IMailWorkerQueue mailWorkerQueue)
        {
            this.mailWorkerQueue = mailWorkerQueue;
            mwi = new();
            mailID = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Hooks mail_Send so SaveMailItem runs when Outlook sends the item; does nothing while no
        /// mail exists.
        /// </summary>
        private void RegisterMailEvents()
        {
            if (olMail != null)
            {
                olMail.SendEvent += mail_Send;
            }
        }

        public void CreateOlMailItem(IEmailRecipient contact)
        {
            CreateOLMailAndDisplay(contact);
        }

        /// <summary>
        /// Creates its own Application and mail and either shows or sends it at once; no send
        /// handler is attached, so this mail is not queued through SaveMailItem. Returns early
        /// without touching Outlook when subject or recipient is empty.
        /// </summary>
        public void SendStatusMail(string body, string subject, string to, bool display)
        {
            if (subject.IsEmpty() || to.IsEmpty())
                return;
            olApp = new();
            OutlookSecurityManager.ActivateSecurityManager(olApp);
            olMail = (NetOffice.OutlookApi.MailItem)olApp.CreateItem(OlItemType.olMailItem);
            olMail.HTMLBody = body.ToHtml();
            olMail.Subject = subject;
            olMail.To = to;
            // Any failure setting the property is swallowed so the mail is still shown or sent.
            try
            {
                olMail.PropertyAccessor.SetProperty(PR_SECURITY_FLAGS, 0);
            }
            catch
            { }
            if (display)
                olMail.Display();
            else
                olMail.Send();
        }

        /// <summary>
        /// Replaces the whole To line with the trimmed text instead of appending; null or blank
        /// input keeps the current To.
        /// </summary>
        private void SetTo(string addresses)
        {
            if (olMail == null || string.IsNullOrWhiteSpace(addresses))
                return;

            olMail.To = addresses.Trim();
        }

        /// <summary>
        /// An activation failure is logged and does not stop the attempt to focus the inspector's
        /// window afterwards.
        /// </summary>
        private void ActivateInspector()
        {
            try
            {
                olInsp?.Activate();
            }
            catch (Exception x)
            {
                x.Save();
            }
            OutlookInspectorWindow ow = olInsp.TryCreateInspectorWindow();
            ow.TrySetFocus();
        }

        public void SendOlMail()
        {
            olMail?.Send();
        }

        /// <summary>
        /// The Index1 name is used only when the configured license name equals one of two fixed
        /// names, ignoring case; otherwise s is null and the method returns early.
        /// </summary>
        private void SetSignatureProject()
        {
            string s = GlobalConfig.Instance.IsNotNull() && GlobalConfig.Instance.LicenseName.EqualsAny(StringComparison.InvariantCultureIgnoreCase,
                [
                    "sampleclient",
                    "Sample Vendor Ltd (demo)"]) ? activity?.Index1?.Name : null;
            if (s.IsEmptyOrWhiteSpace())
                return;
            try
            {
                // Stored as a named MAPI string property on the mail; a failure is logged instead
                // of stopping the send preparation.
                olMail.SetMapiProperty("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/ElledexSignatureProject/0x0000001F", s.Trim());
            }
            catch (Exception x)
            {
                x.Save();
            }
        }

        /// <summary>
        /// Picks a salutation and hands it to the mail, which also places the cursor according to
        /// the called method's name; status mails (MailType name containing "status") get none.
        /// </summary>
        private void SetLetterTitle()
        {
            // Because && binds tighter than ||, the check reads (config exists and title
            // deactivated) or mwi asks to skip it.
            if (GlobalConfig.Instance.IsNotNull() && GlobalConfig.Instance.DeactivateEMailLetterTitle || mwi.IgnoreSetLetterTitle)
                return;
            if (!mwi.MailType.ToString().ContainsEquivalenceTo("status"))
            {
                // Starting value is the contact's own salutation, or the generic German one when
                // there is no contact or it returns null.
                string title = this.contact?.GetLetterTitle() ?? LetterTitleSGDH;

                // Reply, ReplyAll and Forward all reset to the generic salutation, so the
                // contact's salutation survives this step only for new mails.
                if (mwi.ReplyOption == MailReplyOption.Reply
                    || (mwi.ReplyOption == MailReplyOption.ReplyAll && olMail.Recipients.Count == 1))
                {
                    title = LetterTitleSGDH;
                }
                else if (mwi.ReplyOption == MailReplyOption.ReplyAll)
                {
                    title = LetterTitleSGDH;
                }
                else if (mwi.ReplyOption == MailReplyOption.Forward)
                {
                    title = LetterTitleSGDH;
                }

                // Counts as a single addressee when there is exactly one recipient object or the
                // To text has no semicolon.
                if (olMail.Recipients.Count == 1 || !olMail.To.IfEmpty(string.Empty).ContainsEquivalenceTo(";"))
                {
                    if (title == LetterTitleSGDH)
                    {
                        string mailaddress = olMail.To;
                        // When To holds a display name instead of an address, the recipient whose
                        // Name equals the whole To text supplies its real address.
                        if (olMail.To?.Contains("@") == false)
                        {
                            //look for mail address
                            foreach (Recipient r in olMail.Recipients)
                            {
                                if (r.IsNotNull() && r.Address.IsNotEmptyOrWhiteSpace())
                                {
                                    if ((r.Name ?? string.Empty) == (mailaddress ?? string.Empty))
                                    {
                                        mailaddress = r.Address;
                                        break;
                                    }
                                }
                            }
                        }

                        // GetLetterTitleFromMailAddress returns the generic salutation on every
                        // path, so the contact check below decides. Example: a Reply to one
                        // recipient starts generic, stays generic here, then becomes the contact's
                        // salutation if a contact exists.
                        title = GetLetterTitleFromMailAddress(mailaddress);
                        if ((title ?? string.Empty) == LetterTitleSGDH && this.contact.IsNotNull())
                        {
                            title = this.contact.GetLetterTitle();

                        }
                    }
                }

                olMail.SetLetterTitleMailAndSetCursor(title);
            }
        }

        /// <summary>
        /// Returns LetterTitleSGDH for null, empty and non-empty input alike.
        /// </summary>
        private string GetLetterTitleFromMailAddress(string email)
        {
            string lt = LetterTitleSGDH;
            if (email.IsNullOrEmpty())
                return lt;
            return lt;
        }

        /// <summary>
        /// Makes sure a sending account is set, defaulting to the session's first account. It then
        /// looks for a send-as address in the Index1 to Index6 descriptions of FilePathOptions and
        /// uses the first description containing '@'. Errors in the first step are ignored and
        /// errors in the second are logged.
        /// </summary>
        private void SetAccount(string sendAs = "")
        {
            try
            {
                if (olMail.SendUsingAccount.IsNull())
                {
                    olMail.SendUsingAccount = null;
                    if (olApp.Session.Accounts.FirstOrDefault() is Account account)
                    {
                        olMail.SendUsingAccount = account;
                    }
                }
            }
            catch
            { }
            if (mwi.FilePathOptions.IsNull())
                return;
            try
            {
                for (int i = 1; i <= 6; i++)
                {
                    if (mwi.FilePathOptions.GetPropertyValue($"Index{i}") is SimpleDescriptionBaseObjectOid idx && idx.Description.ContainsEquivalenceTo("@"))
                    {
                        sendAs = Regex.Match(idx.Description, @"[^\s@]+@[^\s@]+\.[^\s@]+")?.Value;
                        break;
                    }
                }
                if (sendAs.IsNotEmptyOrWhiteSpace())
                {
                    // An account whose SMTP address equals sendAs sends directly; otherwise the
                    // mail is sent on behalf of sendAs through the first account.
                    if (olApp.Session.Accounts.FirstOrDefault(x => x.SmtpAddress.EquivalentTo(sendAs)) is Account matchingAccount)
                        olMail.SendUsingAccount = matchingAccount;
                    else
                    {
                        olMail.SentOnBehalfOfName = sendAs;
                        olMail.SendUsingAccount = null;
                        if (olApp.Session.Accounts.FirstOrDefault() is Account firstAccount)
                        {
                            olMail.SendUsingAccount = firstAccount;
                        }
                    }
                }
            }
            catch (Exception x)
            {
                x.Save();
            }
        }

        /// <summary>
        /// Copies the file to a temp name so Outlook opens a copy, not the original. Only a .msg
        /// copy is opened, and only a sent mail with a sender address yields a Reply, ReplyAll or
        /// Forward item chosen by mwi.ReplyOption. Every other case returns null, and the temp copy
        /// is deleted afterwards with delete errors ignored.
        /// </summary>
        private NetOffice.OutlookApi.MailItem GetOlMailItemForReplyFromMSG(string filePath)
        {
            var loc = new FileInfo(filePath);
            FileInfo fi;
            // The lower-cased check matches any name ending in "msg", so "Offer.MSG" is copied as
            // .msg; any other file gets an .rtf extension and is never opened below.
            if (filePath.ToLower().EndsWith("msg"))
            {
                fi = loc.CopyTo(IOPath.ChangeExtension(IOPath.GetTempFileName(), "msg"), true);
            }
            else
            {
                fi = loc.CopyTo(IOPath.ChangeExtension(IOPath.GetTempFileName(), "rtf"), true);
            }
            // The copy keeps the source's attributes, so the read-only flag is cleared before
            // Outlook opens it and before the later Delete.
            fi.IsReadOnly = false;
            fi.Refresh();
            NetOffice.OutlookApi.MailItem retItem = null;
            NetOffice.OutlookApi.MailItem olNewItem = null;
            try
            {
                if (fi.Extension.ToLower().Contains("msg"))
                {
                    object oItem = olApp.Session.OpenSharedItem(fi.FullName);
                    if (oItem.IsNotNull() && oItem as NetOffice.OutlookApi.MailItem == null)
                    {
                        // Meeting requests and other non-mail items are refused with a German
                        // message box, and the opened item is released before returning null.
                        WinFormExtensions.ShowMsgBox("Die ausgewählte Datei ist keine E-Mail (z.B. Besprechungsanfrage) und kann nicht direkt verarbeitet werden.\r\nAlternativ können Sie eine neue E-Mail erzeugen und die gewünschte Datei als Anhang senden.");
                        oItem.ReleaseCom();
                        return null;
                    }
                    olNewItem = (NetOffice.OutlookApi.MailItem)oItem;
                    // Unsent drafts or items without a sender produce no reply item, so the method
                    // returns null for them.
                    if (olNewItem.SenderEmailAddress.IsNotEmpty() && olNewItem.Sent)
                    {
                        switch (mwi.ReplyOption)
                        {
                            case MailReplyOption.Reply:
                                retItem = olNewItem.Reply();
                                break;
                            case MailReplyOption.ReplyAll:
                                retItem = olNewItem.ReplyAll();
                                break;
                            case MailReplyOption.Forward:
                                retItem = olNewItem.Forward();
                                break;
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // The opened source item is released once the reply or forward item exists; the
                // returned item stays alive for the caller.
                olNewItem.ReleaseCom();
            }
            try
            {
                fi.Delete();
            }
            catch { }
            return retItem;
        }

        /// <summary>
        /// Fills To by mail type. Email mails only get the contact's first address when To is still
        /// empty and the mail is not a forward. The distributor, clerk and technician types always
        /// overwrite To from the task, and unknown types leave it as it is.
        /// </summary>
        private void SetMailOptions()
        {
            switch (mwi.MailType)
            {
                case MailType.Email:
                    var emailPossition = olMail.To.IsEmpty() && mwi.ReplyOption != MailReplyOption.Forward;
                    if (emailPossition)
                        SetTo(contact?.Email1Address);
                    break;
                case MailType.Mail2Distributor:
                    SetTo(mwi.Task.GetVerteilerExternEmails());
                    break;
                case MailType.Mail2DistributorIntern:
                    SetTo(mwi.Task.GetVerteilerInternEmails());
                    break;
                case MailType.Mail2SachBearbeiter:
                    SetTo(mwi.Task.CreatedBy?.EmailAddress);
                    break;
                case MailType.Mail2Technician:
                    SetTo(mwi.Task.User?.EmailAddress);
                    break;
                case MailType.Fax:
                    // Fax numbers come from the task's contact, not the contact property. Example:
                    // "Fax: (030) 123-45" becomes "03012345" followed by the fixed fax gateway
                    // domain.
                    var phoneNum = activity.Contact?.TryGetPhoneNumber(PhoneType.FaxBusiness)?.Number;
                    if (phoneNum.IsNotEmptyOrWhiteSpace())
                        SetTo($"{phoneNum.Replace("Fax:", "").ReplaceAll(["(", " ", ")", "-"], "")}@fax.de");
                    break;
                case MailType.SMS2Contact:
                    var phone = contact?.TryGetPhoneNumber(PhoneType.Mobile)?.Number;
                    // Mobile numbers are wrapped as "[SMS:number]" in the To line.
                    if (phone.IsNotEmptyOrWhiteSpace())
                        SetTo($"[SMS:{phone}]");
                    break;
                default:
                    break;
            }

            // CC and BCC both take the external distributor list, overwriting whatever those lines
            // held.
            if (mwi.SendVerteilerExtern)
                olMail.CC = mwi.Task.GetVerteilerExternEmails();

            if (mwi.SendVerteilerExternBCC)
                olMail.BCC = mwi.Task.GetVerteilerExternEmails();

            // Only ever switches the read receipt on; a false flag leaves the mail's current
            // setting.
            if (mwi.ReadReceiptRequested)
                olMail.ReadReceiptRequested = true;
        }

        /// <summary>
        /// Closing the inspector releases the mail and window wrappers even when nothing was sent;
        /// errors are logged, not thrown into Outlook.
        /// </summary>
        private void olInsp_Close()
        {
            try
            {
                CleanUp();
            }
            catch (Exception x)
            {
                x.Save();
            }
        }

        /// <summary>
        /// Skips the write when the current subject already contains the new text, ignoring case;
        /// "AW: Offer 12" is kept when "offer 12" is passed.
        /// </summary>
        public void SetMailSubject(string subject)
        {
            if (!olMail.Subject.Contains(subject, StringComparison.InvariantCultureIgnoreCase))
            {
                olMail.Subject = subject;
            }
        }

        /// <summary>
        /// Used only to split the existing field; new addresses are split on ';' alone.
        /// </summary>
        static readonly char[] AddressSeparators = new[] { ';', '\n' };
        /// <summary>
        /// Merges into To without duplicates; null or empty input is passed on as "".
        /// </summary>
        public void SetMailAddressesTo(string addresses)
        {
            string field = olMail.To;
            SetMailAddressesString(ref field, addresses.DefaultIfNullOrEmpty(""));
            olMail.To = field;
        }

        public void SetMailAddressesCC(string addresses)
        {
            string field = olMail.CC;
            SetMailAddressesString(ref field, addresses.DefaultIfNullOrEmpty(""));
            olMail.CC = field;
        }

        public void SetMailAddressesBCC(string addresses)
        {
            string field = olMail.BCC;
            SetMailAddressesString(ref field, addresses.DefaultIfNullOrEmpty(""));
            olMail.BCC = field;
        }


        /// <summary>
        /// An empty field simply takes addresses as given. Otherwise new entries are appended only
        /// if not already present after trimming, ignoring case, and each appended entry keeps its
        /// original spacing. Example: "anna;ben" plus "BEN; carl" gives "anna;ben; carl", and a
        /// repeat inside addresses is also dropped.
        /// </summary>
        public static void SetMailAddressesString(ref string field, string addresses)
        {
            if (string.IsNullOrEmpty(field)) { field = addresses; return; }
            if (addresses != null)
            {
                // Normalize existing entries and track them case-insensitively
                var existing = new HashSet<string>(
                    field.Split(AddressSeparators, StringSplitOptions.RemoveEmptyEntries)
                         .Select(a => a.Trim()),
                    StringComparer.OrdinalIgnoreCase
                );

                foreach (var addr in addresses.Split(";"))
                {
                    if (addr.IsNotEmptyOrWhiteSpace() && existing.Add(addr.Trim()))
                        field += ";" + addr;
                }
            }
        }

        /// <summary>
        /// Runs from the send event and only when both a mail and FilePathOptions exist. It keeps
        /// the sent copy, adds the task marker, chooses a save format, tags the mail with mailID,
        /// records the Sent folder, then queues mwi. CleanUp runs in finally whether or not
        /// anything was queued.
        /// </summary>
        private void SaveMailItem()
        {
            try
            {
                if (olMail.IsNotNull() && mwi.FilePathOptions.IsNotNull())
                {
                    // The sent copy must remain in the Sent folder for the mail worker to find it.
                    if (olMail.DeleteAfterSubmit)
                        olMail.DeleteAfterSubmit = false;

                    SetOidToBody();

                    try
                    {
                        var f = GlobalConfig.Instance.EncryptedMailStorage;
                        // A configured storage format wins; the user is only asked when no format
                        // is configured and the mail is encrypted.
                        if (f != EncryptedMailStorage.Undefined)
                        {
                            mwi.SaveFormat = f.ToSaveFormat();
                        }
                        else if (olMail.IsEncrypted())
                        {
                            var msg = $"Die E-Mail '{olMail.Subject}' ist verschlüsselt."
                                      + Environment.NewLine + Environment.NewLine
                                      + "Soll sie entschlüsselt im Vorgang abgelegt werden?";
                            // The dialog is owned by the inspector's window; on mixed-DPI setups a
                            // proxy window is shown first, used as owner and disposed after the
                            // dialog closes.
                            var parent = ((olInsp ?? olMail.GetInspector as Inspector)?.TryCreateInspectorWindow());
                            var proxy = DialogOwnerProxy.IsMixedDpi() ? new DialogOwnerProxy(parent?.Handle ?? IntPtr.Zero) : null;
                            IWin32Window owner = (IWin32Window)proxy ?? parent;
                            DialogResult result;

                            try
                            {
                                proxy?.Show();
                                proxy?.BringToForeground();

                                result = XtraMessageBox.Show(
                                    owner,
                                    msg,
                                    "Verschlüsselte E-Mail",
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question);
                            }
                            finally
                            {
                                proxy?.Dispose();
                            }
                            // Yes stores the decrypted message, and No keeps it encrypted.
                            mwi.SaveFormat = result == DialogResult.Yes
                                ? SaveFormatEncryptedMessage.MsgPlaintext
                                : SaveFormatEncryptedMessage.MsgEncrypted;
                        }
                    }
                    catch (Exception x)
                    {
                        x.Save();
                    }
                    // The value matches the header written next, which pairs the queued entry with
                    // the sent message.
                    mwi.MailID = mailID;
                    // The mail worker finds the sent mail in the Sent folder by this internet header.
                    olMail.SetMapiProperty("http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/X-FS-MailID/0x0000001F", mailID);

                    // Without a chosen folder, the default Sent Mail folder of the sending
                    // account's store is used, so a sending account must already be set.
                    if (olMail.SaveSentMessageFolder == null)
                        olMail.SaveSentMessageFolder = olMail.SendUsingAccount.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);

                    // Path, EntryID and StoreID are all stored so the worker can locate the folder
                    // again.
                    mwi.SaveSentMessageFolderPath = olMail.SaveSentMessageFolder.FolderPath;
                    mwi.SaveSentMessageFolderEntryID = olMail.SaveSentMessageFolder.EntryID;
                    mwi.SaveSentMessageFolderStoreID = olMail.SaveSentMessageFolder.StoreID;
                    mwi.CreationTime = DateTime.Now;
                    if (mwi.FilePathOptions.IsNotNull())
                        mwi.FilePathOptions.DocumentSubject = olMail.Subject;

                    mwi.Subject = olMail.Subject;

                    mailWorkerQueue.Add(mwi);
                }
            }
            finally
            {
                CleanUp();
            }
        }

        /// <summary>
        /// Detaches both handlers and releases the COM wrappers; any exception is swallowed, so a
        /// second call, such as a window close after a send, does not throw.
        /// </summary>
        private void CleanUp()
        {
            try
            {
                if (olMail != null)
                    olMail.SendEvent -= mail_Send;

                if (_olInsp != null)
                    _olInsp.CloseEvent -= olInsp_Close;

                olMail.ReleaseCom();
                olInsp.ReleaseCom();
            }
            catch { /* ignored */ }
        }

        /// <summary>
        /// Appends a marker like "&lt;VorgangID:4711&gt;" to the body unless the mail is a fax,
        /// help request or SMS. Nothing happens when the body is empty or already holds the marker,
        /// ignoring case. Plain text gets it after three line breaks, Word-edited bodies in a new
        /// last paragraph, and otherwise the HTML gets a 1pt link before "&lt;/body&gt;".
        /// </summary>
        private void SetOidToBody()
        {
            var tk = string.Format("<VorgangID:{0}>", activity.OITaskID);
            if (mwi.MailType == MailType.Fax || mwi.MailType == MailType.HelpRequest || mwi.MailType == MailType.SMS2Contact)
                return;
            string mbody = olMail.Body;
            if (mbody.IsNotEmpty() && !mbody.Contains(tk, StringComparison.CurrentCultureIgnoreCase))
            {
                NetOffice.WordApi.Document doc = olMail.TryGetWordDocumentBody();
                if (olMail.BodyFormat == OlBodyFormat.olFormatPlain)
                {
                    mbody = mbody + "\r\n\r\n\r\n" + tk;
                    olMail.Body = mbody;
                }
                else
                {
                    if (doc is not null)
                    {
                        NetOffice.WordApi.Paragraph para = null;
                        NetOffice.WordApi.Range range = null;

                        try
                        {
                            range = doc.Range();
                            range.InsertParagraphAfter();
                            para = range.Paragraphs.Last;
                            para.Range.InsertAfter(tk);
                            // Styling applies only when the last paragraph is little more than the
                            // marker itself, so no user text is recoloured.
                            if (para.Range.End - para.Range.Start < tk.Length + 2)
                            {
                                var font = (para.Range.Font);
                                // Text coloured like the paragraph shading, or white when the
                                // shading is automatic, and set to 7pt stays hard to see while
                                // still being stored in the body.
                                font.ColorIndex = para.Format.Shading.BackgroundPatternColorIndex;
                                if (font.ColorIndex == WdColorIndex.wdAuto)
                                {
                                    font.ColorIndex = WdColorIndex.wdWhite;
                                }
                                font.Size = 7;
                            }
                        }
                        catch (Exception x)
                        {
                            x.Save();
                        }
                        finally
                        {
                            para.ReleaseCom();
                            range.ReleaseCom();
                        }
                    }
                    else if (olMail.BodyFormat != OlBodyFormat.olFormatPlain && olMail.HTMLBody.IsNotEmpty())
                    {
                        // Only the exact lowercase "</body>" is matched; HTML without it stays
                        // unchanged.
                        olMail.HTMLBody = olMail.HTMLBody.Replace("</body>", string.Format("<br><br><br><p class=MsoNormal><span style='font-size:1.0pt'><a href=:ID:{0}:ID:>:ID:{0}:ID:</a><o:p></o:p></span></p></body>", activity.OITaskID));
                    }
                }
                doc.ReleaseCom();
            }
        }

        /// <summary>
        /// Cancel is never set, so Outlook always continues the send after the item is saved and
        /// queued.
        /// </summary>
        private void mail_Send(ref bool Cancel)
        {
            SaveMailItem();
        }

        private void SetStatusMailsOptions(NetOffice.OutlookApi.MailItem olMail)
        {
        }

        /// <summary>
        /// Works on Body for plain text and on HTMLBody otherwise. Subject markers are extracted
        /// first, then placeholders are replaced, and the body is written back only when the text
        /// changed. A failed subject step is logged and placeholder replacement still runs.
        /// </summary>
        private void SetMailTemplateProperties(List<(string name, string value)> propList)
        {
            if (propList == null || olMail == null)
                return;
            try
            {
                string txt;
                if (olMail.BodyFormat == OlBodyFormat.olFormatPlain)
                {
                    txt = olMail.Body;
                }
                else
                {
                    txt = olMail.HTMLBody;

                }

                string subject = olMail.Subject;
                try
                {
                    SetSubjectFromHTMLBody(ref txt, ref subject);
                    olMail.Subject = subject;
                }
                catch (Exception x)
                {
                    x.Save();
                }
                txt = SetTemplateProperties(txt, propList);

                if (olMail.BodyFormat == OlBodyFormat.olFormatPlain)
                {
                    if (olMail.Body != txt)
                    {
                        olMail.Body = txt;
                    }
                }
                else
                {
                    if (olMail.HTMLBody != txt)
                    {
                        olMail.HTMLBody = txt;
                    }
                }
            }
            catch (Exception x)
            {
                x.Save();
            }
        }

        /// <summary>
        /// Reads markers such as "{BetreffH: x}" (appends x), "{BetreffV: x}" (prepends x) and
        /// "{Betreff: x}" (replaces the subject), tolerating SpellE spans around name and value.
        /// Each matched marker is removed from the body. Example: subject "Offer" with "{BetreffH:
        /// 12}{BetreffV: Re}" becomes "Re Offer 12".
        /// </summary>
        public static void SetSubjectFromHTMLBody(ref string body, ref string subject)
        {
            if (body.Contains("BetreffH"))
            {
                Match m = Regex.Match(body, @"{(<span class=SpellE>)*BetreffH(</span>)*\s*:\s*(<span class=SpellE>)*(?'val'[^<}]+)(</span>)*\s*}");
                if (m.Success)
                {
                    subject = (subject + " " + m.Groups["val"].Value).Trim();
                    body = body.Replace(m.Value, "");
                }
            }
            if (body.Contains("BetreffV"))
            {
                Match m = Regex.Match(body, @"{(<span class=SpellE>)*BetreffV(</span>)*\s*:\s*(<span class=SpellE>)*(?'val'[^<}]+)(</span>)*\s*}");
                if (m.Success)
                {
                    subject = (m.Groups["val"].Value + " " + subject).Trim();
                    body = body.Replace(m.Value, "");
                }
            }
            // "BetreffH" and "BetreffV" also contain "Betreff", but this pattern needs ':' right
            // after the name or its spans, so only the plain marker matches.
            if (body.Contains("Betreff"))
            {
                Match m = Regex.Match(body, @"{(<span class=SpellE>)*Betreff(</span>)*\s*:\s*(<span class=SpellE>)*(?'val'[^<}]+)(</span>)*\s*}");
                if (m.Success)
                {
                    subject = m.Groups["val"].Value.Trim();
                    body = body.Replace(m.Value, "");
                }
            }
        }

        /// <summary>
        /// For each pair, replaces "{name}", the escaped "\{name\}" form, and braces with
        /// whitespace or HTML tags around the name, so "{ &lt;span&gt;Nr&lt;/span&gt; }" with
        /// ("Nr","42") becomes "42". Empty text or a null list is returned unchanged, and an
        /// exception is logged and returns the text replaced so far.
        /// </summary>
        public static string SetTemplateProperties(string txt, List<(string name, string value)> propList)
        {
            try
            {
                if (txt.IsEmptyOrWhiteSpace() || propList == null) return txt;
                foreach ((string name, string value) in propList)
                {
                    txt = txt.Replace("{" + name + "}", value);
                    txt = txt.Replace(@"\{" + name + @"\}", value);
                    txt = Regex.Replace(
                        txt,
                         @"\{\s*(?:<[^>]+>\s*)*" + Regex.Escape(name) + @"\s*(?:<[^>]+>\s*)*\}",
                        value?.ToString() ?? ""
                    );
                }
            }
            catch (Exception x) { x.Save(); }
            return txt;
        }
    }
}
