/*
 * Registers the WinForms module with high DPI support and the module's services, then hands the
 * application to the application provider once it is built.
 */
using System;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.Win.ApplicationBuilder;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Services;
using Elledex.Module.Services.BranchMoveLog;
using Elledex.Module.Win.Services;
using Elledex.Xaf.Win.HighDpi;
using Microsoft.Extensions.DependencyInjection;

namespace Elledex.Module.Win;

public static class ElledexWindowsFormsModuleExtensions
{
    public static IModuleBuilder<IWinApplicationBuilder> AddElledexWindowsFormsModule(this IModuleBuilder<IWinApplicationBuilder> builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Add<ElledexWindowsFormsModule>();
        builder.AddHighDpi();

        var services = builder.Context.Services;

        services.AddSingleton<WinApplicationProvider>();
        // Resolves to the same singleton, so code that asks for the interface sees the application
        // set in the build step below.
        services.AddSingleton<IApplicationProvider>(sp => sp.GetRequiredService<WinApplicationProvider>());
        services.AddScoped<IMessagingService, WinMessagingService>();
        services.AddScoped<IProgressViewFactory, WinProgressViewFactory>();
        services.AddSingleton<IBranchMoveLogFolders, BranchMoveLogFolders>();
        services.AddScoped<ITaskBranchMoveService, TaskBranchMoveService>();
        // The lambdas read the global configuration on each call, not once at registration.
        services.AddSingleton<IFilePathDialogPolicy>(_ => new FilePathDialogPolicy(
            () => GlobalConfig.Instance.ShowFilePathOptionsNewDocument,
            () => GlobalConfig.Instance.ShowFilePathOptions));

        // Runs after the application is built, because only then can the provider receive the
        // instance.
        builder.Context.AddBuildStep(app =>
        {
            app.ServiceProvider
                .GetRequiredService<WinApplicationProvider>()
                .SetApplication(app);
        });

        return builder;
    }
}
