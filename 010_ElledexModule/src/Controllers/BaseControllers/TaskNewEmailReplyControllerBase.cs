/*
 * Adds reply, reply-all and forward actions to Task detail views, and extends the inherited
 * new-email action with fax, direct email and marked-entries-as-attachment variants. Each item
 * stores a MailReplyOption or MailType in Data, which the base options builder parses from its
 * text to pick the mail type and reply mode. Before any email is prepared, the task is validated
 * for document creation and committed; if that fails, the action quietly does nothing. Replies
 * take the email file of the first selected task entry, while the attachment variants pass all
 * selected entries on to the options builder.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using DevExpress.Data;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Controllers.BaseControllers
{
    public abstract class TaskNewEmailReplyControllerBase : TaskNewEmailControllerBase<Task>
    {
        public SingleChoiceAction ReplyEMailParent;
        public ChoiceActionItem ReplyEmail;
        public ChoiceActionItem ReplyAllEmail;
        public ChoiceActionItem ForwardEmail;
        public ChoiceActionItem NewFax;
        public ChoiceActionItem NewEmailAttachMarked;
        public ChoiceActionItem NewEmailAttachMarkedDirect;
        public ChoiceActionItem NewEmailDirect;

        public TaskNewEmailReplyControllerBase() : base()
        {
            // Limiting the controller to detail views ensures that View can supply the embedded
            // task entries list editor.
            this.TargetViewType = DevExpress.ExpressApp.ViewType.DetailView;
            ReplyEMailParent = new SingleChoiceAction(this, this.GetActionID(nameof(this.ReplyEMailParent)), DevExpress.Persistent.Base.PredefinedCategory.View);
            ReplyEMailParent.Caption = "Antworten";
            ReplyEMailParent.ImageName = "Reply";
            ReplyEMailParent.ItemType = DevExpress.ExpressApp.Actions.SingleChoiceActionItemType.ItemIsOperation;
            ReplyEMailParent.ToolTip = "Auf E-Mail antworten";

            // Item ids are prefixed with the concrete controller type name so derived controllers
            // do not share ids.
            ReplyEmail = new ChoiceActionItem(this.GetType().Name + ".ReplyEmail", ReplyEMailParent.Caption, null);
            ReplyEmail.ImageName = ReplyEMailParent.ImageName;
            ReplyEmail.ToolTip = ReplyEMailParent.ToolTip;
            // Reply, ReplyAll and Forward in Data become the ReplyOption of the dialog options.
            ReplyEmail.Data = MailReplyOption.Reply;
            ReplyAllEmail = new ChoiceActionItem(this.GetType().Name + ".ReplyAllEmail", "Allen antworten", null);
            ReplyAllEmail.ImageName = "ReplyAll";
            ReplyAllEmail.ToolTip = "Dem Absender und allen anderen Empfängern dieser Nachricht antworten";
            ReplyAllEmail.Data = MailReplyOption.ReplyAll;
            ForwardEmail = new ChoiceActionItem(this.GetType().Name + ".ForwardEmail", "Weiterleiten", null);
            ForwardEmail.ImageName = "Forward";
            ForwardEmail.ToolTip = "E-Mail an jemanden weiterleiten";
            ForwardEmail.Data = MailReplyOption.Forward;

            ReplyEMailParent.Items.Add(ReplyEmail);
            ReplyEMailParent.Items.Add(ReplyAllEmail);
            ReplyEMailParent.Items.Add(ForwardEmail);
            ReplyEMailParent.Execute += ReplyEmail_Execute;


            NewFax = new ChoiceActionItem("Fax", null);
            NewFax.ImageName = "Fax";
            // Fax carries a MailType rather than a MailReplyOption; the options builder falls back
            // to parsing it as a MailType.
            NewFax.Data = MailType.Fax;

            NewEmailAttachMarked = new ChoiceActionItem("E-Mail (Markierung als Anhang)", null);
            NewEmailAttachMarked.ImageName = "glyph_mail";
            // These variants are told apart by item reference in CreateEmail, not by Data, since
            // all three carry None.
            NewEmailAttachMarked.Data = MailReplyOption.None;
            NewEmailAttachMarkedDirect = new ChoiceActionItem("E-Mail (Markierung als Anhang, direkt)", null);
            NewEmailAttachMarkedDirect.ImageName = "glyph_mail";
            NewEmailAttachMarkedDirect.Data = MailReplyOption.None;

            NewEmailDirect = new ChoiceActionItem("E-Mail (direkt)", null);
            NewEmailDirect.ImageName = "glyph_mail";
            NewEmailDirect.Data = MailReplyOption.None;

            // BeginUpdate/EndUpdate batches the four Items additions into a single change
            // notification.
            this.NewEmailParent.BeginUpdate();
            this.NewEmailParent.Items.Add(NewEmailAttachMarked);
            this.NewEmailParent.Items.Add(NewEmailAttachMarkedDirect);
            this.NewEmailParent.Items.Add(NewEmailDirect);
            this.NewEmailParent.Items.Add(NewFax);
            this.NewEmailParent.EndUpdate();

        }

        protected override void OnActivated()
        {
            base.OnActivated();

        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();

        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }

        /// <summary>
        /// The base class uses this to fill FilePathOptions.Task, so the options always refer to
        /// this detail view's task.
        /// </summary>
        protected override Task GetCurrentTask()
        {
            return this.CurrentObject;
        }
        private bool CheckRequirements()
        {
            try
            {
                // Validation runs first; if it throws, the commit is skipped and false is
                // returned.
                this.CurrentObject.ValidateForDocumentCreation(this.ObjectSpace, this.Application, false);
                // Changes are saved before any mail is prepared, so the new object spaces the base
                // creates load the committed task.
                this.ObjectSpace.CommitChangesWithConflictCheck(this.CurrentObject, this.Frame);
                return true;
            }
            catch
            {
                // Continue without
            }
            return false;
        }
        private void ReplyEmail_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            if (CheckRequirements() is false)
                return;
            // Returns silently when the detail view has no task entries list editor.
            var entriesListView = this.View.GetTaskEntriesListPropertyEditorFromDetailView();
            if (entriesListView is null)
                return;
            var taskEntryCollection = entriesListView.ListView.SelectedObjects.Cast<TaskEntry>();
            // Only the first selected entry is considered; with nothing selected, or a non-Email
            // file, no dialog opens.
            var taskEntry = taskEntryCollection.Select(item => item).FirstOrDefault();
            if (taskEntry?.File is Email taskEntry_Email)
            {
                var replyMailPath = taskEntry_Email.FullName;
                // The entry's contact wins; the task's contact is the fallback, and either may be
                // null.
                this.ShowEmailDialogOptions(e, taskEntry.Contact ?? this.GetCurrentTask()?.Contact, replyMailPath);
            }
        }
        protected override void CreateEmail(SingleChoiceActionExecuteEventArgs e)
        {
            if (CheckRequirements() is false)
                return;
            // Dispatch is by item reference: direct variants create the mail without a dialog,
            // while the others open the options dialog.
            if (e.SelectedChoiceActionItem == this.NewEmailDirect)
            {
                this.CreateEmailDirect(e, contact: this.GetCurrentTask()?.Contact, markedEntries: null);
            }
            else if (e.SelectedChoiceActionItem == this.NewEmailAttachMarked
                || e.SelectedChoiceActionItem == this.NewEmailAttachMarkedDirect)
            {
                var entriesListView = this.View.GetTaskEntriesListPropertyEditorFromDetailView();
                if (entriesListView is null)
                    return;
                // ToList materializes the selection so the builder can test Count and read each
                // Oid.
                var taskEntryCollection = entriesListView.ListView.SelectedObjects.Cast<TaskEntry>().ToList();

                if (e.SelectedChoiceActionItem == this.NewEmailAttachMarkedDirect)
                {
                    this.CreateEmailDirect(e, contact: this.GetCurrentTask()?.Contact, markedEntries: taskEntryCollection);
                }
                else
                {
                    this.ShowEmailDialogOptions(e, contact: this.GetCurrentTask()?.Contact, markedEntries: taskEntryCollection);
                }
            }
            else
            {
                // Covers NewFax and any other NewEmailParent item: the dialog opens with no
                // contact, reply path or marked entries.
                this.ShowEmailDialogOptions(e);
            }

        }
    }
}
