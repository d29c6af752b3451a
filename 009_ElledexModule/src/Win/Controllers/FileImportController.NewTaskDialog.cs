/*
 * Shows a modal FilePathOptions detail view for adding a file to a new task. The view is prefilled
 * from the file name and with contact choices, and its accept goes to
 * AddFileToNewTask_DialogAccepted. The parameter rides along in the view's Tag. HandedOver is
 * reset and paired with a Closed handler, so temp copies are discarded if the dialog closes
 * without a hand-off.
 */
using System;
using System.IO;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.Controllers;

namespace Elledex.Module.Win.Controllers;

public partial class FileImportController
{
    #region hinzufügen - Dialog
    /// <summary>
    /// Zeigt den Dialog zum Hinzufügen der Datei zu einem neuen Vorgang.
    /// </summary>
    private async void AddFileToNewTask_DialogUserFPOSelection(AddFileToTaskActionParameter parameter)
    {
        var sourceFilePath = parameter.FilePath;

        if (sourceFilePath.IsEmptyOrWhiteSpace())
        {
            throw new ArgumentException("Keine Datei angegeben");
        }
        try
        {
            // This object space belongs to the dialog's detail view and is not disposed here.
            var os = Application.CreateObjectSpace(typeof(Elledex.Module.BusinessObjects.Task));
            // For C:\In\Offer 12.pdf, subject and file name both start as "Offer 12", while
            // TemplatePath keeps the full path as the copy source.
            var fpo = new Elledex.Module.BusinessObjects.FilePathOptions
            {
                TemplatePath = sourceFilePath,
                DocumentSubject = Path.GetFileNameWithoutExtension(sourceFilePath),
                FileName = Path.GetFileNameWithoutExtension(sourceFilePath)
            };
            fpo = await PrefillContactChoices(os, fpo);
            var detailView = Application.CreateDetailView(os, fpo, isRoot: true);
            // Reset before the Closed handler is registered, so only a hand-off in this dialog
            // keeps the temp files.
            parameter.HandedOver = false;
            DiscardTempCopiesWhenClosedWithoutHandover(detailView, parameter);
            var showViewParameters = new ShowViewParameters
            {
                CreatedView = detailView,
                TargetWindow = TargetWindow.NewModalWindow,
                CreateAllControllers = false
            };
            showViewParameters.CreatedView.Caption = $"Datei-Import: {Path.GetFileName(sourceFilePath)}";
            showViewParameters.CreatedView.Tag = parameter;
            // CreateAllControllers is false, so only the controllers added here are active in the
            // dialog.
            showViewParameters.Controllers.Add(Application.CreateController<FillActionContainersController>());
            showViewParameters.Controllers.Add(Application.CreateController<ListViewProcessCurrentObjectController>());
            showViewParameters.Controllers.Add(Application.CreateController<WindowTemplateController>());
            showViewParameters.Controllers.Add(Application.CreateController<TaskSelectFileDialogOptionsViewControllerWin>());
            showViewParameters.Controllers.Add(Application.CreateController<FilePathOptionsViewController>());
            var dialogController = Application.CreateController<DialogController>();
            // With SaveOnAccept off, accepting does not commit the dialog's object space; the
            // accept handler decides what happens.
            dialogController.SaveOnAccept = false;
            dialogController.Accepting += AddFileToNewTask_DialogAccepted;
            showViewParameters.Controllers.Add(dialogController);

            Application.ShowViewStrategy.ShowView(showViewParameters, new ShowViewSource(Frame, null));

            // Den Elledex-Prozess wieder in den Vordergrund holen.
            WinFormExtensions.TrySetApplicationFocus("Elledex.Win");
        }
        catch (Exception ex)
        {
            ex.ShowWithoutThrowException(Application, STR_ErrorText);
        }
    }
    #endregion hinzufügen - Dialog
}
