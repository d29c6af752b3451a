/*
 * Adds an edit-category action to list views of UserPropertyInfo objects that only writes the
 * module's marker file and tells the user to restart. The real schema work happens on the next
 * start, when Updater publishes the pending properties and deletes the marker. The action is
 * enabled only when the current user has at least one administrative role.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.Core;
using DevExpress.Xpo.DB;
using DevExpress.Xpo;
using DevExpress.Persistent.Base;
using System.Windows.Forms;


namespace Elledex.UserProperties.Module.Win.Controllers;

public class UserPropertyInfoController : ObjectViewController<DevExpress.ExpressApp.ListView, UserPropertyInfo>
{
    private SimpleAction UpdateDB;

    public UserPropertyInfoController()
    {
        UpdateDB = new SimpleAction(this, "UserPropertyInfoController.UpdateDB", DevExpress.Persistent.Base.PredefinedCategory.Edit);
        UpdateDB.Caption = "Update Datenbank Schema";
        UpdateDB.ImageName = "UpdateDataExtract";
        UpdateDB.Execute += updateDB_Execute;
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }

    void updateDB_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        // Only the marker file's existence matters here. The restart makes Setup show unpublished
        // properties and lets Updater run.
        UserPropertiesWinModule.CreateUpdateDBFile();

        string message = $"Zum Aktualisieren des Datenbank Schemas starten Sie die Anwendung jetzt neu!";
        DevExpress.ExpressApp.Win.Core.Messaging.DefaultMessaging.Show(message, UpdateDB.Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        // If the current user is not an IPermissionPolicyUser, this method leaves the action's
        // enabled state as it is.
        if (DevExpress.ExpressApp.SecuritySystem.CurrentUser is DevExpress.Persistent.Base.IPermissionPolicyUser permissionPolicyUser)
        {
            UpdateDB.Enabled.SetItemValue(string.Empty, permissionPolicyUser.Roles.Any(x => x.IsAdministrative));
        }
    }
}
