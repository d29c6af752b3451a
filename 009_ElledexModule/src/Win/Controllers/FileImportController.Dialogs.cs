using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Mail;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Services;
using Elledex.Module.Win.Services;
using Microsoft.Extensions.DependencyInjection;
using Task = System.Threading.Tasks.Task;

namespace Elledex.Module.Win.Controllers;

/// <summary>
/// The dialogs of the file import: choosing the task for a file, creating a new task for it,
/// linking an already filed mail, and taking dropped Outlook contacts in.
/// </summary>
public partial class FileImportController
{
    /// <summary>
    /// For a mail file, suggests the contact: the one contact whose e-mail address is the
    /// sender's. Other files, unknown or ambiguous senders leave the options unchanged.
    /// </summary>
    private async Task<FilePathOptions> PrefillContactChoices(IObjectSpace os, FilePathOptions fpo)
    {
        try
        {
            if (fpo.TemplatePath.IsEmptyOrWhiteSpace() || !MailFormatDetector.HasMailExtension(fpo.TemplatePath) || fpo.Contact != null)
                return fpo;

            var email = await OutlookExtensions.TryGetEMailAddressFromMSGFileAsync(fpo.TemplatePath);
            if (email.IsEmptyOrWhiteSpace())
                return fpo;

            var contacts = await os.GetContactsByEmail(email);
            if (fpo is TaskSelectFileDialogOptions selectOptions && contacts.Count > 0)
            {
                selectOptions.SuggestedContactOid = contacts[0].Oid;
                selectOptions.SuggestedContactIsUnique = contacts.Count == 1;
            }
            if (contacts.Count == 1)
                fpo.Contact = contacts[0];
        }
        catch (Exception ex)
        {
            // Without a suggestion the dialog still works; the failure is only logged.
            ex.Save();
        }
        return fpo;
    }

    /// <summary>
    /// Shows the task selection dialog for the file: accepting files it into the selected task,
    /// "Neuer Vorgang" continues with the dialog for a new task (see AddFileToTask_DialogAccepted).
    /// Closing the dialog without handing the file over discards its temp copies.
    /// </summary>
    private async void AddFileToTask_DialogTaskSelection(AddFileToTaskActionParameter parameter, ActionBaseEventArgs? e)
    {
        try
        {
            var os = Application.CreateObjectSpace(typeof(Elledex.Module.BusinessObjects.Task));
            var options = new TaskSelectFileDialogOptions();
            options.UpdateFilePathOptions(parameter.FilePath, parameter.MailSubject ?? "");
            options.FileName = Path.GetFileNameWithoutExtension(parameter.FilePath);
            await PrefillContactChoices(os, options);

            var detailView = Application.CreateDetailView(os, options, isRoot: true);
            parameter.HandedOver = false;
            DiscardTempCopiesWhenClosedWithoutHandover(detailView, parameter);
            detailView.Caption = $"Datei zuordnen: {Path.GetFileName(parameter.FilePath)}";
            detailView.Tag = parameter;

            var showViewParameters = new ShowViewParameters
            {
                CreatedView = detailView,
                TargetWindow = TargetWindow.NewModalWindow,
                CreateAllControllers = false
            };
            showViewParameters.Controllers.Add(Application.CreateController<FillActionContainersController>());
            showViewParameters.Controllers.Add(Application.CreateController<ListViewProcessCurrentObjectController>());
            showViewParameters.Controllers.Add(Application.CreateController<WindowTemplateController>());
            showViewParameters.Controllers.Add(Application.CreateController<TaskSelectFileDialogOptionsViewControllerWin>());
            var dialogController = Application.CreateController<DialogController>();
            dialogController.SaveOnAccept = false;
            dialogController.Accepting += AddFileToTask_DialogAccepted;
            showViewParameters.Controllers.Add(dialogController);

            Application.ShowViewStrategy.ShowView(showViewParameters, new ShowViewSource(Frame, e?.Action));
            WinFormExtensions.TrySetApplicationFocus("Elledex.Win");
        }
        catch (Exception ex)
        {
            DiscardTempCopies(parameter);
            ex.ShowWithoutThrowException(Application, STR_ErrorText);
        }
    }

    /// <summary>
    /// Accepting the dialog for a new task: creates and saves the task from the chosen options
    /// (subject, contact, branch, index fields) and files the file into it.
    /// </summary>
    private void AddFileToNewTask_DialogAccepted(object sender, DialogControllerAcceptingEventArgs e)
    {
        IObjectSpace? os = null;
        try
        {
            if (((Controller)sender).Frame?.View?.Tag is not AddFileToTaskActionParameter parameter
                || e.AcceptActionArgs.CurrentObject is not FilePathOptions fpo)
            {
                return;
            }
            os = ((Controller)sender).Frame.View.ObjectSpace;

            var task = os.CreateObject<Elledex.Module.BusinessObjects.Task>();
            task.Subject = fpo.DocumentSubject.IfEmptyOrWhiteSpace(Path.GetFileNameWithoutExtension(parameter.FilePath));
            task.Contact = os.GetObject(fpo.Contact);
            task.Branch = os.GetObject(fpo.Branch);
            task.Index1 = os.GetObject(fpo.Index1);
            task.Index2 = os.GetObject(fpo.Index2);
            task.Index3 = os.GetObject(fpo.Index3);
            task.Index4 = os.GetObject(fpo.Index4);
            task.Index5 = os.GetObject(fpo.Index5);
            task.Index6 = os.GetObject(fpo.Index6);
            os.CommitChanges();

            fpo.Task = task;
            parameter.HandedOver = true;
            AddFileToTaskWorker(e, os, parameter, task, fpo);
        }
        catch (Exception ex)
        {
            ex.ShowWithoutThrowException(Application, STR_ErrorText);
        }
        finally
        {
            os?.Dispose();
        }
    }

    /// <summary>
    /// The user chose the task for an already filed mail: it is linked there (a new task is saved
    /// first so the link has a target).
    /// </summary>
    private void LinkMailAfterDialog(DialogControllerAcceptingEventArgs e, IObjectSpace os, AddFileToTaskActionParameter parameter, Elledex.Module.BusinessObjects.Task task)
    {
        if (os.IsNewObject(task))
            os.CommitChanges();

        if (FiledMailRules.Decide(parameter.FiledIn, task.Oid) == FiledMailDecision.AlreadyInTarget)
        {
            Application.ServiceProvider.MessagingService
                .ShowInfoBox(MailFilingFollowUp.DescribeAlreadyFiled([parameter.MailSubject]), "Hinweis");
            FinishLinkedMail(parameter);
            return;
        }
        // Not awaited so the dialog can close; the link reports its own errors.
        _ = LinkMailInTaskAsync(task.Oid, parameter);
    }

    /// <summary>
    /// Files one read mail: into the task its body names (unless a dialog was asked for with the
    /// modifier keys), else through the task selection dialog.
    /// </summary>
    private async Task ImportMailFileAsync(MailItem mail, string filePath, string? originalFilePath, Elledex.Module.Drop.DropModifiers keyStates)
    {
        var parameter = new AddFileToTaskActionParameter(filePath)
        {
            OriginalFilePath = originalFilePath,
            TempCopyOwner = mail,
            MailSubject = mail.Subject
        };
        try
        {
            var taskOid = keyStates.DialogRequested ? null : FindTaskOidFromMailBody(mail.Body);
            if (taskOid is null)
            {
                RunInUIThread(() => AddFileToTaskAction.DoExecute(parameter));
                return;
            }

            FilePathOptionsSnapshot snapshot;
            using (var os = Application.CreateObjectSpace(typeof(Elledex.Module.BusinessObjects.Task)))
            {
                var fpo = new FilePathOptions { Task = os.GetObjectByKey<Elledex.Module.BusinessObjects.Task>(taskOid.Value) };
                fpo.UpdateFilePathOptions(filePath, mail.Subject);
                snapshot = fpo.ToSnapshot();
            }
            parameter.HandedOver = true;
            var window = Windows.FirstOrDefaultWindowDetailViewFromTaskID(taskOid.Value);
            if (window is not null)
                await FileMsgInWindowAfterDialogAsync(window, parameter, snapshot).ConfigureAwait(true);
            else
                await FileMsgInTaskWithoutWindowAsync(taskOid.Value, parameter, snapshot).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiscardTempCopies(parameter);
            ex.ShowWithoutThrowException(Application, STR_ErrorText);
        }
    }

    /// <summary>
    /// Takes dropped Outlook contacts into the database (matching contacts are updated) and opens
    /// them: one contact in its detail view, several with a message. False when the drop holds no
    /// contact.
    /// </summary>
    private async Task<bool> TryImportContactAsync(DragEventArgs e)
    {
        var dtos = await DragDropExtensions.GetContactDtosFromDragEventAsync(e, Application).ConfigureAwait(true);
        if (dtos is null || dtos.Length == 0)
            return false;

        try
        {
            var os = Application.CreateObjectSpace(typeof(Contact));
            var contacts = dtos.Select(dto => os.ImportContactDto(dto)).ToList();
            os.CommitChanges();
            if (contacts.Count == 1)
            {
                var detailView = Application.CreateDetailView(os, contacts[0], true);
                Application.ShowViewStrategy.ShowView(new ShowViewParameters(detailView) { TargetWindow = TargetWindow.NewWindow }, new ShowViewSource(Frame, null));
            }
            else
            {
                os.Dispose();
                Application.ShowViewStrategy.ShowMessage($"Es wurden {contacts.Count} Kontakte aus Outlook übernommen.");
            }
        }
        catch (Exception ex)
        {
            ex.ShowWithoutThrowException(Application, STR_ErrorText);
        }
        return true;
    }
}
