/*
 * Blocks saving an application user who had administrative roles and is about to lose all of them,
 * unless another administrator would remain. The saving handler is attached only when the
 * signed-in user has an administrative role and the view is an ObjectView. It compares the edited
 * user with the stored copy, loaded into a separate object space.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Security;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.MasterData;
using System.Linq;

namespace Elledex.Module.Controllers;
public class ApplicationUserPreventDeleteLastAdminController : ViewController
{
    /// <summary>
    /// Example: users A and B are admins, besides "Elledex-Admin". Removing A's admin role passes
    /// because B is found; if B were not an admin, the exception is raised.
    /// </summary>
    private void CheckLastAdmin(object savingObject)
    {
        // Users who still keep an administrative role pass at once, as does any object that is not
        // an application user.
        if (savingObject is not ApplicationUser currentUserNowSaving ||
            currentUserNowSaving.Roles.Any(x => x.IsAdministrative)) return;

        using var os = Application.CreateObjectSpace(savingObject.GetType());
        // The separate object space still holds the stored roles, so this copy shows whether the
        // user was an administrator before the edit.
        var savingObjectInSeparateSpace = (ApplicationUser)os.GetObject(savingObject);
        if (savingObjectInSeparateSpace is null) return;

        // Other check: If the user was an administrator so far:
        if (!savingObjectInSeparateSpace.Roles.Any(x => x.IsAdministrative)) return;

        var anyOtherIsAdminUser = false;
        // When the user being changed is "Elledex-Admin", losing admin rights is allowed without
        // searching for others.
        if (savingObjectInSeparateSpace.UserName == "Elledex-Admin")
        {
            anyOtherIsAdminUser = true;
        }
        else
        {
            // "Elledex-Admin" is not counted as another administrator, so at least one other
            // regular admin must remain.
            foreach (ApplicationUser user in os.CreateCollection(typeof(ApplicationUser)))
            {
                if (user.Roles.Any(x => x.IsAdministrative) && user != savingObjectInSeparateSpace &&
                    user.UserName != "Elledex-Admin")
                {
                    anyOtherIsAdminUser = true;
                    break;
                }
            }
        }

        if (!anyOtherIsAdminUser)
        {
            // The exception is thrown from the ObjectSaving handler, so it propagates out of the
            // running commit, carrying the user's name.
            throw new UserFriendlySecurityException(SecurityExceptionId.AdminCannotChangePermissionItsLastAdminRoleItem, currentUserNowSaving.UserName);
        }
    }

    private void ObjectSpace_ObjectSaving(object sender, ObjectManipulatingEventArgs e)
    {
        CheckLastAdmin(e.Object);
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        ApplicationUser currentUser = Application.CurrentUser;
        if (currentUser != null)
        {
            if (currentUser.Roles.Any(x => x.IsAdministrative))
            {
                if (View is ObjectView)
                {
                    View.ObjectSpace.ObjectSaving += ObjectSpace_ObjectSaving;
                }
            }
        }
    }
    protected override void OnDeactivated()
    {
        if (View is ObjectView)
        {
            View.ObjectSpace.ObjectSaving -= ObjectSpace_ObjectSaving;
        }
        base.OnDeactivated();
    }
}
