/*
 * Declares the per-user settings tree of the application model. It has a UserSettings root,
 * reached through the model extension interface, with Common, Task, Contact and EMail child nodes.
 * The settings are bool, int and string properties. Their captions and tooltips come partly from
 * the constants declared here. RibbonCommandLayout and DeeplUserSettings are hidden from the model
 * editor.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using System.ComponentModel;

namespace Elledex.Module.Model
{
    public partial class UserSettings
    {
        /// <summary>
        /// These texts are constants because the DisplayName and ToolTip attributes below need
        /// compile-time values.
        /// </summary>
        public const string DeactivateListViewsAutoSaveModelCaption = "Layout speichern für Vorgangs- / Wiedervorlage- / Kontakt - Liste";
        public const string DeactivateListViewsAutoSaveModelTooltip = "Layout für Vorgangs- / Wiedervorlage- / Kontakt - Liste beim Schließen automatisch speichern (Spaltenbreiten, Sortierung, Filter, Gruppierung). Rücksetzen auf Lieferzustand mit 'Ansicht zurücksetzen'.";
        public const string ActivateNestedListViewsAutoSaveModelCaption = "Layout speichern für Vorgang / Kontakt ";
        public const string ActivateNestedListViewsAutoSaveModelTooltip = "Layout für Vorgang / Kontakt beim Schließen automatisch speichern (Spaltenbreiten, Sortierung, Filter, Gruppierung). Rücksetzen auf Lieferzustand mit 'Ansicht zurücksetzen'";
        public const string ShowTasksCompletedCaption = "Erledigte Vorgänge in Listen anzeigen";
        public const string ShowTasksCompletedTooltip = "Zeigt in Vorgangslisten beim Öffnen auch erledigte Vorgänge. Wirkt beim nächsten Öffnen der Liste.";
        /// <summary>
        /// Attaches the UserSettings node to the model; GetUserSettings finds it by the node Id
        /// "UserSettings".
        /// </summary>
        public interface IModelUserSettingsExtension : IModelNode
        {
            UserSettingsNode UserSettings { get; }
        }

        public interface IUserCommonSettingsNode : IModelNode
        {
            [DisplayName(DeactivateListViewsAutoSaveModelCaption)]
            [ToolTip(DeactivateListViewsAutoSaveModelTooltip)]
            bool DeactivateListViewsAutoSaveModel { get; set; }
            [DisplayName(ActivateNestedListViewsAutoSaveModelCaption)]
            [ToolTip(ActivateNestedListViewsAutoSaveModelTooltip)]
            bool ActivateNestedListViewsAutoSaveModel { get; set; }
            /// <summary>
            /// Hidden from the model editor; it reads as 1 when the model holds no value.
            /// </summary>
            [Browsable(false)]
            [DefaultValue(1)]
            int RibbonCommandLayout { get; set; }
            /// <summary>
            /// Hidden from the model editor and kept as a single string in the model.
            /// </summary>
            [Browsable(false)]
            string DeeplUserSettings { get; set; }
        }

        public interface IUserTaskSettingsNode : IModelNode
        {
            [DisplayName("Vorgänge zum Kontakt")]
            [ToolTip("Zeigt in Vorschau nur Vorgänge zum Kontakt an.")]
            bool PreviewShowContactTasks { get; set; }
            [DisplayName("Erledigte Vorgänge anzeigen")]
            [ToolTip("Zeigt in Vorschau auch erledigte Vorgänge.")]
            bool PreviewShowTasksCompleted { get; set; }
            /// <summary>
            /// Defaults to false, so completed tasks stay out of task lists until the user turns
            /// this on.
            /// </summary>
            [DisplayName(ShowTasksCompletedCaption)]
            [ToolTip(ShowTasksCompletedTooltip)]
            [DefaultValue(false)]
            bool ShowTasksCompleted { get; set; }
        }

        /// <summary>
        /// Root of the settings tree; each child node groups the settings of one area.
        /// </summary>
        public interface UserSettingsNode : IModelNode
        {
            IUserCommonSettingsNode Common { get; }
            IUserTaskSettingsNode Task { get; }
            IUserContactSettingsNode Contact { get; }
            IUserEMailSettingsNode EMail { get; }
        }
    }
}
