// Stand-in for the XAF security set-up of the application builder (DevExpress.ExpressApp.Security: UseIntegratedMode,
// password / Windows / external authentication, the mixed authentication and the logon window's controllers): only the
// members Elledex calls, in the plainest working form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.Security.Authentication;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.ExpressApp.Security
{
    /// <summary>The security strategy is the application's ISecurityStrategyBase.</summary>
    public partial class SecurityStrategy : ISecurityStrategyBase
    {
        /// <summary>True when the user may read all objects of the type or some of them (an object permission allows Read).</summary>
        internal bool CanReadSomeObjects(Type type)
        {
            if (CanRead(null, type)) return true;
            return Roles.Any(r => r.TypePermissions.Any(p => p.TargetType != null && p.TargetType.IsAssignableFrom(type)
                && p.ObjectPermissions.Any(o => o.ReadState == DevExpress.Persistent.Base.SecurityPermissionState.Allow)));
        }
    }

    /// <summary>Events of the integrated security mode.</summary>
    public partial class SecurityEventsOptions
    {
        /// <summary>Called with each security strategy the builder creates, before it is given to the application.</summary>
        public Action<ISecurityStrategyBase> OnSecurityStrategyCreated { get; set; }
    }

    /// <summary>Options of <see cref="SecurityApplicationBuilderExtensions.UseIntegratedMode{TContext}"/>.</summary>
    public partial class SecurityOptions
    {
        public Type RoleType { get; set; } = typeof(PermissionPolicyRole);
        public Type UserType { get; set; } = typeof(PermissionPolicyUser);
        public Type UserLoginInfoType { get; set; }
        public bool SupportNavigationPermissionsForTypes { get; set; } = true;
        public bool UsesXpoPermissionsCaching { get; private set; }
        public SecurityEventsOptions Events { get; } = new SecurityEventsOptions();

        /// <summary>Caches permissions per data layer. No cache is kept; permissions are read from the roles each time.</summary>
        public SecurityOptions UseXpoPermissionsCaching()
        {
            UsesXpoPermissionsCaching = true;
            return this;
        }
    }

    /// <summary>Options of the Entra ID (Azure AD) sign-in.</summary>
    public partial class AzureADOptions
    {
        public string ClientId { get; set; }
        public string TenantId { get; set; }
        public string Instance { get; set; }

        /// <summary>Acquires the token interactively; its result's Account.Username becomes the signed-in principal.</summary>
        public Func<object, Task<object>> CustomAcquireToken { get; set; }
    }

    /// <summary>Adds the authentications of the integrated security mode; returned by UseIntegratedMode.</summary>
    public partial class SecurityAuthenticationBuilder
    {
        private readonly List<Func<XafApplication, AuthenticationProviderEntry>> providers = new List<Func<XafApplication, AuthenticationProviderEntry>>();

        internal SecurityAuthenticationBuilder(object context, SecurityOptions options)
        {
            Context = context;
            Options = options;
        }

        /// <summary>The application builder.</summary>
        public object Context { get; }
        public SecurityOptions Options { get; }

        /// <summary>User name and password, checked against the user's stored password hash.</summary>
        public SecurityAuthenticationBuilder AddPasswordAuthentication(Action<PasswordAuthenticationOptions> configureOptions = null)
        {
            var options = new PasswordAuthenticationOptions();
            configureOptions?.Invoke(options);
            providers.Add(app => new AuthenticationProviderEntry(SecurityDefaults.PasswordAuthentication,
                new AuthenticationStandard(Options.UserType, options.LogonParametersType ?? typeof(AuthenticationStandardLogonParameters)), true));
            return this;
        }

        /// <summary>The Windows account of the process; options.Events.Authenticate maps it to a user (null rejects).</summary>
        public SecurityAuthenticationBuilder AddWindowsAuthentication(Action<WindowsAuthenticationOptions> configureOptions = null)
        {
            var options = new WindowsAuthenticationOptions();
            configureOptions?.Invoke(options);
            providers.Add(app => new AuthenticationProviderEntry(SecurityDefaults.WindowsAuthentication,
                new WindowsAuthenticationProvider(Options.UserType, options, app.ServiceProvider?.GetService<UserManager>() ?? new UserManager()), false));
            return this;
        }

        /// <summary>An authentication provider of the product (created with the application's services).</summary>
        public ExternalAuthenticationBuilder AddExternalAuthentication<TProvider>() where TProvider : class, IAuthenticationProviderV2
        {
            var external = new ExternalAuthenticationBuilder(this);
            providers.Add(app =>
            {
                var provider = app.ServiceProvider != null
                    ? ActivatorUtilities.CreateInstance<TProvider>(app.ServiceProvider)
                    : (TProvider)Activator.CreateInstance(typeof(TProvider), new UserManager());
                return new AuthenticationProviderEntry(external.ProviderName, new ExternalAuthentication(provider, external.AzureAD), false);
            });
            return external;
        }

        /// <summary>Creates the security strategy with the added authentications and gives it to the application.</summary>
        internal void Apply(XafApplication application)
        {
            var mixed = new AuthenticationMixed { UserType = Options.UserType };
            foreach (var create in providers) mixed.AddProvider(create(application));
            var strategy = new SecurityStrategyComplex(Options.UserType, Options.RoleType, mixed)
            {
                SupportNavigationPermissionsForTypes = Options.SupportNavigationPermissionsForTypes,
            };
            Options.Events.OnSecurityStrategyCreated?.Invoke(strategy);
            application.Security = strategy;
        }
    }

    /// <summary>Options of the password authentication.</summary>
    public partial class PasswordAuthenticationOptions
    {
        public Type LogonParametersType { get; set; } = typeof(AuthenticationStandardLogonParameters);
    }

    /// <summary>Configures an external authentication (e.g. Entra ID).</summary>
    public partial class ExternalAuthenticationBuilder
    {
        internal ExternalAuthenticationBuilder(SecurityAuthenticationBuilder owner) { Owner = owner; }
        public SecurityAuthenticationBuilder Owner { get; }
        internal string ProviderName { get; private set; } = "External";
        internal AzureADOptions AzureAD { get; private set; }

        /// <summary>Signs in with Entra ID (action "EntraID" of the logon window).</summary>
        public ExternalAuthenticationBuilder AddAzureAD(Action<AzureADOptions> configureOptions)
        {
            AzureAD = new AzureADOptions();
            configureOptions?.Invoke(AzureAD);
            ProviderName = "EntraID";
            return this;
        }
    }

    public static partial class SecurityApplicationBuilderExtensions
    {
        /// <summary>Turns on security with users and roles of the given types; returns the builder of the authentications.</summary>
        public static SecurityAuthenticationBuilder UseIntegratedMode<TContext>(this ISecurityBuilder<TContext> builder, Action<SecurityOptions> configureOptions)
            where TContext : IXafApplicationBuilder<TContext>
        {
            var options = new SecurityOptions();
            configureOptions?.Invoke(options);
            var authentication = new SecurityAuthenticationBuilder(builder.Context, options);
            builder.Context.Services.AddSingleton(options);
            builder.Context.Services.AddSingleton<UserManager>();
            builder.Context.Modules.Add<SecurityModule>();
            builder.Context.AddBuildStep(app => authentication.Apply(app));
            return authentication;
        }
    }

    /// <summary>One named authentication of a mixed authentication.</summary>
    public partial class AuthenticationProviderEntry
    {
        public AuthenticationProviderEntry(string name, AuthenticationBase authentication, bool needsLogonParameters)
        {
            Name = name;
            Authentication = authentication;
            NeedsLogonParameters = needsLogonParameters;
        }
        public string Name { get; }
        public AuthenticationBase Authentication { get; }
        /// <summary>True for user name + password; false for providers that log on without input (Windows, Entra ID).</summary>
        public bool NeedsLogonParameters { get; }
    }

    /// <summary>Several authentications; the logon window chooses one (SetupAuthenticationProvider) before the logon.</summary>
    public partial class AuthenticationMixed : AuthenticationBase
    {
        private readonly List<AuthenticationProviderEntry> providers = new List<AuthenticationProviderEntry>();
        private AuthenticationProviderEntry current;

        public IList<AuthenticationProviderEntry> Providers => providers;
        public AuthenticationProviderEntry CurrentProvider => current ?? providers.FirstOrDefault(p => p.NeedsLogonParameters) ?? providers.FirstOrDefault();

        public void AddProvider(AuthenticationProviderEntry entry)
        {
            if (entry == null) return;
            if (entry.Authentication.UserType == null) entry.Authentication.UserType = UserType;
            providers.RemoveAll(p => p.Name == entry.Name);
            providers.Add(entry);
        }

        /// <summary>Selects the authentication the next logon uses.</summary>
        public void SetupAuthenticationProvider(string name)
        {
            current = providers.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("No authentication named '" + name + "' is registered.");
        }

        /// <summary>The password authentication's parameters (null without password authentication).</summary>
        public override object LogonParameters => providers.FirstOrDefault(p => p.NeedsLogonParameters)?.Authentication.LogonParameters;

        public bool HasPasswordAuthentication => providers.Any(p => p.NeedsLogonParameters);

        public override object Authenticate(IObjectSpace objectSpace)
        {
            var provider = CurrentProvider ?? throw new InvalidOperationException("No authentication is registered.");
            try
            {
                return provider.Authentication.Authenticate(objectSpace);
            }
            finally
            {
                current = null;
            }
        }

        public override void ClearSecuredLogonParameters()
        {
            foreach (var p in providers) p.Authentication.ClearSecuredLogonParameters();
        }
    }

    /// <summary>Logs on the user of the Windows account the process runs under.</summary>
    public partial class WindowsAuthenticationProvider : AuthenticationBase
    {
        private readonly WindowsAuthenticationOptions options;
        private readonly UserManager userManager;

        public WindowsAuthenticationProvider(Type userType, WindowsAuthenticationOptions options, UserManager userManager)
        {
            UserType = userType;
            this.options = options ?? new WindowsAuthenticationOptions();
            this.userManager = userManager ?? new UserManager();
        }

        public override object Authenticate(IObjectSpace objectSpace)
        {
            IPrincipal principal = userManager.GetCurrentPrincipal();
            object user;
            if (options.Events.Authenticate != null)
                user = options.Events.Authenticate(objectSpace, principal);
            else
                user = UserManager.FindUserByNameCore(objectSpace, UserType ?? typeof(PermissionPolicyUser), principal?.Identity?.Name ?? string.Empty);
            if (user is UserResultBase result) user = result.User;
            return user ?? throw new AuthenticationException(principal?.Identity?.Name, "Windows logon failed: no user matches the Windows account '" + principal?.Identity?.Name + "'.");
        }
    }

    /// <summary>Runs a product authentication provider (after acquiring the Entra ID token when configured).</summary>
    public partial class ExternalAuthentication : AuthenticationBase
    {
        private readonly IAuthenticationProviderV2 provider;
        private readonly AzureADOptions azureAD;

        public ExternalAuthentication(IAuthenticationProviderV2 provider, AzureADOptions azureAD)
        {
            this.provider = provider;
            this.azureAD = azureAD;
        }

        public override object Authenticate(IObjectSpace objectSpace)
        {
            if (azureAD?.CustomAcquireToken != null)
            {
                var token = azureAD.CustomAcquireToken(null).GetAwaiter().GetResult();
                var userName = GetAccountUserName(token);
                if (!string.IsNullOrEmpty(userName))
                    System.Threading.Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(userName, "EntraID"), new string[0]);
            }
            var user = provider.Authenticate(objectSpace);
            if (user is UserResultBase result) user = result.User;
            return user ?? throw new AuthenticationException(string.Empty, "The external sign-in did not return a user.");
        }

        /// <summary>Reads result.Account.Username (the MSAL result) without referencing MSAL.</summary>
        private static string GetAccountUserName(object token)
        {
            var account = token?.GetType().GetProperty("Account")?.GetValue(token);
            return account?.GetType().GetProperty("Username")?.GetValue(account) as string;
        }
    }

    /// <summary>The Log In and Cancel actions of the logon window.</summary>
    public partial class LogonController : WindowController
    {
        public LogonController()
        {
            AcceptAction = new SimpleAction(this, "Logon", "PopupActions") { Caption = "Log In" };
            CancelAction = new SimpleAction(this, "Cancel", "PopupActions") { Caption = "Cancel" };
            AcceptAction.Execute += (s, e) => Accept();
            CancelAction.Execute += (s, e) => Cancel();
        }

        public SimpleAction AcceptAction { get; }
        public SimpleAction CancelAction { get; }

        /// <summary>True after Cancel: the application is not started.</summary>
        public bool IsCanceled { get; private set; }

        /// <summary>Only in the logon window.</summary>
        protected override bool CanActivate() => base.CanActivate() && Frame.Context == TemplateContext.LogonWindow;

        protected override void OnActivated()
        {
            base.OnActivated();
            var mixed = (Application?.Security as SecurityStrategy)?.Authentication as AuthenticationMixed;
            AcceptAction.Active["HasPasswordAuthentication"] = mixed == null || mixed.HasPasswordAuthentication;
        }

        /// <summary>Logs on with the user name and password; a failed logon throws and the window stays open.</summary>
        protected virtual void Accept()
        {
            var mixed = (Application?.Security as SecurityStrategy)?.Authentication as AuthenticationMixed;
            var passwordProvider = mixed?.Providers.FirstOrDefault(p => p.NeedsLogonParameters);
            if (passwordProvider != null) mixed.SetupAuthenticationProvider(passwordProvider.Name);
            Application.Logon();
            Window?.Close();
        }

        protected virtual void Cancel()
        {
            IsCanceled = true;
            Window?.Close();
        }
    }

    /// <summary>The Log Off action of the main window (when security is on).</summary>
    public partial class LogoffController : WindowController
    {
        public LogoffController()
        {
            TargetWindowType = WindowType.Main;
            LogoffAction = new SimpleAction(this, "Logoff", "Security") { Caption = "Log Off", ConfirmationMessage = "Do you want to log off?" };
            LogoffAction.Execute += (s, e) => Application.Logoff();
        }

        public SimpleAction LogoffAction { get; }

        protected override bool CanActivate() => base.CanActivate() && Application?.Security is SecurityStrategy strategy && strategy.Authentication != null;
    }

    /// <summary>The logon window's actions of the authentications without user name and password ("Windows", "EntraID").</summary>
    public partial class AdditionalLogonActionsController : WindowController
    {
        /// <summary>Only in the logon window.</summary>
        protected override bool CanActivate() => base.CanActivate() && Frame.Context == TemplateContext.LogonWindow;

        protected override void OnFrameAssigned()
        {
            base.OnFrameAssigned();
            var mixed = (Application?.Security as SecurityStrategy)?.Authentication as AuthenticationMixed;
            if (mixed == null || Actions.Count > 0) return;
            foreach (var provider in mixed.Providers.Where(p => !p.NeedsLogonParameters))
            {
                var name = provider.Name;
                var action = new SimpleAction(this, name, "PopupActions") { Caption = name };
                action.Execute += (s, e) =>
                {
                    mixed.SetupAuthenticationProvider(name);
                    Application.Logon();
                    Window?.Close();
                };
            }
        }
    }
}

namespace DevExpress.ExpressApp.ApplicationBuilder
{
    using DevExpress.ExpressApp.AuditTrail;

    public static partial class AuditTrailApplicationBuilderExtensions
    {
        /// <summary>Adds the audit trail module (XPO).</summary>
        public static IModuleBuilder<TContext> AddAuditTrailXpo<TContext>(this IModuleBuilder<TContext> builder) => builder.Add<AuditTrailModule>();
    }
}

namespace DevExpress.ExpressApp.CloneObject
{
    using DevExpress.ExpressApp.ApplicationBuilder;

    public static partial class CloneObjectApplicationBuilderExtensions
    {
        /// <summary>Adds the clone object module.</summary>
        public static IModuleBuilder<TContext> AddCloning<TContext>(this IModuleBuilder<TContext> builder) => builder.Add<CloneObjectModule>();
    }
}

namespace DevExpress.ExpressApp.ConditionalAppearance
{
    using DevExpress.ExpressApp.ApplicationBuilder;

    public static partial class ConditionalAppearanceApplicationBuilderExtensions
    {
        /// <summary>Adds the conditional appearance module.</summary>
        public static IModuleBuilder<TContext> AddConditionalAppearance<TContext>(this IModuleBuilder<TContext> builder) => builder.Add<ConditionalAppearanceModule>();
    }
}

namespace DevExpress.ExpressApp.Validation
{
    using DevExpress.ExpressApp.ApplicationBuilder;

    public static partial class ValidationApplicationBuilderExtensions
    {
        /// <summary>Adds the validation module; the options are kept as a service.</summary>
        public static IModuleBuilder<TContext> AddValidation<TContext>(this IModuleBuilder<TContext> builder, Action<ValidationOptions> configureOptions = null)
            where TContext : IXafApplicationBuilder<TContext>
        {
            var options = new ValidationOptions();
            configureOptions?.Invoke(options);
            builder.Context.Services.AddSingleton(options);
            return builder.Add<ValidationModule>();
        }
    }
}

namespace DevExpress.ExpressApp.ViewVariantsModule
{
    using DevExpress.ExpressApp.ApplicationBuilder;

    public static partial class ViewVariantsApplicationBuilderExtensions
    {
        /// <summary>Adds the view variants module with the given options.</summary>
        public static IModuleBuilder<TContext> AddViewVariants<TContext>(this IModuleBuilder<TContext> builder, Action<ViewVariantsOptions> configureOptions = null)
            where TContext : IXafApplicationBuilder<TContext>
        {
            var options = new ViewVariantsOptions();
            configureOptions?.Invoke(options);
            builder.Context.Services.AddSingleton(options);
            var module = new ViewVariantsModule { ShowAdditionalNavigation = options.ShowAdditionalNavigation, GenerateVariantsNode = options.GenerateVariantsNode };
            return builder.Add(module);
        }
    }
}
