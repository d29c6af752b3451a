/*
 * Extension methods that turn a parsed mail (MailItem) and its attachment files into TaskEntry
 * records of a Task. They create Email or Document objects in the given object space and move the
 * files on disk to paths computed by FilePathOptions. CreateEmailTaskEntryWithMailFileMove
 * computes the mail's destination and delegates to CreateEmailTaskEntryAndMoveMailFile.
 * Attachments go through CreateTaskEntriesFromAttachmentsWithFileMove or ExtractAttachments, which
 * call CreateDocumentTaskEntryIncomming for each file; that method calls back into the mail path
 * for .msg files, so nested mails get their own attachment entries. A FilePathOptions instance is
 * changed in place for each file, so afterwards it holds the last file's TemplatePath and
 * DocumentSubject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DevExpress.ExpressApp;

using Elledex.Mapi;
using Elledex.Module.BusinessObjects;

using Microsoft.VisualBasic.FileIO;

namespace Elledex.Extensions
{
    public static partial class BOExtensions
    {
        /// <summary>
        /// Prefix written at the start of the HTML Text of each attachment entry and of the
        /// attachment list stored on the mail entry.
        /// </summary>
        const string PräfixColorConditions = "Anlage:";

        /// <summary>
        /// Creates an Email TaskEntry from a MailItem. Also moves the eml file
        /// </summary>
        public static TaskEntry CreateEmailTaskEntryAndMoveMailFile(this Task task, IObjectSpace os, MailItem mail, Guid contactOid = default, Guid fpoOidToDelete = default)
        {
            TaskEntry te = null;
            // With a Guid given, an existing entry whose draft document options JSON contains that
            // Guid's string form is reused instead of creating a new entry.
            if (fpoOidToDelete != Guid.Empty)
            {
                try
                {
                    // Any exception during the search, for example from a null
                    // EmailDialogOptionsJSON, leaves te null, so a new entry is created below.
                    te = os.GetObject(task).Entries.FirstOrDefault(e => e.EmailDraftDocument != null && e.EmailDraftDocument.EmailDialogOptionsJSON.Contains(fpoOidToDelete.ToString()));
                }
                catch
                {
                }
                if (te == null)
                {
                    te = os.CreateObject<TaskEntry>();
                    te.Task = os.GetObject(task);
                }
                else
                {
                    //unset EmailDraftDocument
                    if (te.EmailDraftDocument != null)
                    {
                        // The draft is unlinked before it is deleted so the reused entry no longer
                        // points at it, and EntryDate is cleared.
                        var docToDelete = te.EmailDraftDocument;
                        te.EmailDraftDocument = null;
                        docToDelete.Delete();
                        te.EntryDate = null;
                    }
                }
            }
            else
            {
                te = os.CreateObject<TaskEntry>();
                te.Task = os.GetObject(task);
            }
            // Guid.Empty, or a Guid equal to the task's own contact, selects the task contact; any
            // other Guid is looked up and falls back to the task contact when no Contact matches.
            if (contactOid == Guid.Empty ||
                (te.Task.Contact.IsNotNull() && te.Task.Contact.Oid == contactOid))
            {
                te.Contact = te.Task.Contact;
            }
            else
            {
                te.Contact = os.FirstOrDefault<Contact>(x=>x.Oid == contactOid) ?? te.Task.Contact;
            }

            
            var email = os.CreateObject<Email>();
            te.File = email;
            email.FileName = (Path.GetFileName(mail.DestinationFilePath));
            email.Subject = mail.Subject;
            email.FullName = mail.DestinationFilePath;
            email.Size = mail.Size;
            email.Subject = mail.Subject;

            if (!mail.IsOutgoing)
            {
                te.Direction = EntryDirection.Incoming;
                // For incoming mail the contact becomes the sender's Contact only if its address
                // differs from the current contact's; an empty sender address falls back to the
                // current one, compares equal and keeps the contact.
                var senderContact = os.FirstOrDefault<Contact>(x=>x.Email1Address==mail.SenderEmailAddress);
                var emailAddress = te.Contact?.Email1Address.IfEmpty(string.Empty);
                if(senderContact.IsNotNull() && !senderContact.Email1Address.IfEmpty(emailAddress).EquivalentTo(emailAddress))
                {
                    te.Contact = senderContact;
                }
            }
            else
            {
                te.Direction = EntryDirection.Outgoing;
            }
            // The entry's own Subject is set only when the document subject differs from the mail
            // subject.
            if (email.Subject != mail.DocumentSubject)
            {
                te.Subject = mail.DocumentSubject;
            }

            email.CC = mail.CC;
            email.HasAttachments = mail.HasAttachments;
            email.ReceiveDate = mail.ReceiveDate;
            email.SendDate = mail.SendDate;
            email.SenderName = mail.SenderName;
            email.SenderAddress = mail.SenderEmailAddress;
            email.To = mail.To;

            // The file moves only when the paths differ. The target folder is created first, and
            // File.Move throws if the destination file already exists.
            if (mail.DestinationFilePath != mail.SourceFilePath)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(mail.DestinationFilePath));
                File.Move(mail.SourceFilePath, mail.DestinationFilePath);
            }

            return te;
        }

        /// <summary>
        /// Without options, defaults are built from the task and its contact. The mail's source
        /// path and subject drive GetFilePath, and no contact Guid is passed on, so the task
        /// contact is used.
        /// </summary>
        public static TaskEntry CreateEmailTaskEntryWithMailFileMove(this Task task, IObjectSpace os, MailItem mail, FilePathOptions fpo=null)
        {
            if (fpo == null)
            {
                fpo = new()
                {
                    Task = os.GetObject(task),
                    Contact = os.GetObject(task.Contact)
                };
            }
            fpo.TemplatePath = mail.SourceFilePath;
            fpo.DocumentSubject = mail.Subject;

            mail.DestinationFilePath= fpo.GetFilePath();
            return CreateEmailTaskEntryAndMoveMailFile(task, os, mail);
        }

        /// <summary>
        /// Erzeugt aus den Anhängen TaskEntries und verschiebt die Anhänge aus dem TempFile
        /// </summary>
        /// <returns>Returns the List with TaskEntries and the text to Add to the Email Entry</returns>
        public static (List<TaskEntry> taskEntries, string linkText) CreateTaskEntriesFromAttachmentsWithFileMove(this MailItem mail, IObjectSpace os, Task task, FilePathOptions fpoFromMailEntry=null)
        {
            if(fpoFromMailEntry == null)
            {
                fpoFromMailEntry = new()
                {
                    Task = os.GetObject(task),
                    Contact = os.GetObject(task.Contact)
                };
            }
            // DateTime.MinValue counts as unset; the mail's EntryDate is used, or the current time
            // when that is null.
            if (fpoFromMailEntry.EntryDate == DateTime.MinValue)
            {
                fpoFromMailEntry.EntryDate = mail.EntryDate ?? DateTime.Now;
            }
            //Create attachment text and move attachments
            var subjects = new List<string>();
            var tes = new List<TaskEntry>();
            string linkText = string.Empty;

            mail.Attachments.ForEach(att =>
            {
                fpoFromMailEntry.TemplatePath = att;
                fpoFromMailEntry.DocumentSubject = Path.GetFileNameWithoutExtension(att);
                string destFileName = fpoFromMailEntry.GetFilePath();
                Directory.CreateDirectory(fpoFromMailEntry.DirectoryPath);
                // The Visual Basic MoveFile with UIOption.AllDialogs shows the Windows progress
                // and error dialogs; cancelling throws instead of returning.
                FileSystem.MoveFile(att, destFileName, UIOption.AllDialogs, UICancelOption.ThrowException);
                // Each attachment is dated one second before the options' EntryDate, so all
                // attachments of one mail share the same timestamp.
                var x = task.CreateDocumentTaskEntryIncomming(os, fpoFromMailEntry, destFileName,default,
                    fpoFromMailEntry.EntryDate.AddSeconds(-1)
                    );
                x.Text = ($"{PräfixColorConditions} E-Mail \"{mail.Subject}\"").ToHtml();
                tes.Add(x);
                subjects.Add(fpoFromMailEntry.DocumentSubject);
            });
            // A null or empty attachment list leaves linkText empty; otherwise it lists the
            // subjects, e.g. "a; b" for a.pdf and b.docx.
            if(!mail.Attachments?.Count.IsZero()??false)
            {
                linkText = ($"{PräfixColorConditions} " + subjects.ConcatWith("; ")).ToHtml();
            }
            return (tes, linkText);
        }

        public static TaskEntry CreateDocumentTaskEntryIncomming(this Task task, IObjectSpace os,
            FilePathOptions fpo, string destFileName, Guid contactOid=default, DateTime entrydate=default)
        {
            // Case-insensitive check of the name's end, e.g. "Reply.MSG" matches. A .msg file that
            // parses is handled as a mail; otherwise the code continues as a plain document.
            if(destFileName.ToLower().EndsWith("msg"))
            {
                var mail = OutlookExtensions.GetMailItemFromMSGFile(destFileName);
                if (mail!=null)
                {
                    mail.DestinationFilePath = destFileName;
                    mail.SourceFilePath = destFileName;
                    // Source and destination are equal, so the mail file is not moved again. Its
                    // attachments are extracted with the same options and added to the task.
                    var te = task.CreateEmailTaskEntryAndMoveMailFile(os, mail, contactOid);
                    var eTes=task.ExtractAttachments(os,te,mail,fpo);
                    task.Entries.AddRange(eTes);
                    return te;
                }
            }
            // Contact selection follows the same rule as for mail entries.
            var nTe = os.CreateObject<TaskEntry>();
            nTe.Task = os.GetObject(task);
            if (contactOid == Guid.Empty ||
                (nTe.Task.Contact.IsNotNull() && nTe.Task.Contact.Oid == contactOid))
            {
                nTe.Contact = nTe.Task.Contact;
            }
            else
            {
                nTe.Contact = os.FirstOrDefault<Contact>(x => x.Oid == contactOid) ?? nTe.Task.Contact;
            }
            nTe.Direction = EntryDirection.Incoming;
            var doc = os.CreateObject<Document>();
            doc.FullName = destFileName;
            doc.FileName= Path.GetFileName(destFileName);
            // The subject comes from the options, not the file name, and is cut to at most 1000
            // characters.
            doc.Subject = fpo.DocumentSubject.TrimToMaxLength(1000);

            nTe.File = doc;
            // The default date leaves EntryDate as the new object sets it.
            if (entrydate != default)
            {
                nTe.EntryDate = entrydate;
            }
            nTe.IsMarked = fpo.EntryIsMarked;
            return nTe;
        }

        /// <summary>
        /// Works like CreateTaskEntriesFromAttachmentsWithFileMove, but the date comes from the
        /// mail entry's EntryDate, which must be non-null. The attachment list is written straight
        /// into the mail entry's Text.
        /// </summary>
        public static List<TaskEntry> ExtractAttachments(this Task task,IObjectSpace os,TaskEntry taskEntryEmail, MailItem mail, FilePathOptions fpo)
        {
            var taskEntiesAttachments=new List<TaskEntry>();
            var subjects = new List<string>();

            mail.Attachments.ForEach(att =>
            {
                fpo.TemplatePath = att;
                fpo.DocumentSubject = Path.GetFileNameWithoutExtension(att);
                string destFileName = fpo.GetFilePath();
                Directory.CreateDirectory(fpo.DirectoryPath);
                FileSystem.MoveFile(att, destFileName, UIOption.AllDialogs, UICancelOption.ThrowException);
                var x = task.CreateDocumentTaskEntryIncomming(os, fpo, destFileName, default,
                    taskEntryEmail.EntryDate.Value.AddSeconds(-1)
                    );
                x.Text = (PräfixColorConditions + " E-Mail \""+mail.Subject+"\"").ToHtml();
                taskEntiesAttachments.Add(x);
                subjects.Add(fpo.DocumentSubject);
            });
            if (!mail.Attachments?.Count.IsZero() ?? false)
            {
                // Replaces any existing Text of the mail entry rather than appending to it.
                taskEntryEmail.Text = (PräfixColorConditions+" " + subjects.ConcatWith("; ")).ToHtml();
            }
            return taskEntiesAttachments;
        }
    }
}
