/*
 * Persists an e-mail draft for a task: subject, RTF body, sender and recipient fields, and JSON
 * snapshots of the dialog options and of the chosen attachments. The attachment JSON is read back
 * as a list of EmailAttachmentSimple, both for the AttachmentNames column and for
 * GetAttachmentList. GetAttachmentList turns that list into file paths the same way
 * EmailDialogOptions does for live entries.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.Attributes;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Module.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Elledex.Module.BusinessObjects
{
    [DefaultClassOptions]
    [ImageName("new")]
    [XafDisplayName("E-Mail Entwurf")]
    [DevExpress.Xpo.DeferredDeletion(false)]
    [DevExpress.Persistent.Base.CreatableItem(false)]
    [DevExpress.ExpressApp.DefaultListViewOptions(allowLink: false, newItemRowPosition: NewItemRowPosition.None)]
    public class EmailDraftDocument : CUBaseObject
    {
        public EmailDraftDocument(Session session) : base(session)
        {
        }


        private Task _task;
        public Task Task
        {
            get => _task;
            set => SetPropertyValue(nameof(Task), ref _task, value);
        }

        /// <summary>
        /// Unlimited size maps to a large text column, so the complete JSON fits.
        /// </summary>
        [Browsable(false)]
        [Size(SizeAttribute.Unlimited)]
        public string EmailDialogOptionsJSON { get; set; }
        [Browsable(false)]
        [Size(SizeAttribute.Unlimited)]
        public string AttachmentsJSON { get; set; }

        [XafDisplayName("Anhänge")]
        public string AttachmentNames
        {
            get
            {
                // Parses the JSON into attachments and joins their bare file names with ";". Any
                // failure shows "?" instead of throwing.
                try
                {
                    return AttachmentsJSON.CreateInstanceFromString<List<EmailAttachmentSimple>>().Select(y => Path.GetFileName(y.FilePath)).ConcatWith(";");
                }
                catch { }
                return "?";
            }
        }

        private string _subject;
        [XafDisplayName("Betreff")]
        [Size(200)]
        public string Subject
        {
            get => _subject;
            set => SetPropertyValue(nameof(Subject), ref _subject, value);
        }

        private string _text;
        /// <summary>
        /// Size(-1) is unlimited as well, and the model default makes the rich text editor store
        /// the body as RTF.
        /// </summary>
        [Size(-1)]
        [EditorAlias(DevExpress.ExpressApp.Editors.EditorAliases.RichTextPropertyEditor)]
        [ModelDefault("DocumentStorageFormat", "Rtf")]
        [Attributes.SpellCheck(Attributes.SpellCheckViews.DetailView)]
        public string Text
        {
            get => _text;
            set => SetPropertyValue(nameof(Text), ref _text, value);
        }

        [Browsable(false)]
        public bool FullBody { get; set; }

        [VisibleInListView(false)]
        [XafDisplayName("Von")]
        [Size(255)]
        public string SenderAddress
        {
            get => _senderAddress;
            set => SetPropertyValue(nameof(SenderAddress), ref _senderAddress, value);
        }
        private string _senderAddress;

        /// <summary>
        /// Each address field holds at most 255 characters, so several recipients must fit together
        /// within that.
        /// </summary>
        [XafDisplayName("An")]
        [Size(255)]
        public string ToAddress
        {
            get => _toAddress;
            set => SetPropertyValue(nameof(ToAddress), ref _toAddress, value);
        }
        private string _toAddress;

        [XafDisplayName("CC")]
        [Size(255)]
        public string CCAddress
        {
            get => _ccAddress;
            set => SetPropertyValue(nameof(CCAddress), ref _ccAddress, value);
        }
        private string _ccAddress;

        [XafDisplayName("BCC")]
        [Size(255)]
        public string BCCAddress
        {
            get => _bccAddress;
            set => SetPropertyValue(nameof(BCCAddress), ref _bccAddress, value);
        }
        private string _bccAddress;

        public List<string> GetAttachmentList()
        {
            List<EmailAttachmentSimple>? dialogOptions = AttachmentsJSON.CreateInstanceFromString<List<EmailAttachmentSimple>>();
            // A null result from parsing yields an empty list.
            if (dialogOptions is null) return [];
            // File entries keep their stored path and PDF entries are converted and appended after
            // them; entries of other types are dropped.
            List<string>? result = dialogOptions?.Where(x => x.AttTyp == EmailAttachmentTyp.File)?.Select(x => x.FilePath)?.ToList();
            foreach (EmailAttachmentSimple item in dialogOptions?.Where(x => x.AttTyp == EmailAttachmentTyp.PDF))
            {
                string input = PDFConverter.ConvertDocumentToPdf(item.FilePath);
                result.Add(input);
            }
            return result;
        }

        /// <summary>
        /// Minimal attachment shape stored in AttachmentsJSON, holding only path and type without
        /// the task entry.
        /// </summary>
        public class EmailAttachmentSimple
        {
            public string FilePath { get; set; }
            public EmailAttachmentTyp AttTyp { get; set; }
        }
    }
}
