// Stand-in for DevExpress XAF templates (DevExpress.ExpressApp.Templates, and TemplateContext of DevExpress.ExpressApp): only the members Elledex calls.
using System;
using System.Collections.Generic;

namespace DevExpress.ExpressApp
{
    /// <summary>Names the kind of window/frame a template is made for.</summary>
    public partial struct TemplateContext : IEquatable<TemplateContext>
    {
        private readonly string name;
        public TemplateContext(string name) { this.name = name; }
        public string Name => name ?? string.Empty;

        public static readonly TemplateContext Undefined = new TemplateContext("");
        public static readonly TemplateContext ApplicationWindow = new TemplateContext("ApplicationWindow");
        public static readonly TemplateContext View = new TemplateContext("View");
        public static readonly TemplateContext PopupWindow = new TemplateContext("PopupWindow");
        public static readonly TemplateContext LookupWindow = new TemplateContext("LookupWindow");
        public static readonly TemplateContext LookupControl = new TemplateContext("LookupControl");
        public static readonly TemplateContext NestedFrame = new TemplateContext("NestedFrame");
        public static readonly TemplateContext LogonWindow = new TemplateContext("LogonWindow");
        public static readonly TemplateContext ChildWindow = new TemplateContext("ChildWindow");

        public bool Equals(TemplateContext other) => Name == other.Name;
        public override bool Equals(object obj) => obj is TemplateContext c && Equals(c);
        public override int GetHashCode() => Name.GetHashCode();
        public override string ToString() => Name;
        public static bool operator ==(TemplateContext a, TemplateContext b) => a.Equals(b);
        public static bool operator !=(TemplateContext a, TemplateContext b) => !a.Equals(b);
        public static implicit operator string(TemplateContext context) => context.Name;
        public static implicit operator TemplateContext(string name) => new TemplateContext(name);
    }
}

namespace DevExpress.ExpressApp.Templates
{
    public enum ActionItemPaintStyle { Default, Caption, Image, CaptionAndImage }

    /// <summary>The UI of a frame (a form or a control) that shows the frame's view and actions.</summary>
    public partial interface IFrameTemplate
    {
        ICollection<IActionContainer> GetContainers();
        IActionContainer DefaultContainer { get; }
        void SetView(View view);
    }

    public partial interface IWindowTemplate : IFrameTemplate
    {
        void SetCaption(string caption);
        void SetStatus(ICollection<string> statusMessages);
        bool IsSizeable { get; set; }
    }

    /// <summary>A place in a template that shows actions of one category.</summary>
    public partial interface IActionContainer
    {
        string ContainerId { get; }
        void Register(DevExpress.ExpressApp.Actions.ActionBase action);
    }

    /// <summary>A control that shows a view.</summary>
    public partial interface IViewHolder
    {
        View View { get; }
    }

    public partial interface ISupportActionsToolbarVisibility
    {
        void SetVisible(bool isVisible);
    }
}
