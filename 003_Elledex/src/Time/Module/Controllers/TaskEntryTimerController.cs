/*
 * Mirrors the timer actions of the TaskTimerController in the master frame as TimerStart and
 * TimerPause buttons on task entry list views. After the frame's controllers are activated, it
 * subscribes to the Changed events of those master actions. It then copies their caption, image
 * and active state onto its own actions. Executing a local action just runs the master one, and
 * does nothing while no master controller was found.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Xpo;
using DevExpress.ExpressApp.Actions;
using DevExpress.Xpo;
using System;
using DevExpress.ExpressApp.Updating;
using DevExpress.Data.Filtering;
namespace Elledex.Time.Module.Controllers;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.BusinessObjects.Config;

// Vermerk: steuert in "TaskTimerController" den Status vom Timer in diesem Controller hier linke Seite in Menü einblenden
public class TaskEntryTimerController : BusinessObjectListViewController<TaskEntry>
{
	private SimpleAction TimerPause;
	private SimpleAction TimerStart;
	
	public TaskEntryTimerController()
	{
		try
		{
			this.TimerStart = new SimpleAction(this, this.GetActionID("TimerStart"), "Edit")
			{
				Caption = "Timer"
			};
			this.TimerStart.ImageName = "Timer_Start";
			this.TimerStart.Execute += this.TimerStart_Execute;

			this.TimerPause = new SimpleAction(this, this.GetActionID("TimerPause"), "Edit")
			{
				Caption = "Timer pausieren"
			};
			this.TimerPause.ImageName = "Timer_Pause";
			// The pause button starts hidden until the master's pause action reports a change that
			// activates it.
			this.TimerPause.Active.SetItemValue(string.Empty, false);
			this.TimerPause.Execute += this.TimerPause_Execute;
		}
		catch
		{
		}
	}
	
	protected override void OnActivated()
	{
		base.OnActivated();
		this.SetActive<TimeModule>();
	}
	private TaskTimerController maincontroller;
	/// <summary>
	/// Runs after all controllers of the frame are activated, so the master frame's
	/// TaskTimerController can be looked up. A failure in the lookup is passed to Save and leaves
	/// the buttons unlinked.
	/// </summary>
	protected override void OnViewControllersActivated()
	{
		base.OnViewControllersActivated();
		if (!this.SetActive<TimeModule>()) { return; }

		try
		{
			maincontroller = this.Frame.GetMasterFrame().GetController<TaskTimerController>();
			if (maincontroller != null)
			{
				maincontroller.TimerStart.Changed += this.TimerStart_Changed;
				maincontroller.TimerPause.Changed += this.TimerPause_Changed;
			}
		}
		catch (Exception ex)
		{
		    ex.Save("", false, false);
		}
	}

	private void TimerPause_Changed(object sender, ActionChangedEventArgs e)
	{
		TimerPause.Caption = maincontroller.TimerPause.Caption;
		TimerPause.ImageName = maincontroller.TimerPause.ImageName;
		// Uses the same key as the constructor, so this value replaces the initial hidden state.
		// The cast reads the combined result of the master's Active list.
		TimerPause.Active.SetItemValue(string.Empty, (bool)maincontroller.TimerPause.Active);
	}

	private void TimerStart_Changed(object sender, ActionChangedEventArgs e)
	{
		TimerStart.Caption = maincontroller.TimerStart.Caption;
		TimerStart.ImageName = maincontroller.TimerStart.ImageName;
		TimerStart.Active.SetItemValue(string.Empty, (bool)maincontroller.TimerStart.Active);
	}

	private void TimerPause_Execute(object sender, SimpleActionExecuteEventArgs e)
	{
		maincontroller?.TimerPause.DoExecute();
	}

	private void TimerStart_Execute(object sender, SimpleActionExecuteEventArgs e)
	{
		maincontroller?.TimerStart.DoExecute();
	}


}
