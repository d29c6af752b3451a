/*
 * Builds the WinForms application from a connection string and returns it, or returns null after
 * an error box if the global configuration cannot be loaded. It first registers the mail worker
 * services and a build step that ties the worker to logon, logoff and exit. Feature modules are
 * then added according to the Lhc flags, followed by the standard modules and AI when allowed.
 * Secured XPO and non-persistent object spaces come next, then integrated security with password,
 * Entra ID and Windows logon as the configuration permits. A last build step sets the connection
 * string, language and model path flag on the built application.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.CloneObject;
using DevExpress.ExpressApp.ConditionalAppearance;
using DevExpress.ExpressApp.Design;
using DevExpress.ExpressApp.Dashboards.Win;
using DevExpress.ExpressApp.FileAttachments.Win;
using DevExpress.ExpressApp.Notifications.Win;
using DevExpress.ExpressApp.Office.Win;
using DevExpress.ExpressApp.ReportsV2;
using DevExpress.ExpressApp.ReportsV2.Win;
using DevExpress.ExpressApp.Scheduler.Win;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Security.Authentication;
using DevExpress.ExpressApp.TreeListEditors.Win;
using DevExpress.ExpressApp.Validation;
using DevExpress.ExpressApp.ViewVariantsModule;
using DevExpress.ExpressApp.Win.ApplicationBuilder;
using DevExpress.ExpressApp.Win;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;
using EmailImport.Module;
using Elledex;
using Elledex.Extensions;
using Elledex.Mail;
using Elledex.Mapi;
using Elledex.Mivovia;
using Elledex.Module;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Services;
using Elledex.Module.Win;
using Elledex.Module.Win.Services;
using Elledex.Phone.Module.Win;
using Elledex.Resources.Module.Win;
using Elledex.Time.Module;
using Elledex.Time.Module.Win;
using Microsoft.Extensions.DependencyInjection;

namespace Elledex.Win;
public class ApplicationBuilder : IDesignTimeApplicationFactory
{
    /// <summary>
    /// Mutable and static: every security strategy created later copies its current value in
    /// OnSecurityStrategyCreated, so a change affects only strategies created after it.
    /// </summary>
    public static PermissionsReloadMode PermissionsReloadMode = PermissionsReloadMode.CacheOnFirstAccess;

    public static WinApplication BuildApplication(string connectionString, bool addPasswordAuthentication = false, bool UseOtherModelAssemblyFilePath = false)
    {
        var builder = WinApplication.CreateBuilder();
        // If reading GlobalConfig.Instance throws, the message is shown and null is returned, so
        // callers, including the design-time Create below, must handle a null application.
        GlobalConfig config;
        try
        {
            config = GlobalConfig.Instance;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Elledex", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return null;
        }
        Lhc lhc = ElledexModule.GetLhc();
        bool useWindowsAuthentication = config.UseWindowsAuthentication;
        // Entra ID is used only when the flag is set and client id, instance and tenant id are all
        // non-empty; the flag with any value missing turns it off without a message.
        bool useEntraIdAuthentication = config.UseEntraIDAuthentication
            && StringExtensions.IsNotEmpty(config.EntraIDClientId)
            && StringExtensions.IsNotEmpty(config.EntraIDInstance)
            && StringExtensions.IsNotEmpty(config.EntraIDTenantId);
        builder.UseApplication<ElledexWindowsFormsApplication>();
        builder.Services.AddSingleton<IMailWorkerOutlookSessionFactory, OutlookMailWorkerSessionFactory>();
        builder.Services.AddElledexMail();
        // The folder path and the debugger check are passed as delegates, so the store evaluates
        // them itself rather than at registration time.
        builder.Services.AddSingleton<IMailWorkerItemStore>(_ => new FileMailWorkerItemStore(
            () => Extensions.MiscellaneousExtensionsWin.GetLocalElledexFileOrFolderPath("MailWorkerItems"),
            () => System.Diagnostics.Debugger.IsAttached));
        builder.Services.AddSingleton<ITaskViewUpdaterFactory, WinTaskViewUpdaterFactory>();
        // IMailFilingService is registered as scoped below, so the singleton gets a delegate that
        // resolves it from the application's provider each time it runs, instead of holding one
        // captured instance; errors go to a handler that shows them without rethrowing.
        builder.Services.AddSingleton(sp => new MailWorkerService(
            sp.GetRequiredService<IMailWorkerItemStore>(),
            sp.GetRequiredService<IMailWorkerOutlookSessionFactory>(),
            () => sp.GetRequiredService<IApplicationProvider>().Application.ServiceProvider.GetRequiredService<IMailFilingService>(),
            sp.GetRequiredService<ITaskViewUpdaterFactory>(),
            ex => Extensions.MessageAndExceptionsExtensions.ShowWithoutThrowException(ex, sp.GetRequiredService<IApplicationProvider>().Application),
            MailWorkerTimings.Default(System.Diagnostics.Debugger.IsAttached)));
        // Maps the queue interface to the same MailWorkerService singleton, so both share one
        // instance and its state.
        builder.Services.AddSingleton<IMailWorkerQueue>(sp => sp.GetRequiredService<MailWorkerService>());
        builder.AddBuildStep(app =>
        {
            // The dispatcher factory reads SynchronizationContext.Current when it is invoked, not
            // when this step runs, and yields null if that thread has no context.
            var lifecycle = new MailWorkerLifecycle(
                app.ServiceProvider.GetRequiredService<MailWorkerService>(),
                () =>
                {
                    var ctx = System.Threading.SynchronizationContext.Current;
                    return ctx == null ? null : new SynchronizationContextUiDispatcher(ctx);
                });

            // The worker lifecycle starts on logon and stops on logoff and on WinForms application
            // exit.
            app.LoggedOn += async (_, _) => await lifecycle.OnLoggedOnAsync();
            app.LoggedOff += (_, _) => lifecycle.OnLoggedOff();
            System.Windows.Forms.Application.ApplicationExit += (_, _) => lifecycle.OnExit();
        });
        builder.Services.AddSingleton<IMailSourceFactory, MailSourceFactory>();
        // Each scoped service gets a factory that opens a new object space for the Task type, not
        // a shared object space.
        builder.Services.AddScoped<IMailFilingService>(sp => new MailFilingService(
            () => sp.GetRequiredService<IApplicationProvider>().Application.CreateObjectSpace(typeof(Module.BusinessObjects.Task)),
            sp.GetRequiredService<IMailFileSystem>()));
        builder.Services.AddScoped<IFiledMailFinder>(sp => new FiledMailFinder(
            () => sp.GetRequiredService<IApplicationProvider>().Application.CreateObjectSpace(typeof(Module.BusinessObjects.Task))));
        builder.Services.AddScoped<IMailLinkService>(sp => new MailLinkService(
            () => sp.GetRequiredService<IApplicationProvider>().Application.CreateObjectSpace(typeof(Module.BusinessObjects.Task))));

        // With a null Lhc none of the four optional modules or their services are added.
        if (lhc is not null)
        {
            if (lhc.ModulImport)
            {
                builder.Modules.Add<EmailImportModule>();
                builder.Services.AddScoped<IEmailImportService, EmailImportService>();
            };
            if (lhc.ModulPhone)
            {
                builder.Modules.Add<PhoneModule>();
                builder.Services.AddSingleton<IPhoneDialService, PhoneDialService>();
            };
            if (lhc.ModulTime)
            {
                builder.Modules.Add<TimeWinModule>();
            };
            if (lhc.ModulResources)
            {
                builder.Modules.Add<ResourcesWinModule>();
            };
        };
        // Called before the module list is built so its result can decide below whether the AI
        // module is added.
        var aiEnabled = AiClientSetup.TryRegister(config);
        builder.Modules
            .AddAuditTrailXpo()
            .AddCloning()
            .AddConditionalAppearance()
            .AddDashboards(options =>
            {
                options.DashboardDataType = typeof(DashboardData);
                options.DesignerFormStyle = DevExpress.XtraBars.Ribbon.RibbonFormStyle.Ribbon;
                options.AsyncMode = true;
                options.HideDirectDataSourceConnections = false;
                options.GenerateNavigationItem = true;
            })
            .AddFileAttachments()
            .AddNotifications(options =>
            {
            })
            .AddOffice(options =>
            {
            })
            .AddReports(options =>
            {
                options.EnableInplaceReports = true;
                options.ReportDataType = typeof(ReportDataV2);
                options.ReportStoreMode = ReportStoreModes.XML;
                options.ShowAdditionalNavigation = true;
            })
            .AddScheduler()
            .AddTreeListEditors()
            .AddValidation(options =>
            {
                options.AllowValidationDetailsAccess = true;
                options.EnableRuntimeRuleCache = true;
                options.IgnoreWarningAndInformationRules = true;
            })
            .AddViewVariants(options =>
            {
                options.ShowAdditionalNavigation = true;
            })
            .Add<ElledexModule>()
            .AddElledexWindowsFormsModule()
            ;
        // Added after the Elledex modules, so it is only present when configuration allowed the
        // client setup.
        if (aiEnabled)
        {
            builder.Modules.AddAI();
            AiClientSetup.Log("AI-Modul hinzugefügt.");
        }
        // Secured XPO is registered first with the given connection string and thread-safe access;
        // the non-persistent provider serves non-persistent types.
        builder.ObjectSpaceProviders
            .AddSecuredXpo((application, options) =>
            {
                options.ConnectionString = connectionString;
                options.ThreadSafe = true;
            })
            .AddNonPersistent();
        var xafAuthentication = builder.Security
            .UseIntegratedMode(options =>
            {
                options.SupportNavigationPermissionsForTypes = false;
                options.RoleType = typeof(PermissionPolicyRole);
                // The ApplicationUser descendant in this Module is used as a user type:
                options.UserType = typeof(ApplicationUser);
                // 'UserLoginInfo' is used as a user login info persistent type:
                options.UserLoginInfoType = typeof(ApplicationUserLoginInfo);
                options.UseXpoPermissionsCaching();
                options.Events.OnSecurityStrategyCreated += securityStrategy =>
                {
                    ((SecurityStrategy)securityStrategy).PermissionsReloadMode = PermissionsReloadMode;
                };
            })
            ;
        // The caller's flag forces password logon even when the configuration disables it;
        // otherwise it is added unless DisablePasswordAuthentication is true.
        if (addPasswordAuthentication || config.DisablePasswordAuthentication == false)
        {
            xafAuthentication.AddPasswordAuthentication();
        };
        if (useEntraIdAuthentication)
        {
            // MSAL is initialized before the Azure AD provider is configured, because
            // CustomAcquireToken uses MsalProvider.Instance to obtain the login result.
            MsalProvider.InitializeIfNeeded();
            xafAuthentication
                .AddExternalAuthentication<CustomAuthenticationProvider>()
                .AddAzureAD(opt => 
                {
                    opt.ClientId = config.EntraIDClientId;
                    opt.TenantId = config.EntraIDTenantId;
                    opt.Instance = config.EntraIDInstance;

                    // Hook für den MSAL-Client:
                    opt.CustomAcquireToken = async (_) => await MsalProvider.Instance.GetLoginResultAsync();
                });
        };
        if (useWindowsAuthentication)
        {
            xafAuthentication.AddWindowsAuthentication(options =>
                {
                    // Returns null for a missing or blank identity name; otherwise the user is
                    // looked up by the full name, then by the name after the backslash, and
                    // created if neither matches.
                    options.Events.Authenticate = (objectSpace, principal) =>
                    {
                        var name = principal?.Identity?.Name;
                        if (string.IsNullOrWhiteSpace(name))
                            return null;

                        var fullName = name; // z. B. DOMAIN\jsmith
                        var user = objectSpace.FirstOrDefault<ApplicationUser>(u => u.UserName == fullName);
                        if (user is not null)
                            return user;

                        // Variante B: ohne Domäne (falls UserName nur "jsmith" ist)
                        var userName = fullName.GetAfter(@"\").IfEmpty(fullName);
                        user = objectSpace.FirstOrDefault<ApplicationUser>(u => u.UserName == userName);
                        if (user is not null)
                            return user;

                        // Variante C: kein passender Benutzer vorhanden.
                        // Neuen ApplicationUser erzeugen und committen.
                        user = objectSpace.CreateObject<ApplicationUser>();
                        // The new user stores the short name, so a later logon with DOMAIN\jsmith
                        // fails the first lookup and matches on the second.
                        user.UserName = userName;
                        // Das Passwort ist fuer echte AD-Logins irrelevant, daher eine zufällige Guid.
                        user.SetPassword(System.Guid.NewGuid().ToString());
                        // The role named "Default" is attached only if it exists; otherwise the
                        // user is created with no role.
                        if (objectSpace.FirstOrDefault<PermissionPolicyRole>(r => r.Name == "Default") is { } defaultRole)
                            user.Roles.Add(defaultRole);

                        // Committing persists the new user so later logons find it instead of
                        // creating another one.
                        objectSpace.CommitChanges();
                        return user;
                    };
                });
        };
        builder.AddBuildStep(app =>
        {
            // The cast relies on UseApplication<ElledexWindowsFormsApplication> above having set
            // the application type.
            app.ConnectionString = connectionString;
            // Set necessary parameters, enable and configure the required modules and providers
            app.SetLanguage("de-DE");
            ((ElledexWindowsFormsApplication)app).UseOtherModelAssemblyFilePath = UseOtherModelAssemblyFilePath;
        });
        return builder.Build();
    }
    /// <summary>
    /// Design-time creation uses the design-time connection string and the default flags, so
    /// password logon depends on the configuration alone.
    /// </summary>
    XafApplication IDesignTimeApplicationFactory.Create() => BuildApplication(XafApplication.DesignTimeConnectionString);
}
