/*
 * Inserts text templates into task entries in nested list views. With an entry selected, the
 * template text is appended to that entry. Otherwise a new entry holding the text is added to the
 * current task.
 */
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.MasterData;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp.Actions;

namespace Elledex.Module.Controllers;

public class TaskEntryTextTemplateController : TextTemplateControllerBase<ListView, TaskEntry, TextTemplate>
{
	public TaskEntryTextTemplateController() : base()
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

	public override void AddTextToObject(TextTemplateControllerBase<ListView, TaskEntry, TextTemplate>.TextTemplateBase txtToAdd, SingleChoiceActionExecuteEventArgs e)
	{
		// This object space only serves to find the current task and is disposed when the method
		// ends.
		using var os = Application.CreateObjectSpace(typeof(Task));
		var currentPanzel = View.GetCurrentTask(os);
		var currentPanzelEntry = (TaskEntry?)null;
		if (CurrentObject is not null)
		{
			currentPanzelEntry = CurrentObject;
			// The selected entry's own task replaces the one found through the view.
			currentPanzel = (Task?)currentPanzelEntry.Task;
		}
		// If there is no task, nothing is added.
		if (currentPanzel is not null)
		{
			if (currentPanzelEntry.IsNotNull())
			{
				currentPanzelEntry.Text += txtToAdd.Text.ToHtml();
				currentPanzelEntry.TemplateIdTextTemplate = txtToAdd.TemplateId;
				return;
			}
			else
			{
				// The task is reloaded into the view's object space, so the new entry and the task
				// share one space. The new entry takes the task's contact, and nothing is
				// committed here.
				var viewPanzel = View.ObjectSpace.GetObject(currentPanzel);
				currentPanzelEntry = View.ObjectSpace.CreateObject<TaskEntry>();
				currentPanzelEntry.Contact = viewPanzel.Contact;
				currentPanzelEntry.Text = txtToAdd.Text.ToHtml();
				currentPanzelEntry.TemplateIdTextTemplate = txtToAdd.TemplateId;
				viewPanzel.Entries.Add(currentPanzelEntry);
			}
		}
	}
}
