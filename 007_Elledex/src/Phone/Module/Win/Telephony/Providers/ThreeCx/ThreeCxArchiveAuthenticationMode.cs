/*
 * Lists the three ways a 3CX archive connection can authenticate.
 */
namespace Elledex.Phone.Module.Win.Telephony.Providers.ThreeCx {
	public enum ThreeCxArchiveAuthenticationMode {
		ServicePrincipal,
		UserCredentials,
		ExternalAccessToken
	}
}
