/*
 * Adds an action to the Task list view that imports the mails currently selected in Outlook
 * without naming a profile, then refreshes the list. The action is shown only when some
 * ImportProfile has at least one mapping, which is checked when the view controls are created. The
 * import goes through EMailImportMainWindowController, so it uses that controller's shared
 * cancellation and result display.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CompuMaster.PGK.Extensions;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers;

public class TaskEmailImportController : BusinessObjectListViewController<Elledex.Module.BusinessObjects.Task>
{
    private SimpleAction TaskImportEmail;

    public TaskEmailImportController()
        : base()
    {
        this.TaskImportEmail = new SimpleAction(this, this.GetActionID(nameof(this.TaskImportEmail)), DevExpress.Persistent.Base.PredefinedCategory.View) {
            Caption = "E-Mail importieren", ImageName = "Outlookimport", ToolTip = "Importiert die aktuell im Outlook markierten E-Mail(s)",
            SelectionDependencyType = SelectionDependencyType.Independent
        };
        this.TaskImportEmail.Execute += ImportEmail_Execute;
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        try
        {
            // check if a configuration exist (basic settings for import)
            var configExits = this.ObjectSpace.FirstOrDefault<ImportProfile>(x => x.Mappings.Any()).IsNotNull();
            // Uses the same key as the profile list, so both views hide their import actions under
            // the same condition.
            this.TaskImportEmail.Active.SetItemValue(EMailImportMainWindowController.DeactivateConfigExitingKey, configExits);
        }
        catch (Exception ex)
        {
            ex.Save();
        }
    }

    private async void ImportEmail_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        try
        {
            // Disabled while awaiting so the import cannot be started twice; finally re-enables
            // it.
            this.TaskImportEmail.Enabled.SetItemValue("", false);
            // No profile is given, so the null default is passed through to the import service.
            var result = await EMailImportMainWindowController.ImportMarkedOLMails();
            EMailImportMainWindowController.ShowImportResult(result, this.Application);
            // Reloads the list after the result is shown, so tasks created by the import become
            // visible.
            this.View.RefreshDataSource();
        }
        catch (Exception ex)
        {
            ex.ShowAndThrowUserFriendlyException();
        }
        finally
        {
            this.TaskImportEmail.Enabled.SetItemValue("", true);
        }
    }
}
