/*
 * Handles the accept of the add-file dialog, reading the AddFileToTaskActionParameter from the
 * view's Tag. An action tagged "New" starts the new-task dialog. Any other accept resolves the
 * task selected in the embedded Tasks dashboard and passes it, with the dialog's FilePathOptions,
 * to AddFileToTaskWorker. HandedOver is set before either hand-off, so a Closed handler registered
 * through DiscardTempCopiesWhenClosedWithoutHandover keeps the temp files.
 */
using System;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using LlamachantFramework.Module;

namespace Elledex.Module.Win.Controllers;

public partial class FileImportController
{
    private void AddFileToTask_DialogAccepted(object sender, DialogControllerAcceptingEventArgs e)
    {
        IObjectSpace? os = null;
        try
        {
            // Without a parameter in the Tag there is nothing to add, and os stays null, so
            // finally disposes nothing.
            if (((Controller)sender).Frame?.View?.Tag is not AddFileToTaskActionParameter parameter)
            {
                return;
            }

            //Neuanlage des Vorgangs
            if (((ActionBaseEventArgs)e.AcceptActionArgs).Action.Tag?.ToString() == "New")
            {
                parameter.HandedOver = true;
                AddFileToNewTask_DialogUserFPOSelection(parameter);
            }
            else
            {
                if ((((Controller)sender).Frame.View as DetailView)!.FindItem("Tasks") is not DashboardViewItem dashboardViewItem)
                {
                    Application.ShowToastMsg("Es liegt ein Fehler in der Konfiguration vor. Bitte wenden Sie sich an Ihren Administrator.", InformationType.Success, "Elledex");
                    return;
                }
                os = ((Controller)sender).Frame?.View?.ObjectSpace;
                // GetObject brings the dashboard's current task into this view's object space, so
                // the worker's changes and commit happen in one space.
                var task = (Elledex.Module.BusinessObjects.Task)os.GetObject(dashboardViewItem.Frame.View.CurrentObject);
                var fpo = e.AcceptActionArgs.CurrentObject as Elledex.Module.BusinessObjects.FilePathOptions;
                parameter.HandedOver = true;
                AddFileToTaskWorker(e, os, parameter, task, fpo);
            }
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
}
