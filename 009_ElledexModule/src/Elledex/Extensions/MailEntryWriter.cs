/*
 * Writes the TaskEntry records for a filed mail. CreateMailEntry either reuses the entry linked to
 * a matching email draft or creates a new entry. It then attaches a new Email object filled from
 * the MailItem, including its DestinationFilePath, which CreateEmailTaskEntry resolves before
 * calling it. CreateAttachmentEntry adds a document entry for one extracted attachment, dated just
 * before the mail entry.
 */
using System;
using System.Linq;
using DevExpress.ExpressApp;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;

namespace Elledex.Extensions;

public static class MailEntryWriter
{
    public static TaskEntry CreateMailEntry(FilePathOptions fpo, IObjectSpace os, Task task, MailItem mail)
    {
        TaskEntry? taskEntry = null;

        // Check whether there is a draft entry
        try
        {
            // A draft matches when its EmailDialogOptionsJSON text contains the Oid of fpo. An
            // empty Oid skips the search.
            if (fpo?.Oid != Guid.Empty)
            {
                taskEntry = os.GetObject(task).Entries
                    .FirstOrDefault(e => e.EmailDraftDocument != null
                                         && e.EmailDraftDocument.EmailDialogOptionsJSON.Contains(fpo.Oid.ToString()));
                if (taskEntry?.EmailDraftDocument != null)
                {
                    // Remove the link and try to delete the BO
                    var draft = taskEntry.EmailDraftDocument;
                    taskEntry.EmailDraftDocument = null;
                    // If deleting the draft fails, the exception is saved and the entry is still
                    // reused with its draft link removed. Its EntryDate is cleared and is set
                    // again below only when fpo gives one.
                    try
                    {
                        draft.Delete();
                    }
                    catch (Exception ex)
                    {
                        ex.Save();
                    }

                    taskEntry.EntryDate = null;
                }
            }
        }
        catch
        {
        }

        // Any failure during the draft search falls through to creating a new entry.
        if (taskEntry == null)
            taskEntry = task.CreateNewFileEntry(os, fpo);

        // The direction comes from the mail and overrides the import-folder rule that
        // CreateNewFileEntry applied.
        taskEntry.Direction = mail.IsOutgoing ? EntryDirection.Outgoing : EntryDirection.Incoming;

        // A new Email object always replaces the entry's File, including for a reused draft entry.
        var email = os.CreateObject<Email>();
        taskEntry.File = email;
        email.FullName = mail.DestinationFilePath;
        email.FileName = FileExtensions.GetFileName(mail.DestinationFilePath);
        email.Subject = mail.Subject;
        email.Size = mail.Size;
        email.CC = mail.CC;
        email.HasAttachments = mail.HasAttachments;
        email.ReceiveDate = mail.ReceiveDate;
        email.SendDate = mail.SendDate;
        email.SenderName = mail.SenderName;
        email.SenderAddress = mail.SenderEmailAddress;
        email.To = mail.To;
        email.MessageId = mail.MessageId;
        email.InReplyTo = mail.InReplyTo;
        email.References = mail.References;
        email.ThreadRootId = mail.ThreadRootId;

        if (fpo.EntryDate != default)
            taskEntry.EntryDate = fpo.EntryDate;

        return taskEntry;
    }

    public static TaskEntry CreateAttachmentEntry(FilePathOptions fpo, IObjectSpace os, Task task, TaskEntry mailEntry, MailItem mail, string destFile)
    {
        // Example: a mail entry dated 10:00:00 gives 09:59:59. The value is written into fpo, so
        // later users of fpo see it.
        fpo.EntryDate = (mailEntry.EntryDate ?? DateTime.Now).AddSeconds(-1);

        var taskEntry = task.CreateNewFileEntry(os, fpo);
        taskEntry.FillFileEntry(os, fpo, destFile);
        taskEntry.Direction = mailEntry.Direction;
        taskEntry.Text = (MiscellaneousExtensions.TxTBlockAttachments + " E-Mail \"" + mail.Subject + "\"").ToHtml();
        task.Entries.Add(taskEntry);
        return taskEntry;
    }
}
