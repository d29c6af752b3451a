// Stand-in additions for DevExpress WinForms editors and grid (DevExpress.XtraEditors, .Controls, .Repository, DevExpress.XtraGrid.Columns): only the members Elledex calls.
using System;
using System.Drawing;
using DevExpress.Utils.Menu;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors.Controls
{
    /// <summary>Arguments of BeforeShowMenu: the context menu about to open, which handlers may change.</summary>
    public partial class BeforeShowMenuEventArgs : EventArgs
    {
        public BeforeShowMenuEventArgs(DXPopupMenu menu, Point location)
        {
            Menu = menu;
            Location = location;
        }

        public DXPopupMenu Menu { get; }

        public Point Location { get; }
    }

    public delegate void BeforeShowMenuEventHandler(object sender, BeforeShowMenuEventArgs e);
}

namespace DevExpress.XtraEditors.Repository
{
    public partial class RepositoryItemTextEdit
    {
        /// <summary>Raised each time the editor's context menu is about to open.</summary>
        public event BeforeShowMenuEventHandler BeforeShowMenu;

        /// <summary>Raises BeforeShowMenu for the editor's context menu, before it is shown.</summary>
        protected internal virtual void RaiseBeforeShowMenu(object sender, BeforeShowMenuEventArgs e) => BeforeShowMenu?.Invoke(sender, e);
    }
}

namespace DevExpress.XtraEditors
{
    /// <summary>A numeric editor with up/down buttons (Properties: minimum, maximum, mouse wheel).</summary>
    public partial class SpinEdit : ButtonEdit
    {
        public new RepositoryItemSpinEdit Properties => (RepositoryItemSpinEdit)base.Properties;

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemSpinEdit();

        public override string EditorTypeName => "SpinEdit";
    }
}

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>Settings of a SpinEdit: its up/down button, the allowed range (both 0: no range) and the mask.</summary>
    public partial class RepositoryItemSpinEdit : RepositoryItemButtonEdit
    {
        public RepositoryItemSpinEdit()
        {
            Buttons.Clear();
            Buttons.Add(new EditorButton(ButtonPredefines.SpinUp));
        }

        public override string EditorTypeName => "SpinEdit";

        /// <summary>Index of the up/down button in Buttons.</summary>
        public int SpinButtonIndex { get; set; }

        public decimal MinValue { get; set; }

        public decimal MaxValue { get; set; }

        public bool AllowMouseWheel { get; set; } = true;

        /// <summary>The edit mask (same as Mask.EditMask).</summary>
        public string EditMask { get => Mask.EditMask; set => Mask.EditMask = value; }
    }
}

namespace DevExpress.XtraGrid.Columns
{
    public partial class GridColumn
    {
        /// <summary>Removes the column's filter; the view's filter then no longer holds a condition for this column.</summary>
        public void ClearFilter()
        {
            FilterInfo = new ColumnFilterInfo();
            View?.RefreshData();
        }
    }
}
