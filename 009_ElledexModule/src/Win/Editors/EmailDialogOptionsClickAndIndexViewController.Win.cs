/*
 * Lets a tree list of FileSelection objects be ticked by clicking, and numbers the ticked entries
 * in the order they were ticked. The controller hooks the TreeListEditor's click and double-click
 * events on activation and unhooks them on deactivation. Both handlers hit-test the mouse position
 * and hand the result to CheckMouseClick, which toggles leaf nodes only. A double click also
 * accepts the master frame's dialog. DateTimePropertyEditor makes DateTime values show and edit
 * both date and time.
 */
using System;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.TreeListEditors.Win;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Editors;

public class EmailDialogOptionsClickAndIndexViewControllerWin : ViewController<ListView>
{
	/// <summary>
	/// Next number to hand out. It starts at 1, only grows while the controller lives, and is never
	/// reused when an entry is unticked. So ticking A, ticking B, unticking A and then ticking C
	/// leaves B at 2 and C at 3.
	/// </summary>
	private int index = 1;
	private TreeListEditor treeListEditor;
	protected override void OnActivated()
	{
		base.OnActivated();
		treeListEditor = View.Editor as TreeListEditor;

		if (treeListEditor is not null)
		{
			treeListEditor.TreeListMouseClick += TreeListEditor_TreeListMouseClick;
			treeListEditor.TreeListDoubleClick += TreeListEditor_TreeListDoubleClick;
		}
	}
	protected override void OnDeactivated()
	{
		treeListEditor = View.Editor as TreeListEditor;
		if (treeListEditor is not null)
		{
			treeListEditor.TreeListMouseClick -= TreeListEditor_TreeListMouseClick;
			treeListEditor.TreeListDoubleClick -= TreeListEditor_TreeListDoubleClick;
		}
		base.OnDeactivated();
	}
	private void TreeListEditor_TreeListDoubleClick(object sender, TreeListDoubleClickEventArgs e)
	{
		var treeEditor = sender as TreeListEditor;
		if (e.DoubleClickEventArgs is System.Windows.Forms.MouseEventArgs mouseEventArgs)
		{
			var hitInfo = treeEditor.TreeList.CalcHitInfo(new System.Drawing.Point(mouseEventArgs.X, mouseEventArgs.Y));
			// Passing true lets a double click on any column toggle the node, not only a click on
			// the IsSelected column.
			CheckMouseClick(treeEditor, hitInfo, true);
		}
		// Any failure while accepting the dialog is swallowed, so the double click still
		// completes.
		try{Frame.GetMasterFrame().GetController<DialogController>()?.AcceptAction.DoExecute();}catch{}
		// Keeps the list editor from running its own selected-item processing after the dialog has
		// been accepted.
		e.AllowProcessSelectedItem = false;
	}
	private void TreeListEditor_TreeListMouseClick(object sender, TreeListMouseClickEventArgs e)
	{
		var treeEditor = sender as TreeListEditor;
		var hInfo = treeEditor?.TreeList.CalcHitInfo(e.MouseClickEventArgs.Location);
		CheckMouseClick(treeEditor, hInfo);
	}
	private void CheckMouseClick(TreeListEditor treeList, DevExpress.XtraTreeList.TreeListHitInfo hInfo, bool ignoreFocusedColumn = false)
	{
		if (hInfo is null || treeList is null) return;
		try
		{
			// Nodes with children are never toggled; only leaves carry a selection.
			if (hInfo.Node.IsNull() || hInfo.Node.HasChildren) return;

			var focusedObject = treeList.FocusedObject as FileSelection;
			var isSelectedMember = ObjectSpace.TypesInfo.FindTypeInfo(focusedObject.GetType()).FindMember(nameof(FileSelection.IsSelected));

			// Here | binds tighter than &&, so ignoreFocusedColumn relaxes only the column test,
			// while the null and child-count checks still apply.
			if (focusedObject is not null && focusedObject.Children is not null && focusedObject.Children.Count is 0 && hInfo.Column.FieldName is nameof(FileSelection.IsSelected) | ignoreFocusedColumn)
			{
				focusedObject.IsSelected = !focusedObject.IsSelected;
				if (focusedObject.IsSelected)
				{
					focusedObject.Index = index;
					index++;
				}
				else focusedObject.Index = 0;
			}
		}catch{}
	}
}


/// <summary>
/// Registered for DateTime under this alias, but not as the default editor.
/// </summary>
[PropertyEditor(typeof(DateTime), "DateTimePropertyEditor", false)]
public class DateTimePropertyEditor : DatePropertyEditor
{
	public DateTimePropertyEditor(Type objectType, IModelMemberViewItem model) : base(objectType, model) { }
	protected override void SetupRepositoryItem(RepositoryItem item)
	{
		base.SetupRepositoryItem(item);
		if (item is RepositoryItemDateEdit repositoryItemDateEdit)
		{
			repositoryItemDateEdit.UseMaskAsDisplayFormat = true;
			repositoryItemDateEdit.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTimeAdvancingCaret;
			// The "g" mask shows the short date with the short time, and "t" below limits the
			// calendar's time part to the short time.
			repositoryItemDateEdit.Mask.EditMask = "g";
			repositoryItemDateEdit.CalendarTimeEditing = DefaultBoolean.True;
			repositoryItemDateEdit.CalendarTimeProperties.Mask.EditMask = "t";
			repositoryItemDateEdit.CalendarTimeProperties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTimeAdvancingCaret;
			repositoryItemDateEdit.CalendarTimeProperties.Mask.UseMaskAsDisplayFormat = true;
			repositoryItemDateEdit.Mask.UseMaskAsDisplayFormat = true;
		}
	}
}
