using DevExpress.ExpressApp.Security;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;

namespace Elledex.Module;

/// <summary>
/// Answers "may the logged-on user execute this action?" from the action permissions of the
/// user's roles: an action listed in a role's ActionPermissions is denied unless another role of
/// the user is administrative. Registered with the security strategy at logon
/// (ElledexModule.Application_LoggedOn).
/// </summary>
public sealed class CustomActionPermissionRequestProcessor
{
    /// <summary>The request: the id of the action to execute.</summary>
    public sealed class CustomActionPermissionRequest
    {
        public CustomActionPermissionRequest(string actionId) { ActionId = actionId; }

        public string ActionId { get; }
    }

    private readonly SecurityStrategy security;

    public CustomActionPermissionRequestProcessor(SecurityStrategy security)
    {
        this.security = security;
    }

    public bool IsGranted(CustomActionPermissionRequest request)
    {
        if (request == null || string.IsNullOrEmpty(request.ActionId))
            return true;
        if (security?.User is not PermissionPolicyUser user)
            return false;
        var roles = user.Roles.ToList();
        if (roles.Any(role => role.IsAdministrative))
            return true;
        return !roles.Any(role => role.ActionPermissions.Any(permission => permission.ActionId == request.ActionId));
    }

    /// <summary>Handler of SecurityStrategy.CustomizeRequestProcessors: adds this processor.</summary>
    public static void Program_CustomizeRequestProcessors(object sender, CustomizeRequestProcessorsEventArgs e)
    {
        e.Processors[typeof(CustomActionPermissionRequest)] = new CustomActionPermissionRequestProcessor(sender as SecurityStrategy);
    }
}
