// Stand-in for the XAF conditional appearance module (DevExpress.ExpressApp.ConditionalAppearance): only the members Elledex uses.
using System;
using DevExpress.Drawing;
using DevExpress.ExpressApp.Editors;

namespace DevExpress.ExpressApp.ConditionalAppearance
{
    /// <summary>Kinds of UI elements an appearance rule can target.</summary>
    public enum AppearanceItemType
    {
        ViewItem,
        Action,
        LayoutItem,
    }

    /// <summary>An appearance rule: when Criteria fits, TargetItems in Context get the given colors, font, visibility or enabled state.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
    public partial class AppearanceAttribute : Attribute
    {
        public AppearanceAttribute(string id) { Id = id; }

        public AppearanceAttribute(string id, string criteria) : this(id) { Criteria = criteria; }

        public AppearanceAttribute(string id, AppearanceItemType appearanceItemType, string criteria) : this(id, criteria)
        {
            AppearanceItemType = appearanceItemType.ToString();
        }

        public string Id { get; }

        /// <summary>"ViewItem", "Action" or "LayoutItem".</summary>
        public string AppearanceItemType { get; set; } = ConditionalAppearance.AppearanceItemType.ViewItem.ToString();

        /// <summary>"Any", "ListView", "DetailView" or view ids, ';'-separated.</summary>
        public string Context { get; set; } = "Any";

        public string Criteria { get; set; }

        /// <summary>Member names, ';'-separated; "*" means all.</summary>
        public string TargetItems { get; set; }

        public string Method { get; set; }

        public int Priority { get; set; }

        /// <summary>Color name or ARGB number as text.</summary>
        public string FontColor { get; set; }

        /// <summary>Color name or ARGB number as text.</summary>
        public string BackColor { get; set; }

        public DXFontStyle FontStyle
        {
            get => fontStyle ?? DXFontStyle.Regular;
            set => fontStyle = value;
        }
        DXFontStyle? fontStyle;

        public bool FontStyleSet => fontStyle.HasValue;

        public ViewItemVisibility Visibility
        {
            get => visibility ?? ViewItemVisibility.Show;
            set => visibility = value;
        }
        ViewItemVisibility? visibility;

        public bool VisibilitySet => visibility.HasValue;

        public bool Enabled
        {
            get => enabled ?? true;
            set => enabled = value;
        }
        bool? enabled;

        public bool EnabledSet => enabled.HasValue;
    }

    /// <summary>The conditional appearance module.</summary>
    public sealed partial class ConditionalAppearanceModule : ModuleBase
    {
        public ConditionalAppearanceModule() { }
    }
}
