// Stand-in for the DevExpress XAF Tree List Editors module for WinForms (DevExpress.ExpressApp.TreeListEditors.Win): only the members Elledex calls.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.ApplicationBuilder;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.XtraTreeList;

namespace DevExpress.ExpressApp.TreeListEditors.Win
{
    [ToolboxItemFilter("Xaf.Platform.Win")]
    public sealed partial class TreeListEditorsWindowsFormsModule : DevExpress.ExpressApp.TreeListEditors.TreeListEditorsModuleBase
    {
        public TreeListEditorsWindowsFormsModule()
        {
            RequiredModuleTypes.Add(typeof(SystemWindowsFormsModule));
        }
    }

    public static partial class TreeListEditorsApplicationBuilderExtensions
    {
        public static IModuleBuilder<IWinApplicationBuilder> AddTreeListEditors(this IModuleBuilder<IWinApplicationBuilder> builder)
        {
            return builder.Add<TreeListEditorsWindowsFormsModule>();
        }
    }

    public partial class TreeListMouseClickEventArgs : EventArgs
    {
        public TreeListMouseClickEventArgs(MouseEventArgs mouseClickEventArgs)
        {
            MouseClickEventArgs = mouseClickEventArgs;
        }

        public MouseEventArgs MouseClickEventArgs { get; }
    }

    public partial class TreeListDoubleClickEventArgs : EventArgs
    {
        public TreeListDoubleClickEventArgs(EventArgs doubleClickEventArgs)
        {
            DoubleClickEventArgs = doubleClickEventArgs;
        }

        public EventArgs DoubleClickEventArgs { get; }

        /// <summary>Whether the editor opens the selected item after the handlers ran.</summary>
        public bool AllowProcessSelectedItem { get; set; } = true;
    }

    /// <summary>List editor that shows tree nodes in a <see cref="TreeList"/>.</summary>
    public partial class TreeListEditor : ListEditor
    {
        public TreeListEditor(IModelListView model) : base(model)
        {
        }

        /// <summary>The tree list, null until the controls are created.</summary>
        public TreeList TreeList { get; private set; }

        public event EventHandler<TreeListMouseClickEventArgs> TreeListMouseClick;

        public event EventHandler<TreeListDoubleClickEventArgs> TreeListDoubleClick;

        protected override object CreateControlsCore()
        {
            // Left out by the stand-in: fill the tree from the collection source.
            TreeList = new TreeList();
            TreeList.MouseClick += (sender, e) => TreeListMouseClick?.Invoke(this, new TreeListMouseClickEventArgs(e));
            TreeList.DoubleClick += (sender, e) => TreeListDoubleClick?.Invoke(this, new TreeListDoubleClickEventArgs(e));
            return TreeList;
        }
    }
}
