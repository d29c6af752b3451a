using DevExpress.Persistent.BaseImpl.PermissionPolicy;

namespace Elledex.Module.Controllers;
/// <summary>
/// "Klonen" in the role list (action id PermissionPolicyRoleCloneController.CloneObject, granted by the updater): a copy
/// of the selected role opens in its own detail view.
/// </summary>
public class PermissionPolicyRoleCloneController : ListViewCloneControllerBase<PermissionPolicyRole>
{
    /// <summary>
    /// The copy gets a name of its own ("_Copy" appended, as copied reports get it), so it can be saved beside the original.
    /// </summary>
    protected override void ModifyClonedObject(object clonedObject)
    {
        if (clonedObject is PermissionPolicyRole role)
        {
            role.Name += "_Copy";
        }
    }
}
