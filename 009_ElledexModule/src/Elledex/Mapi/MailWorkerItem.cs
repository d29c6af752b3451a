/*
 * Carries one mail job: the task link, mail type, file and folder paths, attachments and retry
 * counters. Properties marked JsonIgnore, such as the Task object, recipient flags and signatures,
 * are dropped when the item is serialized to JSON, so after a round trip only IDs, paths and
 * counters remain. Assigning Task copies its Oid, Subject and contact Oid into serializable
 * properties. The constructors fill the item from e-mail dialog options or from a task and
 * subject.
 */
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects;
using System.Linq;
using System.Text.Json.Serialization;

namespace Elledex.Mapi
{
    public class MailWorkerItem
    {
        #region Props
        /// <summary>
        /// Defaults to true; the other recipient flags default to false.
        /// </summary>
        [JsonIgnore]
        public bool SendVerteilerAnonym { get; set; } = true;
        [JsonIgnore]
        public bool SendContact { get; set; }
        [JsonIgnore]
        public bool ReadReceiptRequested { get; set; }
        [JsonIgnore]
        public bool SendVerteilerIntern { get; set; }
        [JsonIgnore]
        public bool SendVerteilerExtern { get; set; }
        [JsonIgnore]
        public bool SendVerteilerExternBCC { get; set; }


        [JsonIgnore]
        public string ReplyMailPath { get; set; }
        public string DraftMailPath { get; set; }
        public MailType MailType { get; set; }
        
        [JsonIgnore]
        public string Categories { get; set; }
        [JsonIgnore]
        public MailReplyOption ReplyOption { get; set; }
        public System.Guid TaskOid { get; set; }
        public System.Collections.Generic.List<string> ActivityIDs { get; set; }
        public System.Guid TaskContactOid { get; set; }
        public string MailID { get; set; }
        public string SaveSentMessageFolderPath { get; set; }
        public string SaveSentMessageFolderEntryID { get; set; }
        public string SaveSentMessageFolderStoreID { get; set; }
        public System.DateTime CreationTime { get; set; }

        public SaveFormatEncryptedMessage SaveFormat { get; set; }

        public Elledex.Module.BusinessObjects.FilePathOptions FilePathOptions { get; set; }

        /// <summary>
        /// Backing field for Task; it is not serialized, so after deserialization only TaskOid and
        /// TaskContactOid identify the task.
        /// </summary>
        private Task _task;
        [JsonIgnore]
        public Task Task
        {
            get => _task;
            // Assigning null clears the reference but keeps the previously copied TaskOid, Subject
            // and TaskContactOid.
            set
            {
                _task = value;
                if (value.IsNotNull())
                {
                    TaskOid = value.Oid;
                    Subject = value.Subject;
                    // A task without a contact leaves TaskContactOid at its previous value,
                    // Guid.Empty on a new item.
                    if (value.Contact.IsNotNull())
                    {
                        TaskContactOid = value.Contact.Oid;
                    }
                }
            }
        }
        [JsonIgnore]
        public string SendTo { get; set; }
        [JsonIgnore]
        public bool IgnoreSetLetterTitle { get; set; }


        /// <summary>
        /// Das ist nur für die neue Mail gedacht, wenn man versendet landet es im Subject
        /// </summary>
        public string Subject { get; set; }
        public string FilePath { get; set; }
        [JsonIgnore]
        public string[] Signatures { get; set; } = Enumerable.Empty<string>().ToArray();
        public System.Collections.Generic.List<string> EmailAttachments { get; set; } = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Wird für die Wiederholung der Mail benötigt
        /// </summary>
        public string FilterStatusMail { get; set; }
        /// <summary>
        /// Einzige Aufgabe sich die Verarbeitungszeit zu snapen um dann, wenn es zu lange dauert die 
        /// Mail wieder in den Flow zu nehmen (wieder ranzuhängen hier)
        /// </summary>
        public System.DateTime MarkOrDeleteTime { get; set; }
        #endregion

        #region Ctor
        public MailWorkerItem()
        {
            
        }

        /// <summary>
        /// Task is assigned first, so Subject is taken from the dialog's task; the dialog's CC flag
        /// for the external list maps to SendVerteilerExtern.
        /// </summary>
        public MailWorkerItem(EmailDialogOptions edo)
        {
            Task = edo.FilePathOptions.Task;
            FilePathOptions = edo.FilePathOptions;
            EmailAttachments = edo.GetAttachmentList();
            Signatures = edo.GetSignaturesForMailWorkerItem();
            ReplyOption = edo.ReplyOption;
            ReplyMailPath = edo.ReplyMailPath;
            MailType = edo.MailType;
            SendVerteilerExtern = edo.SendVerteilerExternCC;
            SendVerteilerExternBCC = edo.SendVerteilerExternBCC;
        }

        /// <summary>
        /// The task must not be null, because its Contact is read for the file path options;
        /// MailType defaults to Unknown.
        /// </summary>
        public MailWorkerItem(Task task, string documentSubject, MailType mailType = MailType.Unknown)
        {
            Task = task;
            FilePathOptions = new()
            {
                Task = task,
                Contact = task.Contact,
                DocumentSubject = documentSubject,
            };
            MailType = mailType;
        }
        #endregion

        /// <summary>
        /// Counters and state below are serialized with the item.
        /// </summary>
        public int FlowCount { get; set; }
        public int FailureCount { get; set; }
        public int Version { get; set; }
        public bool IsProcessed { get; set; }
        public string EntryID { get; set; }

        /// <summary>
        /// Produces a pipe-separated key such as
        /// "{TaskOid}|{MailID}|StatusMailToMitarbeiter|2|{CreationTime}", where 2 is the FlowCount.
        /// </summary>
        public override string ToString()
        {
            return $"{TaskOid}|{MailID}|{MailType}|{FlowCount}|{CreationTime}";
        }

    }


}
