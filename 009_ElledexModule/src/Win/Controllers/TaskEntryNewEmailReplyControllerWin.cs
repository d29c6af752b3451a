/*
 * Gives nested task entry lists a reply, reply-all and forward menu that does no mail work itself.
 * On execution, it finds TaskNewEmailReplyControllerWin on the master frame and runs that
 * controller's own ReplyEMailParent with the matching item. The result therefore follows the
 * task-level action.
 */
using System;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers
{
    public class TaskEntryNewEmailReplyControllerWin : BusinessObjectListViewController<TaskEntry>
    {
        private SingleChoiceAction ReplyEMailParent;
        private ChoiceActionItem ReplyEmail;
        private ChoiceActionItem ReplyAllEmail;
        private ChoiceActionItem ForwardEmail;

        public TaskEntryNewEmailReplyControllerWin()
        {
            ReplyEMailParent = new SingleChoiceAction(this, this.GetActionID(nameof(ReplyEMailParent)), PredefinedCategory.RecordEdit)
            {
                Caption = "Antworten",
                ImageName = "Reply",
                ItemType = SingleChoiceActionItemType.ItemIsOperation,
                ToolTip = "Auf E-Mail antworten",
            };
            // The plain reply item reuses the parent's caption, image and tooltip. IDs are
            // prefixed with this controller's type name to keep them distinct.
            ReplyEmail = new ChoiceActionItem(GetType().Name + ".ReplyEmail", ReplyEMailParent.Caption, null) { ImageName = ReplyEMailParent.ImageName, ToolTip = ReplyEMailParent.ToolTip, Data = MailReplyOption.Reply };
            // Data carries a MailReplyOption for each item, but the Execute handler here selects
            // by item identity and does not read it.
            ReplyAllEmail = new ChoiceActionItem(GetType().Name + ".ReplyAllEmail", "Allen antworten", null) { ImageName = "ReplyAll", ToolTip = "Dem Absender und allen anderen Empfängern dieser Nachricht antworten", Data = MailReplyOption.ReplyAll };
            ForwardEmail = new ChoiceActionItem(GetType().Name + ".ForwardEmail", "Weiterleiten", null) { ImageName = "Forward", ToolTip = "E-Mail an jemanden weiterleiten", Data = MailReplyOption.Forward };
            ReplyEMailParent.Items.Add(ReplyEmail);
            ReplyEMailParent.Items.Add(ReplyAllEmail);
            ReplyEMailParent.Items.Add(ForwardEmail);
            ReplyEMailParent.Execute += ReplyEMailParent_Execute;
        }

        private void ReplyEMailParent_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            try
            {
                var replyControllerTaskView = Frame.GetMasterFrame().GetController<TaskNewEmailReplyControllerWin>();
                // If the master frame has no such controller, the action ends without effect.
                if (replyControllerTaskView != null)
                {
                    if (e.SelectedChoiceActionItem == ReplyEmail)
                    {
                        // Each local item maps to the master controller's item with the same role:
                        // ReplyEmail to ReplyEmail, ForwardEmail to ForwardEmail and ReplyAllEmail
                        // to ReplyAllEmail.
                        replyControllerTaskView.ReplyEMailParent.DoExecute(replyControllerTaskView.ReplyEmail);
                    }
                    else if (e.SelectedChoiceActionItem == ForwardEmail)
                    {
                        replyControllerTaskView.ReplyEMailParent.DoExecute(replyControllerTaskView.ForwardEmail);
                    }
                    else if (e.SelectedChoiceActionItem == ReplyAllEmail)
                    {
                        replyControllerTaskView.ReplyEMailParent.DoExecute(replyControllerTaskView.ReplyAllEmail);
                    }
                    else
                    {
                        // An unmatched item runs the master action with a null item.
                        replyControllerTaskView.ReplyEMailParent.DoExecute(null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported with a message asking the user to close the task and try
                // again.
                ex.ShowAndThrowUserFriendlyException("Es ist ein unerwarteter Fehler aufgetreten. Bitte schließen Sie den Vorgang und versuchen es erneut.");
            }
        }
    }
}
