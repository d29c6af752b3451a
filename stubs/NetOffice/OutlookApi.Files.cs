// Stand-in for Outlook's .msg file handling and folder picker (NetOffice.OutlookApi SaveAs/OpenSharedItem/PickFolder):
// .msg files are written with MsgKit and read with MsgReader; the picker is a small WinForms dialog.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NetOffice.OutlookApi.Enums;

namespace NetOffice.OutlookApi
{
    internal static class MsgFiles
    {
        public static void Write(OutlookItem item, string path)
        {
            string senderAddress = null, senderName = null;
            Recipients recipients = null;
            string html = null;
            DateTime? sentOn = null;
            var draft = true;
            switch (item)
            {
                case MailItem mail:
                    senderAddress = mail.SenderEmailAddress;
                    senderName = mail.SenderName;
                    recipients = mail.Recipients;
                    html = mail.HTMLBody;
                    draft = !mail.Sent;
                    if (mail.Sent) sentOn = mail.SentOn;
                    break;
                case MeetingItem meeting:
                    senderAddress = meeting.SenderEmailAddress;
                    senderName = meeting.SenderName;
                    recipients = meeting.Recipients;
                    break;
                case AppointmentItem appointment:
                    recipients = appointment.Recipients;
                    break;
            }
            // Outlook's SaveAs writes an appointment or meeting as its own kind of item. This stub
            // writes every item as an email message and keeps only the sender, recipients,
            // subject, bodies, sent time, message id and attachments.
            using (var email = new MsgKit.Email(new MsgKit.Sender(senderAddress ?? string.Empty, senderName ?? senderAddress ?? string.Empty), item.Subject ?? string.Empty, draft))
            {
                if (recipients != null)
                    foreach (Recipient r in recipients)
                    {
                        switch ((OlMailRecipientType)r.Type)
                        {
                            case OlMailRecipientType.olCC: email.Recipients.AddCc(r.Address, r.Name); break;
                            case OlMailRecipientType.olBCC: email.Recipients.AddBcc(r.Address, r.Name); break;
                            default: email.Recipients.AddTo(r.Address, r.Name); break;
                        }
                    }
                email.BodyText = item.Body ?? string.Empty;
                if (html != null) email.BodyHtml = html;
                if (sentOn.HasValue) email.SentOn = sentOn.Value.ToUniversalTime();
                if (item.PropertyAccessor.TryGetProperty("http://schemas.microsoft.com/mapi/proptag/0x1035001F", out var messageId))
                    email.InternetMessageId = messageId as string;
                foreach (Attachment attachment in item.Attachments)
                    email.Attachments.Add(new MemoryStream(attachment.Data), attachment.FileName);
                email.Save(path);
            }
        }

        public static object Read(NameSpace session, string path)
        {
            if (!File.Exists(path)) throw new COMException($"Cannot open file: {path}.");
            using (var message = new MsgReader.Outlook.Storage.Message(path))
            {
                // Outlook's OpenSharedItem returns an item of the file's own kind. This stub
                // always returns a MailItem.
                var mail = new MailItem(session, null)
                {
                    Subject = message.Subject,
                    SenderEmailAddress = message.Sender?.Email,
                    SenderName = message.Sender?.DisplayName
                };
                if (!string.IsNullOrEmpty(message.BodyHtml)) mail.HTMLBody = message.BodyHtml;
                else mail.Body = message.BodyText;
                foreach (var r in message.Recipients)
                {
                    var recipient = mail.Recipients.Add(string.IsNullOrEmpty(r.DisplayName) ? r.Email : r.DisplayName);
                    recipient.Address = r.Email;
                    recipient.Type = r.Type == MsgReader.Outlook.RecipientType.Cc ? (int)OlMailRecipientType.olCC
                        : r.Type == MsgReader.Outlook.RecipientType.Bcc ? (int)OlMailRecipientType.olBCC
                        : (int)OlMailRecipientType.olTo;
                }
                if (message.SentOn.HasValue)
                {
                    mail.Sent = true;
                    mail.SentOn = message.SentOn.Value.LocalDateTime;
                }
                if (message.ReceivedOn.HasValue) mail.ReceivedTime = message.ReceivedOn.Value.LocalDateTime;
                foreach (var attachment in message.Attachments.OfType<MsgReader.Outlook.Storage.Attachment>())
                    mail.Attachments.AddData(attachment.FileName, attachment.Data);
                mail.Saved = true;
                return mail;
            }
        }
    }

    internal static class FolderPicker
    {
        public static MAPIFolder Pick(List<MAPIFolder> folders)
        {
            using (var form = new Form { Text = "Select Folder", Width = 360, Height = 420, StartPosition = FormStartPosition.CenterScreen })
            using (var list = new ListBox { Dock = DockStyle.Fill })
            using (var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom })
            {
                foreach (var folder in folders)
                    list.Items.Add(new FolderEntry(folder));
                form.Controls.Add(list);
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                // Outlook's PickFolder shows a folder tree with a Cancel button. This stub shows a
                // flat list of folder paths with only an OK button, and OK with nothing selected
                // also returns null.
                return form.ShowDialog() == DialogResult.OK ? (list.SelectedItem as FolderEntry)?.Folder : null;
            }
        }

        private sealed class FolderEntry
        {
            public FolderEntry(MAPIFolder folder)
            {
                Folder = folder;
            }

            public MAPIFolder Folder { get; }

            public override string ToString() => Folder.FolderPath;
        }
    }
}
