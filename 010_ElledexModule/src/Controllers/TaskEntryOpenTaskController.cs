/*
 * Adds a link-category action to root task entry list views that opens the task of the current
 * entry in a detail view.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers;

public class TaskEntryOpenTaskController : BusinessObjectListViewController<TaskEntry>
{
	private SimpleAction? OpenTask;

	public TaskEntryOpenTaskController() : base()
	{
		TargetViewNesting = Nesting.Root;
		// The action ID is built from the runtime type name, so each subclass registers its own
		// ID.
		OpenTask = new SimpleAction(this, this.GetType().Name + ".OpenTask", PredefinedCategory.Link)
		{
			Caption = "Vorgang öffnen",
			ImageName = "Task"
		};
		OpenTask.Execute += OpenTask_Execute;
	}

	protected override void OnViewControlsCreated()
	{
		base.OnViewControlsCreated();
	}

	protected override void OnActivated()
	{
		base.OnActivated();
	}

	protected override void OnDeactivated()
	{
		base.OnDeactivated();
	}

	private void OpenTask_Execute(object sender, SimpleActionExecuteEventArgs e)
	{
		// When no entry is current, null is passed on to the extension as the object to show.
		Application.CreateDetailView(CurrentObject?.Task, e);
	}
}
