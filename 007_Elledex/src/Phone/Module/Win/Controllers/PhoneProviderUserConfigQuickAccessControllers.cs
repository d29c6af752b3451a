using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;
using DevExpress.Persistent.Base;

namespace Elledex.Phone.Module.Win.Controllers;

/// <summary>
///     List-View-Controller der Telefon-Logik: ergänzt Listen um einen Schnellzugriff auf die eigenen
///     Telefonie-Zugangsdaten.
/// </summary>
public abstract class PhoneProviderUserConfigListViewControllerBase<T> : BusinessObjectListViewController<T> where T : class
{
    private readonly SimpleAction PhoneProviderUserConfigsOpenAction;

    /// <summary>Legt die Schnellzugriff-Aktion an.</summary>
    protected PhoneProviderUserConfigListViewControllerBase()
    {
        PhoneProviderUserConfigsOpenAction = new(this, this.GetActionID(nameof(PhoneProviderUserConfigsOpenAction)), PredefinedCategory.Tools)
        {
            Caption = "Meine Telefonie-Zugangsdaten",
            ImageName = "BO_Phone",
            ToolTip = "Öffnet die eigenen Telefonie-Zugangsdaten (z. B. Nebenstelle, Benutzername).",
        };
        PhoneProviderUserConfigsOpenAction.Execute += OpenUserConfigs_Execute;
    }

    /// <summary>Öffnet die ListView der <see cref="PhoneProviderUserConfig"/>.</summary>
    private void OpenUserConfigs_Execute(object _, SimpleActionExecuteEventArgs e) => PhoneProviderUserConfigOpener.Open(Application, e.ShowViewParameters);
}

/// <summary>
/// Shared by the list and the detail controllers so both open the same view the same way.
/// </summary>
internal static class PhoneProviderUserConfigOpener
{
    internal static void Open(XafApplication application, ShowViewParameters showViewParameters)
    {
        // A separate object space keeps edits in the modal window apart from the calling view's
        // unsaved changes.
        var objectSpace = application.CreateObjectSpace(typeof(PhoneProviderUserConfig));
        // true makes the list view a root view, so it owns the object space created above.
        var listView = application.CreateListView(objectSpace, typeof(PhoneProviderUserConfig), true);
        showViewParameters.CreatedView = listView;
        showViewParameters.TargetWindow = TargetWindow.NewModalWindow;
    }
}

/// <summary>
///     DetailView-Controller von <see cref="ApplicationUser"/>: blendet den Schnellzugriff nur im Datensatz des
///     angemeldeten Benutzers ein.
/// </summary>
public sealed class PhoneProviderUserConfigApplicationUserDetailViewController : BusinessObjectDetailViewController<ApplicationUser>
{
    /// <summary>
    /// Only this entry is set in the action's Active list, so other entries can still hide the
    /// action on their own.
    /// </summary>
    private const string ActiveKey = "IsCurrentUser";

    /// <summary>Öffnet die Telefonie-Zugangsdaten des angemeldeten Benutzers.</summary>
    private readonly SimpleAction _open;

    /// <summary>Legt die Schnellzugriff-Aktion an.</summary>
    public PhoneProviderUserConfigApplicationUserDetailViewController()
    {
        _open = new SimpleAction(this, this.GetActionID(nameof(_open)), PredefinedCategory.Tools)
        {
            Caption = "Meine Telefonie-Zugangsdaten",
            ImageName = "BO_Phone",
            ToolTip = "Öffnet die eigenen Telefonie-Zugangsdaten (z. B. Nebenstelle, Benutzername).",
        };
        _open.Execute += (_, e) => PhoneProviderUserConfigOpener.Open(Application, e.ShowViewParameters);
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        // The check runs on activation and on every record change, because one detail view can
        // move between users.
        UpdateActive();
    }

    protected override void OnCurrentObjectChanged(DetailView view, CurrentObjectChangedEventArgs<ApplicationUser> args)
    {
        base.OnCurrentObjectChanged(view, args);
        UpdateActive();
    }

    /// <summary>Aktiv nur, wenn der angezeigte Benutzer der angemeldete Benutzer ist.</summary>
    private void UpdateActive()
    {
        // If no user is signed in, or the id is not a Guid, or no record is shown, the action
        // stays hidden.
        _open.Active[ActiveKey] = SecuritySystem.CurrentUserId is Guid userId && CurrentObject != null && CurrentObject.Oid == userId;
    }
}

/// <summary>
///     Verhindert das Anlegen, Löschen und "Speichern und Neu" von PhoneProviderUserConfigs über die Oberfläche.
/// </summary>
public sealed class PhoneProviderUserConfigNoNewDeleteController : ObjectViewController<ObjectView, PhoneProviderUserConfig>
{
    /// <summary>Schlüssel der Sperre in den Active-Listen der Aktionen.</summary>
    private const string Key = "PhoneUserCfgAutomatic";

    /// <summary>
    /// Each lookup is null-checked because a frame need not contain all three controllers.
    /// </summary>
    protected override void OnActivated()
    {
        base.OnActivated();
        NewObjectViewController newObjectController = Frame.GetController<NewObjectViewController>();
        if (newObjectController != null)
            newObjectController.NewObjectAction.Active[Key] = false;
        DeleteObjectsViewController deleteController = Frame.GetController<DeleteObjectsViewController>();
        if (deleteController != null)
            deleteController.DeleteAction.Active[Key] = false;
        ModificationsController modificationsController = Frame.GetController<ModificationsController>();
        if (modificationsController != null)
            modificationsController.SaveAndNewAction.Active[Key] = false;
    }

    /// <summary>
    /// Removing only this key keeps other entries in place and makes the shared actions usable
    /// again for the next view in the frame.
    /// </summary>
    protected override void OnDeactivated()
    {
        Frame?.GetController<NewObjectViewController>()?.NewObjectAction.Active.RemoveItem(Key);
        Frame?.GetController<DeleteObjectsViewController>()?.DeleteAction.Active.RemoveItem(Key);
        Frame?.GetController<ModificationsController>()?.SaveAndNewAction.Active.RemoveItem(Key);
        base.OnDeactivated();
    }
}

/// <summary>
///     Stellt in <see cref="Elledex.Module.BusinessObjects.PhoneCall"/>-Listen den Schnellzugriff auf die eigenen
///     Telefonie-Zugangsdaten bereit.
/// </summary>
public sealed class PhoneProviderUserConfigPhoneCallListViewController : PhoneProviderUserConfigListViewControllerBase<Elledex.Module.BusinessObjects.PhoneCall>;

/// <summary>
///     Stellt in der Liste der Benutzer den Schnellzugriff auf die eigenen Telefonie-Zugangsdaten bereit.
/// </summary>
public sealed class PhoneProviderUserConfigApplicationUserListViewController : PhoneProviderUserConfigListViewControllerBase<ApplicationUser>;
