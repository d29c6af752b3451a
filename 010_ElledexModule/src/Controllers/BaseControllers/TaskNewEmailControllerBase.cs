using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;


namespace Elledex.Module.Controllers.BaseControllers
{
    /// <summary>
    /// Base for controllers that open the email options dialog or create an email straight from the
    /// current task.
    /// </summary>
    public abstract class TaskNewEmailControllerBase<TObject> : NewEmailControllerBase<TObject>
        where TObject : class
    {
        public TaskNewEmailControllerBase() : base()
        {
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
			#region abstact methods / functions for derived classes
			/// <summary>
			/// Function that must be implemented by the derived class to get the current task of the object space, emails or faxes may be assigned
			/// </summary>
			/// <returns></returns>
			protected abstract Task GetCurrentTask();
			#endregion



        /// <summary>
        /// Prepares an email dialog settings using the specified ActionBase value.
        /// </summary>
        /// <param name="e"></param>
        protected void ShowEmailDialogOptions(SingleChoiceActionExecuteEventArgs e)
        {
            this.ShowEmailDialogOptions(e, (Elledex.Module.BusinessObjects.Contact)null, (string)null, (List<Elledex.Module.BusinessObjects.TaskEntry>)null);
        }

        /// <summary>
        /// Prepares an email dialog settings using the specified contact value.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="contact"></param>
        protected void ShowEmailDialogOptions(SingleChoiceActionExecuteEventArgs e, Contact contact)
        {
            this.ShowEmailDialogOptions(e, contact, (string)null, (List<Elledex.Module.BusinessObjects.TaskEntry>)null);
        }

        /// <summary>
        /// Prepares an email dialog settings using the specified contact and replay mail path values.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="contact"></param>
        /// <param name="replyMailPath"></param>
        protected void ShowEmailDialogOptions(SingleChoiceActionExecuteEventArgs e, Contact contact, string replyMailPath)
        {
            this.ShowEmailDialogOptions(e, contact, replyMailPath, (List<TaskEntry>)null);
        }

        /// <summary>
        /// Prepares an email dialog.
        /// </summary>
        /// <param name="e">The ActionBase.</param>
        /// <param name="contact">The Contact instance.</param>
        /// <param name="markedEntries">The TaskEntry collection.</param>
        protected void ShowEmailDialogOptions(SingleChoiceActionExecuteEventArgs e, Contact contact, List<TaskEntry> markedEntries)
        {
            this.ShowEmailDialogOptions(e, contact, (string)null, markedEntries);
        }

        /// <summary>
        /// Prepares an email dialog options using the specified contact and replay mail path values.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="contact"></param>
        /// <param name="replyMailPath"></param>
        protected void ShowEmailDialogOptions(SingleChoiceActionExecuteEventArgs e, Contact contact, string replyMailPath, List<TaskEntry> markedEntries)
        {
            // A fresh object space keeps the options object and the copied task and contact apart
            // from the view's unsaved changes.
            var os = this.Application.CreateObjectSpace(typeof(Task));
            EmailDialogOptions options = this.BuildEmailDialogOptions(e, os, contact, replyMailPath, markedEntries);
            e.ShowViewParameters.CreatedView = this.Application.CreateDetailView(os, options);
            e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
            e.ShowViewParameters.Context = TemplateContext.PopupWindow;
            DialogController dialogController = this.Application.CreateController<DialogController>();
            // The dialog's accept action takes the same shortcut as the action that opened it.
            dialogController.AcceptAction.Shortcut = this.NewEmailParent.Shortcut;
            // The email is created only when the dialog is accepted; cancelling creates nothing.
            dialogController.Accepting += new EventHandler<DialogControllerAcceptingEventArgs>(this.CreateNewEmail_Execute);
            e.ShowViewParameters.Controllers.Add(dialogController);
        }

        /// <summary>
        /// Skips the dialog and creates the email from the default options at once; a reply path is
        /// never set here.
        /// </summary>
        protected void CreateEmailDirect(SingleChoiceActionExecuteEventArgs e, Contact contact, List<TaskEntry> markedEntries)
        {
            var os = this.Application.CreateObjectSpace(typeof(Task));
            EmailDialogOptions options = this.BuildEmailDialogOptions(e, os, contact, null, markedEntries);
            this.CreateEmail(options);
        }

        EmailDialogOptions BuildEmailDialogOptions(SingleChoiceActionExecuteEventArgs e, IObjectSpace os, Contact contact, string replyMailPath, List<TaskEntry> markedEntries)
        {
            MailType parsedMailType = MailType.Email;
            // Item Data holds either a MailReplyOption or a MailType. A value that parses as a
            // reply option leaves the type at Email; otherwise it is parsed as a MailType and
            // replyType stays at its default. Data null gives Email and the default reply option.
            if (Enum.TryParse(e.SelectedChoiceActionItem.Data?.ToString(), out MailReplyOption replyType) is false)
                Enum.TryParse(e.SelectedChoiceActionItem.Data?.ToString(), out parsedMailType);

            FilePathOptions fpo = new FilePathOptions();
            // The task and contact are copied into os so the options object refers only to objects
            // from its own object space.
            fpo.Task = os.GetObject(this.GetCurrentTask());

            if (contact is not null)
                fpo.Contact = os.GetObject(contact);

            EmailDialogOptions options = new EmailDialogOptions();

            options.MailType = parsedMailType;
            options.ReplyOption = replyType;
            options.ReplyMailPath = replyMailPath;

            // Null or an empty list leaves MarkedEntries unset; only the Oids are kept, not the
            // entries.
            if (markedEntries?.Count > 0)
            {
                options.MarkedEntries = markedEntries.Select(x => x.Oid).ToHashSet();
            }
            options.FilePathOptions = fpo;

            return options;
        }

        void CreateNewEmail_Execute(object sender, DevExpress.ExpressApp.SystemModule.DialogControllerAcceptingEventArgs e)
        {
            // CurrentObject is the EmailDialogOptions shown in the dialog, including the user's
            // changes.
            EmailDialogOptions newMailOptions = e.AcceptActionArgs.CurrentObject as EmailDialogOptions;

            this.CreateEmail(newMailOptions);
        }
			/// <summary>
			/// Function that must be implemented by the derived class to create an email.
			/// </summary>
			/// <param name="edo">EmailDialogOptions to build the new email</param>
			protected abstract void CreateEmail(EmailDialogOptions edo);
    }
}
