// Stand-in for DevExpress XAF WinForms application members and module builder extensions (DevExpress.ExpressApp.Win and the modules' namespaces) added by helper r4: only the members Elledex calls.
using System;
using System.ComponentModel;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.Win.ApplicationBuilder;
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.ExpressApp.Win
{
    /// <summary>Data of <see cref="WinApplication.CustomHandleException"/>: set Handled to skip the default error message.</summary>
    public partial class CustomHandleExceptionEventArgs : HandledEventArgs
    {
        public CustomHandleExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public partial class WinApplication
    {
        /// <summary>Raised by <see cref="HandleException"/> before the default error message is shown.</summary>
        public event EventHandler<CustomHandleExceptionEventArgs> CustomHandleException;

        /// <summary>Reports an exception to the user: the handlers of CustomHandleException first, else the error message box.</summary>
        public void HandleException(Exception e)
        {
            var args = new CustomHandleExceptionEventArgs(e);
            CustomHandleException?.Invoke(this, args);
            if (!args.Handled)
            {
                Messaging.ShowException(e);
            }
        }
    }
}

namespace DevExpress.ExpressApp.AIIntegration.Win
{
    /// <summary>The AI-powered features of the WinForms editors (the chat client is registered through DevExpress.AIIntegration).</summary>
    [ToolboxItemFilter("Xaf.Platform.Win")]
    public sealed partial class AIIntegrationWindowsFormsModule : ModuleBase
    {
        public AIIntegrationWindowsFormsModule() { }
    }
}

namespace DevExpress.ExpressApp.ApplicationBuilder
{
    public static partial class WinModuleBuilderExtensions
    {
        /// <summary>Adds the audit trail module (object changes stored through XPO).</summary>
        public static IModuleBuilder<IWinApplicationBuilder> AddAuditTrailXpo(this IModuleBuilder<IWinApplicationBuilder> builder)
        {
            return builder.Add<DevExpress.ExpressApp.AuditTrail.AuditTrailModule>();
        }

        /// <summary>Adds the AI integration module.</summary>
        public static IModuleBuilder<IWinApplicationBuilder> AddAI(this IModuleBuilder<IWinApplicationBuilder> builder)
        {
            return builder.Add<DevExpress.ExpressApp.AIIntegration.Win.AIIntegrationWindowsFormsModule>();
        }
    }
}

namespace DevExpress.ExpressApp.CloneObject
{
    public static partial class CloneObjectApplicationBuilderExtensions
    {
        public static IModuleBuilder<IWinApplicationBuilder> AddCloning(this IModuleBuilder<IWinApplicationBuilder> builder)
        {
            return builder.Add<CloneObjectModule>();
        }
    }
}

namespace DevExpress.ExpressApp.ConditionalAppearance
{
    public static partial class ConditionalAppearanceApplicationBuilderExtensions
    {
        public static IModuleBuilder<IWinApplicationBuilder> AddConditionalAppearance(this IModuleBuilder<IWinApplicationBuilder> builder)
        {
            return builder.Add<ConditionalAppearanceModule>();
        }
    }
}

namespace DevExpress.ExpressApp.Validation
{
    public static partial class ValidationApplicationBuilderExtensions
    {
        /// <summary>Adds the WinForms validation module; the options are registered as a service.</summary>
        public static IModuleBuilder<IWinApplicationBuilder> AddValidation(this IModuleBuilder<IWinApplicationBuilder> builder, Action<ValidationOptions> configureOptions = null)
        {
            var options = new ValidationOptions();
            configureOptions?.Invoke(options);
            builder.Context.Services.AddSingleton(options);
            return builder.Add<DevExpress.ExpressApp.Validation.Win.ValidationWindowsFormsModule>();
        }
    }
}

namespace DevExpress.ExpressApp.ViewVariantsModule
{
    public static partial class ViewVariantsApplicationBuilderExtensions
    {
        public static IModuleBuilder<IWinApplicationBuilder> AddViewVariants(this IModuleBuilder<IWinApplicationBuilder> builder, Action<ViewVariantsOptions> configureOptions = null)
        {
            var options = new ViewVariantsOptions();
            configureOptions?.Invoke(options);
            return builder.Add(new ViewVariantsModule { ShowAdditionalNavigation = options.ShowAdditionalNavigation, GenerateVariantsNode = options.GenerateVariantsNode });
        }
    }
}
