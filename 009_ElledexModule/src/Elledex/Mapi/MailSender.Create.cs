using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.BaseObjects;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using System;
using System.IO;

namespace Elledex.Mapi
{
    public partial class MailSender
    {
        /// <summary>
        /// Creates the Outlook mail of a work item and shows it: a reply or forward of
        /// <see cref="MailWorkerItem.ReplyMailPath"/> when a reply option is set, otherwise a new mail.
        /// <paramref name="body"/> goes above the signature, or replaces the whole HTML body when
        /// <paramref name="fullBody"/> is set. <paramref name="sendAs"/> is the address to send as
        /// (an address in the Index fields of the file options wins). <paramref name="statusMail"/>
        /// marks a status mail.
        /// </summary>
        public void CreateOlMailItem(MailWorkerItem mailWorkerItem, string body, bool fullBody = false, string sendAs = "", bool statusMail = false)
        {
            mwi = mailWorkerItem ?? new MailWorkerItem();
            activity = mwi.Task;

            olApp = new();
            OutlookSecurityManager.ActivateSecurityManager(olApp);

            if (mwi.ReplyOption != MailReplyOption.None && mwi.ReplyMailPath.IsNotEmpty() && File.Exists(mwi.ReplyMailPath))
                olMail = GetOlMailItemForReplyFromMSG(mwi.ReplyMailPath);
            // Without a reply source, or when the file yields no reply, a new mail is created.
            var isNewMail = olMail == null;
            olMail ??= (NetOffice.OutlookApi.MailItem)olApp.CreateItem(OlItemType.olMailItem);
            olInsp = olMail.GetInspector;

            SetAccount(sendAs);
            // The work item's subject is meant for a new mail only; a reply or forward keeps its own.
            if (isNewMail && mwi.Subject.IsNotEmpty())
                olMail.Subject = mwi.Subject;
            if (mwi.Categories.IsNotEmpty())
                olMail.Categories = mwi.Categories;
            SetMailOptions();
            if (mwi.SendTo.IsNotEmpty())
                SetMailAddressesTo(mwi.SendTo);

            foreach (var attachment in mwi.EmailAttachments ?? [])
            {
                if (attachment.IsNotEmpty() && File.Exists(attachment))
                    olMail.Attachments.Add(attachment);
            }

            if (fullBody)
                olMail.HTMLBody = body.ToHtml();
            else if (body.IsNotEmptyOrWhiteSpace())
                olMail.HTMLBody = InsertAtBodyStart(olMail.HTMLBody, body.ToHtml());

            if (statusMail)
                SetStatusMailsOptions(olMail);

            // The greeting needs a contact, from the file options or the task.
            if (activity != null || mwi.FilePathOptions?.Contact != null)
                SetLetterTitle();
            SetSignatureProject();
            if (activity != null)
                SetOidToBody();

            RegisterMailEvents();
            olMail.Display();
            ActivateInspector();
        }

        /// <summary>
        /// Opens a new Outlook mail to the recipient's address, greeting the recipient, and shows it.
        /// </summary>
        private void CreateOLMailAndDisplay(IEmailRecipient recipient)
        {
            olApp = new();
            OutlookSecurityManager.ActivateSecurityManager(olApp);
            olMail = (NetOffice.OutlookApi.MailItem)olApp.CreateItem(OlItemType.olMailItem);
            olInsp = olMail.GetInspector;

            SetAccount();
            SetTo(recipient?.GetEmailAddresssCurrentlyOnlyEmailAddress1());

            var title = recipient?.GetLetterTitle();
            if (!(Elledex.Module.BusinessObjects.Config.GlobalConfig.Instance?.DeactivateEMailLetterTitle ?? false))
                olMail.SetLetterTitleMailAndSetCursor(title.IsNotEmptyOrWhiteSpace() ? title : LetterTitleSGDH);

            RegisterMailEvents();
            olMail.Display();
            ActivateInspector();
        }

        /// <summary>The HTML fragment placed right after the opening body tag (or in front of the whole text when there is none).</summary>
        private static string InsertAtBodyStart(string html, string fragment)
        {
            if (string.IsNullOrEmpty(html))
                return fragment;
            var bodyTag = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            var tagEnd = bodyTag < 0 ? -1 : html.IndexOf('>', bodyTag);
            return tagEnd < 0 ? fragment + html : html.Insert(tagEnd + 1, fragment);
        }
    }
}
