using System;
using System.Linq;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Templates;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Controllers;

public partial class TaskEmailDraftDocumentControllerWin
{
    /// <summary>
    /// Asks for the e-mail options of a new draft for the current task (the dialog works in its
    /// own object space, apart from the view's unsaved changes). Accepting opens the new, unsaved
    /// draft; saving it files it as an entry of the task (see
    /// TaskEmailDraftDocumentDetailViewControllerWin). Without a current task nothing happens.
    /// </summary>
    private void ShowEmailDialogOptions(object sender, SimpleActionExecuteEventArgs e)
    {
        var task = (View as ObjectView)?.GetCurrentTask();
        if (task is null)
            return;

        var os = Application.CreateObjectSpace(typeof(Task));
        var fpo = new FilePathOptions { Task = os.GetObject(task) };
        var options = new EmailDialogOptions { MailType = MailType.Email, FilePathOptions = fpo };

        e.ShowViewParameters.CreatedView = Application.CreateDetailView(os, options);
        e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
        e.ShowViewParameters.Context = TemplateContext.PopupWindow;
        var dialogController = Application.CreateController<DialogController>();
        dialogController.Accepting += (s, args) =>
        {
            if (args.AcceptActionArgs.CurrentObject is EmailDialogOptions accepted)
                OpenNewEmailDraft(accepted);
        };
        e.ShowViewParameters.Controllers.Add(dialogController);
    }

    /// <summary>
    /// Creates the draft for the options' task with the options stored as JSON and the formatted
    /// subject, and opens it unsaved.
    /// </summary>
    private void OpenNewEmailDraft(EmailDialogOptions options)
    {
        var fpo = options.FilePathOptions;
        if (fpo?.Task is null)
            return;

        var draftOs = Application.CreateObjectSpace(typeof(EmailDraftDocument));
        var draft = draftOs.CreateObject<EmailDraftDocument>();
        draft.Task = draftOs.GetObject(fpo.Task);
        draft.EmailDialogOptionsJSON = options.SaveToString();
        // The attachments go in their reduced form (path and type), which the entries list of the options does not serialize.
        draft.AttachmentsJSON = (options.Entries?.Select(x => new EmailDraftDocument.EmailAttachmentSimple { FilePath = x.Entry.FilePath, AttTyp = x.AttTyp }).ToList() ?? []).SaveToString();
        draft.Subject = fpo.GetFormattedSubject(fpo.Task.Subject);
        Application.OpenDetailViewUnsavedItems(draft, draftOs);
    }
}
