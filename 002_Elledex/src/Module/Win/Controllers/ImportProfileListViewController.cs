/*
 * Adds two single-selection actions to the ImportProfile list view: one imports the current
 * profile's monitored folder, the other imports the mails selected in Outlook under that profile.
 * Both are hidden unless some profile has at least one mapping, which is checked when the view
 * controls are created. The folder action is also enabled only while the current profile has a
 * non-blank MonitoredFolder; this is re-evaluated on current-object and selection changes. Each
 * handler disables its action for the run, awaits the static import on
 * EMailImportMainWindowController, then shows the result.
 */
using System;
using System.Linq;
using CompuMaster.PGK.Extensions;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers;

public class ImportProfileListViewController : BusinessObjectListViewController<ImportProfile>
{
    private SimpleAction EmailImportFromFolderAction;
    private SimpleAction TaskImportMarkedOLEmails;

    public ImportProfileListViewController()
        : base()
    {
        // RequireSingleObject ensures CurrentObject is the one profile passed to the import.
        this.EmailImportFromFolderAction = new SimpleAction(this, this.GetActionID(nameof(this.EmailImportFromFolderAction)), DevExpress.Persistent.Base.PredefinedCategory.View) {
            Caption = "Profil ausführen für 'Import-Ordner'", ImageName = "Outlookimport", ToolTip = "Importiert alle E-Mails aus dem 'Import-Ordner' (Nur aktuelles Profil)",
            SelectionDependencyType = SelectionDependencyType.RequireSingleObject
        };
        this.EmailImportFromFolderAction.Execute += EmailImportFromFolderAction_Execute;

        // Passes the current profile to the marked-mail import, unlike the Task list action, which
        // passes none.
        this.TaskImportMarkedOLEmails = new SimpleAction(this, this.GetActionID(nameof(this.TaskImportMarkedOLEmails)), DevExpress.Persistent.Base.PredefinedCategory.View) {
            Caption = "E-Mail importieren (Markierte in Outlook)", ImageName = "Outlookimport", ToolTip = "Importiert die aktuell im Outlook markierten E-Mail(s) (Nur aktuelles Profil)",
            SelectionDependencyType = SelectionDependencyType.RequireSingleObject
        };
        this.TaskImportMarkedOLEmails.Execute += TaskImportMarkedOLEmails_Execute;
    }

    protected override void OnActivated()
    {
        base.OnActivated();

        // Both events share one handler and are removed in OnDeactivated, so handlers do not pile
        // up across activations.
        this.View.CurrentObjectChanged += View_ObjectChanged;
        this.View.SelectionChanged += View_ObjectChanged;
    }

    protected override void OnDeactivated()
    {
        this.View.CurrentObjectChanged -= View_ObjectChanged;
        this.View.SelectionChanged -= View_ObjectChanged;

        base.OnDeactivated();
    }

    private void View_ObjectChanged(object sender, EventArgs e)
    {
        this.UpdateTaskImportEMailState();
    }

    private void UpdateTaskImportEMailState()
    {
        // A null current object, or a null or blank folder, yields false and disables the action
        // under this key.
        this.EmailImportFromFolderAction.Enabled.SetItemValue(EMailImportMainWindowController.DeactivateTaskImportEmailNoMonitorFolder, this.CurrentObject?.MonitoredFolder?.IsNotEmptyOrWhiteSpace() ?? false);
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        try
        {
            // check if a configuration exist (basic settings for import)
            var configExits = this.ObjectSpace.FirstOrDefault<ImportProfile>(x => x.Mappings.Any()).IsNotNull();
            // The same key and result are applied to both actions, so they appear or disappear
            // together.
            this.EmailImportFromFolderAction.Active.SetItemValue(EMailImportMainWindowController.DeactivateConfigExitingKey, configExits);
            this.TaskImportMarkedOLEmails.Active.SetItemValue(EMailImportMainWindowController.DeactivateConfigExitingKey, configExits);

            // Sets the initial enabled state before any selection event fires.
            this.UpdateTaskImportEMailState();
        }
        catch (Exception ex)
        {
            ex.Save();
        }
    }

    private async void EmailImportFromFolderAction_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        try
        {
            // Disabled while the import is awaited so a second click cannot start a parallel run;
            // finally re-enables it even after an error.
            this.EmailImportFromFolderAction.Enabled.SetItemValue("", false);
            // Uses the main controller's shared token, so the import is cancelled if that
            // controller deactivates.
            var result = await EMailImportMainWindowController.ImportFromMonitoredFolderAsync(this.CurrentObject);
            EMailImportMainWindowController.ShowImportResult(result, this.Application);
        }
        catch (Exception ex)
        {
            // Import failures are turned into a user-facing error message.
            ex.ShowAndThrowUserFriendlyException();
        }
        finally
        {
            this.EmailImportFromFolderAction.Enabled.SetItemValue("", true);
        }
    }

    private async void TaskImportMarkedOLEmails_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        try
        {
            // Same guard as the folder action: disabled for the duration of the run and re-enabled
            // in finally.
            this.TaskImportMarkedOLEmails.Enabled.SetItemValue("", false);
            var result = await EMailImportMainWindowController.ImportMarkedOLMails(this.CurrentObject);
            EMailImportMainWindowController.ShowImportResult(result, this.Application);
        }
        catch (Exception ex)
        {
            ex.ShowAndThrowUserFriendlyException();
        }
        finally
        {
            this.TaskImportMarkedOLEmails.Enabled.SetItemValue("", true);
        }
    }
}
