using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers;

/// <summary>
/// Marks or unmarks several selected entries at once through one choice action with two items.
/// </summary>
public class TaskEntryMarkEntriesController : BusinessObjectListViewController<TaskEntry>
{
	private SingleChoiceAction? MarkEntriesParent;
	private ChoiceActionItem? MarkEntries;
	private ChoiceActionItem? UnmarkEntries;

	public TaskEntryMarkEntriesController() : base()
	{
		MarkEntriesParent = new SingleChoiceAction(this, this.GetActionID(nameof(MarkEntriesParent)), PredefinedCategory.FilterCriteria)
		{
			Caption = "Einträge markieren",
			ImageName = "SelectAll",
			SelectionDependencyType = SelectionDependencyType.RequireMultipleObjects,
			ItemType = SingleChoiceActionItemType.ItemIsOperation,
		};
		MarkEntriesParent.Execute += MarkEntriesParent_Execute;

		MarkEntries = new ChoiceActionItem(MarkEntriesParent.Caption)
		{
			ImageName = "HighImportance"
		};
		UnmarkEntries = new ChoiceActionItem("Einträge nicht mehr markieren")
		{
			ImageName = "LowImportance"
		};
		MarkEntriesParent.Items.Add(MarkEntries);
		MarkEntriesParent.Items.Add(UnmarkEntries);
	}

	private void MarkEntriesParent_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
	{
		// Any item other than UnmarkEntries, including a null choice, counts as marking.
		if (e.SelectedChoiceActionItem == UnmarkEntries)
			UnmarkEntries_Execute(sender, e);
		else
			MarkEntries_Execute(sender, e);
	}

	protected override void OnActivated()
	{
		base.OnActivated();
	}

	protected override void OnViewControlsCreated()
	{
		base.OnViewControlsCreated();
	}

	protected override void OnDeactivated()
	{
		base.OnDeactivated();
	}

	private void MarkEntries_Execute(object sender, SimpleActionExecuteEventArgs e)
	{
		base.SelectedObjects.ForEach(x => x.IsMarked = true);
		// Inside a parent task the change stays uncommitted and is saved with the parent task.
		if (View.GetParentTask().IsNull())
		{
			//nur committen, wenn kein ParentTask vorhanden, sonst gehen erstmal die Buttons
			//entfernen aus den Bookmarks weg (aufgrund der übergeordneten Folder-Strukur) 
			//und es dauert etwas
			ObjectSpace.CommitChanges();
			View.Refresh();
		}
	}

	private void UnmarkEntries_Execute(object sender, SimpleActionExecuteEventArgs e)
	{
		base.SelectedObjects.ForEach(x => x.IsMarked = false);
		// Same as for marking: the commit happens only when there is no parent task.
		if (View.GetParentTask().IsNull())
		{
			//nur committen, wenn kein ParentTask vorhanden, sonst gehen erstmal die Buttons
			//entfernen aus den Bookmarks weg (aufgrund der übergeordneten Folder-Strukur) 
			//und es dauert etwas
			ObjectSpace.CommitChanges();
			View.Refresh();
		}
	}
}
