/*
 * Adds an edit action to task entry list views that strips the formatting from the text of the
 * selected entries.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers;

public class TaskEntryResetTextFormatController : BusinessObjectListViewController<TaskEntry>
{
	public TaskEntryResetTextFormatController() : base()
	{
		this.ResetTextFormat = new SimpleAction(this, this.GetType().Name + ".ResetTextFormat", PredefinedCategory.Edit)
		{
			Caption = "Textformatierung zurücksetzen",
			ImageName = "Reset",
			SelectionDependencyType = SelectionDependencyType.RequireMultipleObjects
		};
		ResetTextFormat.Execute += ResetTextFormat_Execute;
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

	public SimpleAction? ResetTextFormat;
	private void ResetTextFormat_Execute(object sender, SimpleActionExecuteEventArgs e)
	{
		foreach (var entry in base.SelectedObjects)
		{
			// Converting to plain text and back to HTML keeps the words but drops the existing
			// markup. Nothing is committed here, so the change stays in the view's object space.
			entry.Text = entry.Text.ToClearText().ToHtml();
		}
	}
}
