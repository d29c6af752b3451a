/*
 * Holds one process-wide MSAL public client application and gets Microsoft Graph tokens from it.
 * InitializeAsync or InitializeIfNeeded must run before Instance is read; they build the client
 * for a tenant and client id with a localhost redirect and attach a file-backed token cache. Token
 * requests first try silent acquisition with the first cached account, then fall back to an
 * interactive login. Concurrent interactive logins share one in-flight task. Graph clients get
 * tokens through a nested credential that always requests the combined sign-in and calendar
 * scopes.
 */
using Azure.Core;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.Config;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Elledex.Mivovia
{

	public sealed class MsalProvider
	{
		/// <summary>
		/// Guards creation and replacement of _instance.
		/// </summary>
		private static readonly object _lock = new object();
		private static MsalProvider _instance;
		/// <summary>
		/// The tenant and client id from the first initialization are kept here so the client can
		/// be built again with the same values.
		/// </summary>
		private static string _lastTenantId;
		private static string _lastClientId;
		/// <summary>
		/// The interactive login currently running, or null when none is running; it is read and
		/// written only under _interactiveTaskLock.
		/// </summary>
		private static Task<AuthenticationResult> _ongoingInteractiveTask;

		private static readonly string[] LoginScopes =
		   { "openid", "profile", "email", "offline_access" };

		private static readonly string[] CalendarScopes =
			{ "https://graph.microsoft.com/Calendars.ReadWrite" };


		private readonly IPublicClientApplication _pca;

		/// <summary>
		/// Set by the host application; the object it returns is passed as the parent window for
		/// interactive login.
		/// </summary>
		public static Func<object> ParentWindowProvider { get; set; }

		private MsalProvider(IPublicClientApplication pca)
		{
			_pca = pca;
		}
		/// <summary>
		/// Creates the "msalcache" folder if it is missing and registers a cache file there with
		/// the user token cache, so tokens survive restarts.
		/// </summary>
		private static async Task EnablePersistenceAsync(IPublicClientApplication pca)
		{
			var dir = MiscellaneousExtensionsWin.GetLocalElledexFileOrFolderPath("msalcache");
			Directory.CreateDirectory(dir);

			var props = new StorageCreationPropertiesBuilder("msal_cache.bin3", dir).WithLinuxUnprotectedFile().Build();
			var helper = await MsalCacheHelper.CreateAsync(props).ConfigureAwait(false);
			helper.RegisterCache(pca.UserTokenCache);
		}

		public Task<AuthenticationResult> GetLoginResultAsync()
		{
			// One login for Graph, covering sign-in and calendar scopes
			var scopes = GetCombinedScopes();
			return AcquireAuthResultAsync(scopes);
		}

		/// <summary>
		/// Joins the two scope lists with a case-insensitive duplicate filter. Four login scopes
		/// plus one calendar scope give five.
		/// </summary>
		internal static string[] GetCombinedScopes()
		{
			return LoginScopes
					.Concat(CalendarScopes)
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.ToArray();
		}

		/// <summary>
		/// The scopes passed here do not change the token, because the credential ignores the
		/// scopes it is asked for.
		/// </summary>
		internal GraphServiceClient CreateGraphClient()
		{
			var tokenCredential = GetTokenCredential();
			var scopes = GetCombinedScopes();

			return new GraphServiceClient(
					tokenCredential: tokenCredential,
					scopes: scopes
			);
		}

		private TokenCredential GetTokenCredential()
		{
			return new MsalTokenCredential();
		}

		/// <summary>
		/// Silent acquisition uses the first cached account, or none if the cache is empty. A
		/// UI-required error falls back to an interactive login and passes the account only when
		/// exactly one is cached. A service error with the matching message or code removes every
		/// cached account before logging in with no account. Other exceptions propagate to the
		/// caller.
		/// </summary>
		private async Task<AuthenticationResult> AcquireAuthResultAsync(string[] scopes)
		{
			var accounts = (await _pca.GetAccountsAsync().ConfigureAwait(false)).ToList();

			try
			{
				return await _pca
						.AcquireTokenSilent(scopes, accounts.FirstOrDefault())
						.ExecuteAsync()
						.ConfigureAwait(false);
			}
			catch (MsalUiRequiredException)
			{
				return await AcquireInteractiveResultAsync(
						scopes,
						accounts.Count == 1 ? accounts[0] : null).ConfigureAwait(false);
			}
			catch (MsalServiceException ex)
				when (ex.Message.Contains("wamcompat_id_token") || ex.ErrorCode == "unknown_status")
			{
				foreach (var account in accounts)
					await _pca.RemoveAsync(account).ConfigureAwait(false);

				return await AcquireInteractiveResultAsync(scopes, null).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Follows the same flow as AcquireAuthResultAsync but returns only the access token;
		/// GetCalendarTokenAsync uses it with the calendar scope alone.
		/// </summary>
		private async Task<string> AcquireTokenAsync(string[] scopes)
		{
			var accounts = (await _pca.GetAccountsAsync().ConfigureAwait(false)).ToList();


			try
			{
				var result = await _pca
						.AcquireTokenSilent(scopes, accounts.FirstOrDefault())
						.ExecuteAsync()
						.ConfigureAwait(false);

				return result.AccessToken;
			}
			catch (MsalUiRequiredException)
			{
				return await AcquireInteractiveAsync(
						scopes,
						accounts.Count == 1 ? accounts[0] : null).ConfigureAwait(false);
			}
			catch (MsalServiceException ex)
				when (ex.Message.Contains("wamcompat_id_token") || ex.ErrorCode == "unknown_status")
			{
				foreach (var account in accounts)
					await _pca.RemoveAsync(account).ConfigureAwait(false);

				return await AcquireInteractiveAsync(scopes, null).ConfigureAwait(false);
			}
		}

		internal Task<string> GetCalendarTokenAsync()
			=> AcquireTokenAsync(CalendarScopes);

		private static readonly object _interactiveTaskLock = new();

		/// <summary>
		/// A caller that arrives while a login is running awaits that same task and gets its
		/// result, even when its own scopes differ. The finally block clears the field only if it
		/// still holds this task, so a newer login started later is not dropped. For example, if A
		/// and B overlap, A creates task T, B awaits T, and T is cleared once.
		/// </summary>
		private async Task<AuthenticationResult> AcquireInteractiveResultAsync(string[] scopes, IAccount knownAccount)
		{
			Task<AuthenticationResult> task;

			lock (_interactiveTaskLock)
			{
				if (_ongoingInteractiveTask != null)
					task = _ongoingInteractiveTask;
				else
				{
					_ongoingInteractiveTask = AcquireInteractiveInternalAsync(scopes, knownAccount);
					task = _ongoingInteractiveTask;
				}
			}

			try
			{
				return await task.ConfigureAwait(false);
			}
			finally
			{
				lock (_interactiveTaskLock)
				{
					if (ReferenceEquals(_ongoingInteractiveTask, task))
						_ongoingInteractiveTask = null;
				}
			}
		}
		private async Task<AuthenticationResult> AcquireInteractiveInternalAsync(
	string[] scopes,
	IAccount knownAccount)
		{
			// Polls every 50 ms for up to 500 ms so the host can supply a parent window; the login
			// goes ahead even if none appears.
			await EnsureParentWindowSetAsync(timeoutMs: 500).ConfigureAwait(false);

			var builder = _pca.AcquireTokenInteractive(scopes);

			if (ParentWindowProvider != null)
				builder = builder.WithParentActivityOrWindow(ParentWindowProvider());

			// A known account logs in with no prompt. Otherwise the user picks an account, with a
			// login hint when one can be found.
			if (knownAccount != null)
			{
				builder = builder
					.WithAccount(knownAccount)
					.WithPrompt(Prompt.NoPrompt);
			}
			else
			{
				var loginHint = GetBestLoginHint();

				if (!string.IsNullOrEmpty(loginHint))
				{
					builder = builder
						.WithLoginHint(loginHint)
						.WithPrompt(Prompt.SelectAccount);
				}
				else
				{
					builder = builder
						.WithPrompt(Prompt.SelectAccount);
				}
			}

			return await builder.ExecuteAsync().ConfigureAwait(false);
		}



		private async Task<string> AcquireInteractiveAsync(string[] scopes, IAccount knownAccount)
		{
			var result = await AcquireInteractiveResultAsync(scopes, knownAccount).ConfigureAwait(false);
			return result.AccessToken;

		}

		private string GetBestLoginHint()
		{

		// 1) Logged-in AAD-Benutzer (für organizations / ExpectedAccountType.One)
		try
		{
			var accounts = _pca.GetAccountsAsync().GetAwaiter().GetResult();
			var username = accounts.FirstOrDefault()?.Username;
			if (!string.IsNullOrEmpty(username))
				return username; // z.B. user@firma.example
		}
		catch
		{
		}

		// 2) Windows-Login (Domänenangemeldeter Benutzer: DOMAINE\\user)
		try
		{
			var upn = WindowsIdentity.GetCurrent()?.Name;
			if (!string.IsNullOrEmpty(upn))
				return upn; // z.B. DOMAINE\\user
		}
		catch
		{
		}

		// 3) Fallback: Windows-Benutzername
		var user = Environment.UserName;
		if (!string.IsNullOrEmpty(user))
			return user;

		return null;
	}




		/// <summary>
		/// Replaces the shared instance with a fresh client built from the remembered ids, then
		/// registers the file cache on it again.
		/// </summary>
		private async Task RebuildPcaWithoutBrokerAsync()
		{
			var tenantId = _lastTenantId;
			var clientId = _lastClientId;

			lock (_lock)
			{
				_instance = new MsalProvider(
						PublicClientApplicationBuilder.Create(clientId)
								.WithTenantId(tenantId)
								.WithRedirectUri("http://localhost")
								.Build());
			}
			await EnablePersistenceAsync(_instance._pca).ConfigureAwait(false);
		}




		/// <summary>
		/// Throws until one of the initialize methods has created the client.
		/// </summary>
		public static MsalProvider Instance
		{
			get
			{
				if (_instance == null)
					throw new InvalidOperationException(
							"MsalProvider wurde noch nicht initialisiert. Rufe zuerst InitializeAsync oder InitializeIfNeeded auf.");

				return _instance;
			}
		}

		private async Task<bool> EnsureParentWindowSetAsync(int timeoutMs)
		{
			if (ParentWindowProvider != null)
				return true;

			var sw = Stopwatch.StartNew();
			while (sw.ElapsedMilliseconds < timeoutMs)
			{
				if (ParentWindowProvider != null)
					return true;

				await Task.Delay(50).ConfigureAwait(false);
			}

			return ParentWindowProvider != null;
		}


		/// <summary>
		/// The check outside the lock skips the lock once a client exists. The check inside the
		/// lock makes sure only one caller builds it. The cache is registered after the lock is
		/// left, because an await cannot appear inside a lock.
		/// </summary>
		public static async Task InitializeAsync(string tenantId, string clientId)
		{
			if (_instance != null)
				return;

			lock (_lock)
			{
				if (_instance != null)
					return;

				_lastTenantId = tenantId;
				_lastClientId = clientId;

				_instance = new MsalProvider(
						PublicClientApplicationBuilder.Create(clientId)
								.WithTenantId(tenantId)
								.WithRedirectUri("http://localhost")
								.Build());
			}
			await EnablePersistenceAsync(_instance._pca).ConfigureAwait(false);
		}

		/// <summary>
		/// nicht async halten wegen ConfigModule: Auftragsverarbeitung
		/// </summary>
		public static void InitializeIfNeeded()
		{
			if (_instance != null)
				return;

			var cfg = GlobalConfig.Instance;

			Task.Run(() =>
					InitializeAsync(
							cfg.EntraIDTenantId,
							cfg.EntraIDClientId))
					.GetAwaiter()
					.GetResult();
		}

		/// <summary>
		/// Both methods ignore the requested scopes in requestContext and return the combined-scope
		/// login token; GetToken blocks until MSAL answers.
		/// </summary>
		private class MsalTokenCredential : TokenCredential
		{
			public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
			{
				var result = MsalProvider.Instance
						.GetLoginResultAsync()
						.GetAwaiter()
						.GetResult();

				// The access token keeps MSAL's expiry time, so the Graph client can tell when the
				// token is no longer valid.
				return new AccessToken(result.AccessToken, result.ExpiresOn);
			}

			public override async ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
			{
				var result = await MsalProvider.Instance
						.GetLoginResultAsync()
						.ConfigureAwait(false);

				return new AccessToken(result.AccessToken, result.ExpiresOn);
			}
		}

	}
}
