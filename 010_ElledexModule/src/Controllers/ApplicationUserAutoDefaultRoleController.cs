/*
 * Gives a newly saved application user the role named "Default" when the user still has no roles.
 * The save handler is attached only if the user shown at activation has no roles and is detached
 * again on deactivation. After the save, the role is added and committed through a separate
 * UnitOfWork on the user's data layer.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects.MasterData;
using System;
using System.Linq;
using DevExpress.Data.Filtering;

namespace Elledex.Module.Controllers;

public class ApplicationUserAutoDefaultRoleController : ViewController
{
    protected override void OnActivated()
    {
        base.OnActivated();
        if (View.CurrentObject is ApplicationUser user)
        {
            if (!user.Roles.Any())
            {
                View.ObjectSpace.ObjectSaved += ObjectSpace_ObjectSaved;
            }
        }
    }

    private void ObjectSpace_ObjectSaved(object sender, ObjectManipulatingEventArgs e)
    {
        // First, the object must be physically saved
        ObjectSpace.CommitChanges();

        if (e.Object is ApplicationUser savedUser)
        {
            // Roles are checked again after the save, because some may have been added while the
            // view was open; if so, nothing is changed.
            if (!savedUser.Roles.Any())
            {
                // Here we need to ensure that a default UnitOfWork is used,
                // because otherwise (for the modal DetailView and Side-by-Side list view)
                // a deadlock might occur during renewal in UnitOfWork
                using (UnitOfWork uow = new UnitOfWork(savedUser.Session.DataLayer))
                {
                    // The user is reloaded by its key into the new UnitOfWork, so the role is
                    // added to an object owned by that unit of work.
                    var uowUser = uow.GetObjectByKey<ApplicationUser>(savedUser.Oid);
                    var role = uow.FindObject<PermissionPolicyRole>(
                        CriteriaOperator.FromLambda<PermissionPolicyRole>(x => x.Name == "Default"));
                    // If no role named "Default" exists, the user stays without roles and nothing
                    // is committed.
                    if (role != null)
                    {
                        uowUser.Roles.Add(role);
                        uow.CommitChanges();
                    }
                }
            }
        }
    }

    protected override void OnDeactivated()
    {
        if (View is ObjectView)
        {
            View.ObjectSpace.ObjectSaved -= ObjectSpace_ObjectSaved;
        }
        base.OnDeactivated();
    }
}
