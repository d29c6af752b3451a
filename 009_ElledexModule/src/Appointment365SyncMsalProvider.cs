/*
 * Holds one process-wide MSAL public client for a single tenant and client ID, and hands out
 * Microsoft Graph calendar access tokens or sign-in results. InitializeAsync must run before
 * Instance is read: it builds the client, publishes the instance and then attaches file-based
 * token cache persistence. Each token request first tries the cache silently and falls back to
 * interactive sign-in, clearing all cached accounts on two specific service errors.
 */
using System.Threading.Tasks;
using Microsoft.Identity.Client;

public sealed class Appointment365SyncMsalProvider
{
    /// <summary>
    /// Assigned only inside InitializeAsync and never reset; until then Instance throws.
    /// </summary>
    private static Appointment365SyncMsalProvider _instance;
    private static readonly object _lock = new();

    public static Appointment365SyncMsalProvider Instance =>
        _instance ?? throw new InvalidOperationException(
            "Appointment365SyncMsalProvider wurde noch nicht initialisiert. Rufe zuerst InitializeAsync auf.");

    public IPublicClientApplication Pca { get; }

    /// <summary>
    /// The login scopes ask for the ID token, profile and e-mail claims and a refresh token; the
    /// calendar scope grants read and write access to the user's Graph calendars.
    /// </summary>
    private static readonly string[] LoginScopes = { "openid", "profile", "email", "offline_access" };
    private static readonly string[] CalendarScopes = { "https://graph.microsoft.com/Calendars.ReadWrite" };

    private Appointment365SyncMsalProvider(IPublicClientApplication pca)
    {
        Pca = pca;
    }

    public static async Task InitializeAsync(string tenantId, string clientId)
    {
        // This check skips locking; it is repeated inside the lock because another caller may
        // create the instance in between.
        if (_instance != null) return;

        lock (_lock) // ✅ thread-safe singleton creation
        {
            if (_instance != null) return;

            var pca = PublicClientApplicationBuilder
                .Create(clientId)
                .WithTenantId(tenantId)
                .WithRedirectUri("http://localhost")
                .Build();

            // Don't call EnablePersistenceAsync here
            _instance = new Appointment365SyncMsalProvider(pca);
        }

        // Now safe to call outside the lock (no nested locking)
        await Appointment365SyncMsalCacheHelperWin.EnablePersistenceAsync(_instance.Pca);
    }

    public Task<string> GetCalendarTokenAsync() => AcquireTokenAsync(CalendarScopes);
    public Task<AuthenticationResult> GetLoginResultAsync() => AcquireAuthResultAsync(LoginScopes);

    /// <summary>
    /// Returns only the access token string; AcquireAuthResultAsync below follows the same steps
    /// but returns the whole result.
    /// </summary>
    private async Task<string> AcquireTokenAsync(string[] scopes)
    {
        var accounts = (await Pca.GetAccountsAsync()).ToList();

        try
        {
            // The first cached account is tried even when several exist; with none, a null account
            // is passed, MSAL then requires UI, and the branch below runs.
            return (await Pca.AcquireTokenSilent(scopes, accounts.FirstOrDefault())
                .ExecuteAsync()).AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            // Exactly one cached account is reused without a prompt; with zero or, for example,
            // two accounts, null is passed and the user must pick an account.
            return await AcquireInteractiveAsync(scopes, accounts.Count == 1 ? accounts[0] : null);
        }
        catch (MsalServiceException ex) when (ex.Message.Contains("wamcompat_id_token") || ex.ErrorCode == "unknown_status")
        {
            // Reached when the service error text mentions wamcompat_id_token or its code is
            // unknown_status: every cached account is removed before a fresh sign-in with account
            // selection.
            foreach (var acc in accounts)
                await Pca.RemoveAsync(acc);

            return await AcquireInteractiveAsync(scopes, knownAccount: null);
        }
    }

    /// <summary>
    /// Same fallback order as AcquireTokenAsync, but the full AuthenticationResult, including
    /// account and ID token, is returned to the caller.
    /// </summary>
    private async Task<AuthenticationResult> AcquireAuthResultAsync(string[] scopes)
    {
        var accounts = (await Pca.GetAccountsAsync()).ToList();

        try
        {
            return await Pca.AcquireTokenSilent(scopes, accounts.FirstOrDefault())
                .ExecuteAsync();
        }
        catch (MsalUiRequiredException)
        {
            return await AcquireInteractiveResultAsync(scopes, accounts.Count == 1 ? accounts[0] : null);
        }
        catch (MsalServiceException ex) when (ex.Message.Contains("wamcompat_id_token") || ex.ErrorCode == "unknown_status")
        {
            foreach (var acc in accounts)
                await Pca.RemoveAsync(acc);

            return await AcquireInteractiveResultAsync(scopes, knownAccount: null);
        }
    }

    /// <summary>
    /// With a known account the sign-in runs without a prompt; without one the account picker is
    /// forced.
    /// </summary>
    private async Task<AuthenticationResult> AcquireInteractiveResultAsync(string[] scopes, IAccount knownAccount)
    {
        var builder = Pca.AcquireTokenInteractive(scopes);

        if (knownAccount != null)
            builder = builder.WithAccount(knownAccount).WithPrompt(Prompt.NoPrompt);
        else
            builder = builder.WithPrompt(Prompt.SelectAccount);

        return await builder.ExecuteAsync();
    }

    /// <summary>
    /// Token-only twin of AcquireInteractiveResultAsync.
    /// </summary>
    private async Task<string> AcquireInteractiveAsync(string[] scopes, IAccount knownAccount)
    {
        var builder = Pca.AcquireTokenInteractive(scopes);

        if (knownAccount != null)
            builder = builder.WithAccount(knownAccount).WithPrompt(Prompt.NoPrompt);
        else
            builder = builder.WithPrompt(Prompt.SelectAccount);

        return (await builder.ExecuteAsync()).AccessToken;
    }
}
