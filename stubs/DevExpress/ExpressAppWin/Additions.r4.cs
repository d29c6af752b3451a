// Stand-in for the DevExpress XAF AI integration module (DevExpress.ExpressApp.AIIntegration.Win) and its module builder extension: only the members Elledex calls.
using System.ComponentModel;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.Win.ApplicationBuilder;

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
        /// <summary>Adds the AI integration module.</summary>
        public static IModuleBuilder<IWinApplicationBuilder> AddAI(this IModuleBuilder<IWinApplicationBuilder> builder)
        {
            return builder.Add<DevExpress.ExpressApp.AIIntegration.Win.AIIntegrationWindowsFormsModule>();
        }
    }
}
