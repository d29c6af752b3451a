/*
 * Limits the shared task entry creation behaviour of TaskEntryNewControllerBase to task entry list
 * views nested inside another view. The lifecycle overrides only call the base.
 */
using DevExpress.ExpressApp;
using DevExpress.Persistent.BaseImpl;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers;

public class TaskEntryNewController : TaskEntryNewControllerBase<ListView, TaskEntry>
{
	public TaskEntryNewController() : base()
	{
		TargetViewNesting = Nesting.Nested;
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
}
