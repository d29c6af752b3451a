// Stand-in for the DevExpress tree list (DevExpress.XtraTreeList, .Nodes, .Columns): only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;

namespace DevExpress.XtraTreeList.Columns
{
    public partial class TreeListColumn
    {
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public bool Visible { get; set; } = true;
        public int VisibleIndex { get; set; }
    }

    public partial class TreeListColumnCollection : Collection<TreeListColumn>
    {
        public TreeListColumn ColumnByFieldName(string fieldName) => this.FirstOrDefault(c => c.FieldName == fieldName);
    }
}

namespace DevExpress.XtraTreeList.Nodes
{
    /// <summary>A node of the tree list; Tag holds the object it shows.</summary>
    public partial class TreeListNode
    {
        public TreeListNode() { Nodes = new TreeListNodes(this); }

        public TreeListNode ParentNode { get; internal set; }
        public TreeListNodes Nodes { get; }
        public bool HasChildren => Nodes.Count > 0;
        public bool Expanded { get; set; }
        public bool Checked { get; set; }
        public object Tag { get; set; }
        public int Level => ParentNode == null ? 0 : ParentNode.Level + 1;
        internal TreeNode NativeNode { get; set; }
    }

    public partial class TreeListNodes : Collection<TreeListNode>
    {
        private readonly TreeListNode owner;

        public TreeListNodes(TreeListNode owner) { this.owner = owner; }

        protected override void InsertItem(int index, TreeListNode item)
        {
            base.InsertItem(index, item);
            item.ParentNode = owner;
        }
    }
}

namespace DevExpress.XtraTreeList
{
    public enum HitInfoType { None, Cell, Column, Button, RowIndicator, Empty }

    /// <summary>What lies under a point of the tree list.</summary>
    public partial class TreeListHitInfo
    {
        public HitInfoType HitInfoType { get; set; }
        public TreeListNode Node { get; set; }
        public TreeListColumn Column { get; set; }
        public Point MousePoint { get; set; }
        public bool InRowCell => HitInfoType == HitInfoType.Cell;
    }

    /// <summary>A tree of nodes with columns, shown in a Windows Forms TreeView.</summary>
    public partial class TreeList : UserControl
    {
        private readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        private TreeListNode focusedNode;

        public TreeList()
        {
            Controls.Add(tree);
            tree.AfterSelect += (s, e) => FocusedNode = e.Node?.Tag as TreeListNode;
        }

        public TreeListNodes Nodes { get; } = new TreeListNodes(null);
        public TreeListColumnCollection Columns { get; } = new TreeListColumnCollection();
        /// <summary>
        /// DevExpress filters the shown nodes by ActiveFilterString and builds nodes from
        /// DataSource. This stub only stores both, and RefreshDataSource shows Nodes alone.
        /// </summary>
        public string ActiveFilterString { get; set; }
        public object DataSource { get; set; }

        public event EventHandler FocusedNodeChanged;

        public TreeListNode FocusedNode
        {
            get => focusedNode;
            set
            {
                if (focusedNode == value) return;
                focusedNode = value;
                if (value?.NativeNode != null) tree.SelectedNode = value.NativeNode;
                FocusedNodeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public TreeListColumn FocusedColumn { get; set; }

        /// <summary>Rebuilds the displayed tree from Nodes.</summary>
        public void RefreshDataSource()
        {
            tree.BeginUpdate();
            try
            {
                tree.Nodes.Clear();
                void Add(TreeNodeCollection target, TreeListNode node)
                {
                    // Only the text of the node's Tag shows, with no columns, unlike the
                    // DevExpress tree list, which shows a cell for each visible column.
                    var native = new TreeNode(Convert.ToString(node.Tag)) { Tag = node };
                    node.NativeNode = native;
                    target.Add(native);
                    foreach (var child in node.Nodes) Add(native.Nodes, child);
                    if (node.Expanded) native.Expand();
                }
                foreach (var node in Nodes) Add(tree.Nodes, node);
            }
            finally { tree.EndUpdate(); }
        }

        public TreeListHitInfo CalcHitInfo(Point point)
        {
            var native = tree.GetNodeAt(point);
            return new TreeListHitInfo
            {
                MousePoint = point,
                Node = native?.Tag as TreeListNode,
                Column = FocusedColumn ?? Columns.FirstOrDefault(),
                HitInfoType = native != null ? HitInfoType.Cell : HitInfoType.Empty,
            };
        }

        public void ExpandAll() { tree.ExpandAll(); }

        public void CollapseAll() { tree.CollapseAll(); }
    }
}
