// Stand-in for the XAF security application-builder API (DevExpress.ExpressApp.Security) added by helper r4: only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.Security.Authentication;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;
using DevExpress.ExpressApp.Win.ApplicationBuilder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DevExpress.ExpressApp.Security
{
    /// <summary>The strategy is the application's security system.</summary>
    public partial class SecurityStrategy : ISecurityStrategyBase
    {
    }

    /// <summary>Hooks of the integrated security mode.</summary>
    public partial class SecurityEvents
    {
        /// <summary>Called with the new strategy when the application's security is created.</summary>
        public Action<ISecurityStrategyBase> OnSecurityStrategyCreated { get; set; }
    }

    /// <summary>Options of <see cref="SecurityApplicationBuilderExtensions.UseIntegratedMode{TContext}"/>.</summary>
    public partial class SecurityOptions
    {
        public bool SupportNavigationPermissionsForTypes { get; set; } = true;
        public Type RoleType { get; set; } = typeof(PermissionPolicyRole);
        public Type UserType { get; set; } = typeof(PermissionPolicyUser);
        public Type UserLoginInfoType { get; set; }
        public SecurityEvents Events { get; } = new SecurityEvents();

        /// <summary>True after <see cref="UseXpoPermissionsCaching"/>: permissions are cached per XPO session.</summary>
        public bool XpoPermissionsCaching { get; private set; }

        public SecurityOptions UseXpoPermissionsCaching()
        {
            XpoPermissionsCaching = true;
            return this;
        }
    }

    /// <summary>Options of the Microsoft Entra ID (Azure AD) sign-in.</summary>
    public partial class AzureADOptions
    {
        public string ClientId { get; set; }
        public string TenantId { get; set; }
        public string Instance { get; set; }

        /// <summary>Gets the sign-in result (an MSAL AuthenticationResult) instead of the built-in token request.</summary>
        public Func<object, Task<object>> CustomAcquireToken { get; set; }
    }

    /// <summary>Configures the application's security; the strategy is created as a build step of the application.</summary>
    public static partial class SecurityApplicationBuilderExtensions
    {
        private static readonly ConditionalWeakTable<object, SecuritySetup> setups = new ConditionalWeakTable<object, SecuritySetup>();

        private static SecuritySetup GetSetup<TContext>(ISecurityBuilder<TContext> builder) where TContext : IXafApplicationBuilder<TContext>
        {
            return setups.GetValue(builder, _ =>
            {
                var setup = new SecuritySetup();
                builder.Context.AddBuildStep(setup.Apply);
                return setup;
            });
        }

        /// <summary>Security checks run in the client (integrated mode) with the given user and role types.</summary>
        public static ISecurityBuilder<TContext> UseIntegratedMode<TContext>(this ISecurityBuilder<TContext> builder, Action<SecurityOptions> configureOptions)
            where TContext : IXafApplicationBuilder<TContext>
        {
            configureOptions?.Invoke(GetSetup(builder).Options);
            return builder;
        }

        /// <summary>Adds the user name + password sign-in.</summary>
        public static ISecurityBuilder<TContext> AddPasswordAuthentication<TContext>(this ISecurityBuilder<TContext> builder)
            where TContext : IXafApplicationBuilder<TContext>
        {
            GetSetup(builder).Password = true;
            return builder;
        }

        /// <summary>Adds the sign-in with the current Windows account.</summary>
        public static ISecurityBuilder<TContext> AddWindowsAuthentication<TContext>(this ISecurityBuilder<TContext> builder, Action<WindowsAuthenticationOptions> configureOptions = null)
            where TContext : IXafApplicationBuilder<TContext>
        {
            var options = new WindowsAuthenticationOptions();
            configureOptions?.Invoke(options);
            GetSetup(builder).Windows = options;
            return builder;
        }

        /// <summary>Adds an authentication provider created from the application's services (it is tried before the password sign-in).</summary>
        public static ISecurityBuilder<IWinApplicationBuilder> AddExternalAuthentication<TProvider>(this ISecurityBuilder<IWinApplicationBuilder> builder)
            where TProvider : class, IAuthenticationProviderV2
        {
            builder.Context.Services.TryAddSingleton<UserManager>();
            builder.Context.Services.AddTransient<TProvider>();
            GetSetup(builder).ExternalProviders.Add(typeof(TProvider));
            return builder;
        }

        /// <summary>Adds the Microsoft Entra ID sign-in; the options are registered as a service.</summary>
        public static ISecurityBuilder<TContext> AddAzureAD<TContext>(this ISecurityBuilder<TContext> builder, Action<AzureADOptions> configureOptions)
            where TContext : IXafApplicationBuilder<TContext>
        {
            var options = new AzureADOptions();
            configureOptions?.Invoke(options);
            builder.Context.Services.AddSingleton(options);
            GetSetup(builder).AzureAD = options;
            return builder;
        }
    }
    /// <summary>What the security builder collected; applied to the application when it is built.</summary>
    internal sealed partial class SecuritySetup
    {
        public SecurityOptions Options { get; } = new SecurityOptions();
        public bool Password { get; set; }
        public WindowsAuthenticationOptions Windows { get; set; }
        public AzureADOptions AzureAD { get; set; }
        public List<Type> ExternalProviders { get; } = new List<Type>();

        /// <summary>Creates the strategy with the collected sign-in methods and makes it the application's security.</summary>
        public void Apply(XafApplication application)
        {
            var authentication = new IntegratedAuthentication(this, application) { UserType = Options.UserType };
            var strategy = new SecurityStrategyComplex(Options.UserType, Options.RoleType, authentication)
            {
                SupportNavigationPermissionsForTypes = Options.SupportNavigationPermissionsForTypes,
            };
            application.Security = strategy;
            Options.Events.OnSecurityStrategyCreated?.Invoke(strategy);
        }
    }

    /// <summary>
    /// Tries the sign-in methods in order: the external providers, the Windows account, then user name + password.
    /// </summary>
    // TODO(issue 3): the logon window lets the user choose the method; the Entra ID (AzureADOptions) sign-in goes
    // through CustomAcquireToken and an external provider there.
    internal sealed partial class IntegratedAuthentication : AuthenticationBase
    {
        private readonly SecuritySetup setup;
        private readonly XafApplication application;
        private readonly AuthenticationStandard standard = new AuthenticationStandard();

        public IntegratedAuthentication(SecuritySetup setup, XafApplication application)
        {
            this.setup = setup;
            this.application = application;
        }

        public override Type UserType
        {
            get => base.UserType;
            set { base.UserType = value; standard.UserType = value; }
        }

        public override object LogonParameters => setup.Password ? standard.LogonParameters : null;

        public override void ClearSecuredLogonParameters() => standard.ClearSecuredLogonParameters();

        public override object Authenticate(IObjectSpace objectSpace)
        {
            foreach (var providerType in setup.ExternalProviders)
            {
                var services = application.ServiceProvider;
                var provider = (IAuthenticationProviderV2)(services != null
                    ? ActivatorUtilities.GetServiceOrCreateInstance(services, providerType)
                    : Activator.CreateInstance(providerType, new UserManager()));
                var user = provider.Authenticate(objectSpace);
                if (user != null) return user;
            }
            if (setup.Windows?.Events.Authenticate != null)
            {
                IPrincipal principal = new UserManager().GetCurrentPrincipal();
                if (principal?.Identity?.IsAuthenticated == true)
                {
                    var user = setup.Windows.Events.Authenticate(objectSpace, principal);
                    if (user != null) return user;
                }
            }
            if (setup.Password) return standard.Authenticate(objectSpace);
            throw new AuthenticationException(string.Empty, "No sign-in method accepted the user.");
        }
    }
}

namespace DevExpress.ExpressApp.ApplicationBuilder
{
    using DevExpress.ExpressApp.Xpo;

    /// <summary>Options of the XPO object space provider added by the application builder.</summary>
    public partial class XPObjectSpaceProviderOptions
    {
        public string ConnectionString { get; set; }

        /// <summary>True: one data layer shared by object spaces created on different threads.</summary>
        public bool ThreadSafe { get; set; }
    }

    public static partial class SecuredXpoApplicationBuilderExtensions
    {
        /// <summary>Adds the XPO object space provider of the application's data (secured by the application's security).</summary>
        public static IObjectSpaceProviderBuilder<TContext> AddSecuredXpo<TContext>(this IObjectSpaceProviderBuilder<TContext> builder, Action<XafApplication, XPObjectSpaceProviderOptions> configureOptions)
        {
            // TODO(issue 3): filter the objects and members by the security strategy's permissions.
            return builder.Add((application, services) =>
            {
                var options = new XPObjectSpaceProviderOptions { ConnectionString = application.ConnectionString };
                configureOptions?.Invoke(application, options);
                return new XPObjectSpaceProvider(options.ConnectionString, null, options.ThreadSafe);
            });
        }
    }
}
