// Stand-in for the DevExpress XAF AI integration module (DevExpress.ExpressApp.AIIntegration.Win) with its Smart Paste in detail
// views, and its module builder extension: only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.AIIntegration;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.ApplicationBuilder;
using DevExpress.Persistent.Base;
using Microsoft.Extensions.AI;

namespace DevExpress.ExpressApp.AIIntegration.Win
{
    /// <summary>The AI-powered features of the WinForms editors (the chat client is registered through DevExpress.AIIntegration).</summary>
    [ToolboxItemFilter("Xaf.Platform.Win")]
    public sealed partial class AIIntegrationWindowsFormsModule : ModuleBase
    {
        public AIIntegrationWindowsFormsModule() { }
    }

    /// <summary>"Smart Paste" in detail views while the module is loaded and a chat client is registered: the view's
    /// editable fields (a system message with a "FIELD name: caption" line each) and the clipboard text ("USER_DATA: ...")
    /// go to the chat client; the fields its answer (a JSON object of field names and values) names are set.</summary>
    public partial class SmartPasteController : ViewController<DetailView>
    {
        public SmartPasteController()
        {
            SmartPasteAction = new SimpleAction(this, "SmartPaste", PredefinedCategory.Edit) { Caption = "Smart Paste", ToolTip = "Fills the fields from the text in the clipboard" };
            SmartPasteAction.Execute += async (s, e) =>
            {
                var text = System.Windows.Forms.Clipboard.GetText();
                if (string.IsNullOrWhiteSpace(text)) return;
                try { await PasteAsync(text); }
                catch (Exception ex) { Application?.ShowViewStrategy?.ShowMessage("Smart Paste: " + ex.Message, InformationType.Error); }
            };
        }

        public SimpleAction SmartPasteAction { get; }

        protected override void OnActivated()
        {
            base.OnActivated();
            SmartPasteAction.Active["AI"] = Application?.Modules.FindModule<AIIntegrationWindowsFormsModule>() != null
                && AIExtensionsContainerDesktop.Default.ChatClient != null;
        }

        /// <summary>The view's property editors (model items) of members the answer can set: editable, of a simple type.</summary>
        private List<(IModelPropertyEditor Item, IMemberInfo Member)> Fields()
            => (View.Model?.Items?.OfType<IModelPropertyEditor>() ?? Enumerable.Empty<IModelPropertyEditor>())
                .Where(i => (i.Index ?? 0) >= 0 && i.AllowEdit && View.AllowEdit.ResultValue)
                .Select(i => (Item: i, Member: View.ObjectTypeInfo?.FindMember(i.PropertyName ?? string.Empty)))
                .Where(f => f.Member != null && !f.Member.IsReadOnly && IsSimple(Nullable.GetUnderlyingType(f.Member.MemberType) ?? f.Member.MemberType)).ToList();

        private static bool IsSimple(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);

        private async Task PasteAsync(string text)
        {
            var fields = Fields();
            var obj = View.CurrentObject;
            if (fields.Count == 0 || obj == null) return;
            var system = "Fill the form from the user's data. Answer with one JSON object: the names of the fields the data gives, "
                + "with their values. The fields:\n" + string.Join("\n", fields.Select(f => "FIELD " + f.Item.PropertyName + ": " + (f.Item.Caption ?? f.Item.PropertyName)));
            var response = await AIExtensionsContainerDesktop.Default.ChatClient.GetResponseAsync(new[]
            {
                new ChatMessage(ChatRole.System, system),
                new ChatMessage(ChatRole.User, "USER_DATA: " + text),
            });
            var answer = response.Text ?? string.Empty;
            int start = answer.IndexOf('{'), end = answer.LastIndexOf('}');
            if (start < 0 || end < start || View == null || View.CurrentObject != obj) return;
            using var json = System.Text.Json.JsonDocument.Parse(answer.Substring(start, end - start + 1));
            foreach (var value in json.RootElement.EnumerateObject())
            {
                var member = fields.FirstOrDefault(f => f.Item.PropertyName == value.Name).Member;
                if (member == null || value.Value.ValueKind == System.Text.Json.JsonValueKind.Null) continue;
                var type = Nullable.GetUnderlyingType(member.MemberType) ?? member.MemberType;
                var raw = value.Value.ValueKind == System.Text.Json.JsonValueKind.String ? value.Value.GetString() : value.Value.GetRawText();
                try
                {
                    member.SetValue(obj, type == typeof(string) ? raw : type.IsEnum ? Enum.Parse(type, raw, true)
                        : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(raw));
                    (View.FindItem(value.Name) as PropertyEditor)?.ReadValue();
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is NotSupportedException)
                {
                    // A value the member cannot take is left out.
                }
            }
        }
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
