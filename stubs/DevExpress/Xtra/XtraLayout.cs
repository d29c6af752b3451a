// Stand-in for the DevExpress layout control (DevExpress.XtraLayout, .Utils): the base types that XAF's layout control derives from.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DevExpress.XtraLayout.Utils
{
    public enum LayoutVisibility { Always, Never, OnlyInCustomization, OnlyInRuntime }
}

namespace DevExpress.XtraLayout
{
    using DevExpress.XtraLayout.Utils;

    /// <summary>An item of a layout (a control with its caption, or a group).</summary>
    public partial class BaseLayoutItem
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public LayoutVisibility Visibility { get; set; }
        public bool TextVisible { get; set; } = true;
    }

    public partial class LayoutControlItem : BaseLayoutItem
    {
        public Control Control { get; set; }
    }

    public partial class LayoutControlGroup : BaseLayoutItem
    {
        public List<BaseLayoutItem> Items { get; } = new List<BaseLayoutItem>();
    }

    /// <summary>Arranges its controls in groups and items (here: a panel that holds the controls).</summary>
    public partial class LayoutControl : Panel
    {
        public LayoutControlGroup Root { get; } = new LayoutControlGroup { Name = "Root" };

        public LayoutControlItem AddItem(string text, Control control)
        {
            var item = new LayoutControlItem { Text = text, Control = control, Name = control?.Name };
            Root.Items.Add(item);
            if (control != null) Controls.Add(control);
            return item;
        }

        public void BeginUpdate() => SuspendLayout();

        public void EndUpdate() => ResumeLayout(true);
    }
}
