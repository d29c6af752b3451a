/*
 * Resolves the signed-in principal to an ApplicationUser for the security system, using the
 * injected UserManager. It first looks up a user already linked to the principal's external login.
 * Failing that, it links an existing user whose name matches the identity, then repeats the
 * lookup.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Security;
using Elledex.Module.BusinessObjects.MasterData;
using System.Security.Principal;

namespace Elledex.Module;

public class CustomAuthenticationProvider : IAuthenticationProviderV2 {
    private readonly UserManager _userManager;

    public CustomAuthenticationProvider(UserManager userManager) {
        _userManager = userManager;
    }

    /// <summary>
    /// Returns a UserResult on success, or null when the principal is unauthenticated, unnamed or
    /// matches no user.
    /// </summary>
    public object Authenticate(IObjectSpace objectSpace) {
        IPrincipal? principal = _userManager.GetCurrentPrincipal();
        if (principal?.Identity?.IsAuthenticated == true) {
            var user = _userManager.FindUserByPrincipal<ApplicationUser>(objectSpace, principal);
            if (user != null) {
                return new UserResult<ApplicationUser>(user);
            }

            var identityName = principal.Identity.Name;
            // The name is the only key for matching an unlinked user, so without it there is
            // nothing to try.
            if (identityName.IsNullOrEmpty()) {
                return null;
            }

            var loginProviderName = _userManager.GetLoginProviderName(principal);
            var providerUserKey = _userManager.GetProviderUserKey(principal);

            user = _userManager.FindUserByName<ApplicationUser>(objectSpace, identityName);
            // A login is linked only when both provider name and key are present.
            if (user != null && !loginProviderName.IsNullOrEmpty() && !providerUserKey.IsNullOrEmpty()) {
                _userManager.AddLogin<ApplicationUser>(user, loginProviderName, providerUserKey);
                // After linking, a blank or null password is replaced with a random GUID string.
                if (user.ComparePassword("") == true || user.ComparePassword(null) == true) {
                    user.SetPassword(Guid.NewGuid().ToString());
                }

                // Saves the new login and any password change.
                objectSpace.CommitChanges();
            }

            // Repeats the first lookup so a just-linked user is found.
            user = _userManager.FindUserByPrincipal<ApplicationUser>(objectSpace, principal);
            if (user != null) {
                return new UserResult<ApplicationUser>(user);
            }
        }

        return null;
    }
}
