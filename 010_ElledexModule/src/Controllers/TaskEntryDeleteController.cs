/*
 * Extends the standard XAF delete action for task entries by removing the records tied to the
 * selected entries, then calling a hook for subclasses. The handler is attached to the Delete
 * action of the frame's DeleteObjectsViewController on activation and detached on deactivation.
 * For task-type entries with a link, it deletes the matching entry in the linked task and clears
 * StapleID on either task once no other link entries remain. For appointment entries it deletes
 * the appointment. For entries with an email draft it asks before deleting the drafts. Each
 * removal runs in its own object space and is followed by a conflict-checked commit of the view's
 * object space.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Utils;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elledex.Module.Controllers;

public abstract class TaskEntryDeleteController : BusinessObjectViewController<TaskEntry>
{
	public TaskEntryDeleteController()
	{
		TargetObjectType = typeof(TaskEntry);
	}

	protected override void OnActivated()
	{
		base.OnActivated();
		// The action belongs to another controller, and this controller only subscribes to its
		// Execute event without replacing it.
		this.DeleteAction = base.Frame.GetController<DeleteObjectsViewController>()?.DeleteAction;
		DeleteAction.Execute += DeleteAction_Execute;
	}

	protected override void OnDeactivated()
	{
		base.OnDeactivated();
		this.DeleteAction.Execute -= DeleteAction_Execute;
	}

	protected override void OnViewControlsCreated()
	{
		base.OnViewControlsCreated();
	}

	private void DeleteAction_Execute(object sender, ActionBaseEventArgs e)
	{
		// The cast assumes the event comes from a SimpleAction, and the selected objects are
		// copied into a list before any related record is removed.
		var entries = ((SimpleActionExecuteEventArgs)e).SelectedObjects.Cast<TaskEntry>().ToList();
		DeleteTaskEntries(entries);
	}

	public SimpleAction DeleteAction;

		/// <summary>
		/// Subclasses supply this hook, and it runs as the last step of DeleteTaskEntries with the
		/// same entries and flag.
		/// </summary>
		public abstract void DeleteActionExecuteAdditionalCheck(List<TaskEntry> entries, bool askAlwaysDelete);

		/// <summary>
		/// löscht die TaskEntry.
		/// Löscht auch die Verknüpfung / Folgevorgang, wenn EntryType.Task!
		/// Fragt beim Löschen von Entwürfen an, ob diese auch gelöscht werden sollen.
		/// </summary>
		public bool DeleteTaskEntries(List<TaskEntry> entries, bool askAlwaysDelete = false)
	{
		// Only task-type entries that carry a link to another task are collected for unlinking.
		var listTaskLink = entries.Where(x => x.TaskLink.IsNotNull() && x.Type == EntryType.Task).ToList();

		// The task is taken from the first entry, so an empty list throws here. If that entry has
		// no Task, the parent task of the view is used, and if that is missing too, nothing is
		// removed and false is returned.
		Task? currentTask = entries.First().Task;
		if (currentTask == null)
		{
			currentTask = base.View.GetParentTask();
		}
		if (currentTask == null)
		{
			Application.ShowToastMsg("Löschen derzeit nicht möglich!");
			return false;
		}

		//TaskLink löschen
		bool exceptionDelTaskLink = false;
		foreach (var entry in listTaskLink)
		{
			try
			{
				using (var os = Application.CreateObjectSpace(typeof(BusinessObjects.Task)))
				{
					//Löschen in Task einfügen, der geändert wird, nicht im Current-Task
					var freePanzel = os.GetObject<Task>(entry.TaskLink);
					// In the linked task, the matching entry is the task-type entry whose link
					// points back to the current task. If none is found, the flag is set and a
					// notice is shown after the loop.
					var entryToDelete = freePanzel.Entries.FirstOrDefault(x => x.TaskLink.IsNotNull() && x.Type == EntryType.Task && x.TaskLink.Oid == currentTask.Oid);
					if (entryToDelete != null)
					{
						entryToDelete.Delete();

						//Prüfung, ob noch Folgevorgangs-TaskEntries vorhanden.
						//Wenn nicht mehr vorhanden, StapleID löschen
						if (!freePanzel.Entries.Any(x => x.TaskLink.IsNotNull() && x.Type == EntryType.Task && x.Oid != entryToDelete.Oid))
						{
							freePanzel.StapleID = null;
						}

						os.CommitChanges();
						//Prüfung, ob noch Folgevorgangs-TaskEntries vorhanden:
						//Wenn nicht mehr vorhanden, StapleID löschen
						if (!currentTask.Entries.Any(x => x.TaskLink.IsNotNull() && x.Type == EntryType.Task && x.Oid != entry.Oid))
						{
							currentTask.StapleID = null;
						}

						// The current task was changed in the view's object space, so that space
						// is committed separately, after the linked task's own space.
						base.ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, base.Frame);
					}
					else
						exceptionDelTaskLink = true;
				}
			}
			catch (Exception ex)
			{
				ex.ShowAndThrowUserFriendlyException("Es gab ein Problem beim Löschen des Folgevorgang-Links. Bitte löschen Sie diesen manuell aus dem Folgevorgang, wenn erforderlich.");
			}
		}
		//TaskLink konnte nicht gefunden, aber zwingend gelöscht werden
		if (exceptionDelTaskLink == true)
		{
			Application.ShowToastMsg($"Im Zielvorgang konnte kein Eintrag gefunden werden.{Environment.NewLine}Dieser verbleibt in der Folgevorgangskette!", InformationType.Info);
		}

		//Termin löschen
		foreach (var entry in entries.Where(x => x.Appointment.IsNotNull() && x.Type == EntryType.Appointment).ToList())
		{
			try
			{
				using (var os = Application.CreateObjectSpace(typeof(BusinessObjects.Appointment)))
				{
					// The appointment is loaded into the fresh object space, so it is deleted and
					// committed there, independently of the view's object space.
					var appointment = os.GetObject<Appointment>(entry.Appointment);
					if (appointment != null)
					{
						appointment.Delete();
						os.CommitChanges();
						base.ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, base.Frame);
					}
				}
			}
			catch (Exception ex)
			{
				ex.ShowAndThrowUserFriendlyException("Es gab ein Problem beim Löschen von einem Termin / Zeitnachweis. Bitte löschen Sie diesen manuell aus der Terminübersicht, wenn erforderlich.");
			}
		}

		//E-Mail-Docs löschen
		var listTaskEntriesEMailDrafts = entries.Where(x => x.EmailDraftDocument.IsNotNull()).ToList();
		if (listTaskEntriesEMailDrafts.Any())
		{
			// askAlwaysDelete only changes the wording of the question and is passed on to the
			// hook.
			string question = askAlwaysDelete ? "Soll(en) die Entwürf(e) AUCH gelöscht werden?" : "Soll(en) die Entwürf(e) gelöscht werden?";
			// The deletion is wrapped in a callback handed to the OK/Cancel popup instead of being
			// run directly.
			Action actionDelete = () =>
			{
				foreach (var entry in listTaskEntriesEMailDrafts)
				{
					try
					{
						using var os = Application.CreateObjectSpace(typeof(BusinessObjects.EmailDraftDocument));
						var ed = os.GetObject<EmailDraftDocument>(entry.EmailDraftDocument);
						if (ed != null)
						{
							//Master des TaskEntry muss nullen
							entry.EmailDraftDocument = null;
							// The cleared reference is committed before the draft is deleted, so
							// the entry no longer points to the draft when the draft is removed.
							base.ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, base.Frame);

							//EmailDraftDocument löschen
							ed.Delete();
							os.CommitChanges();
							base.ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, base.Frame);
						}
					}
					catch (Exception ex) when (ex.IsForeignKeyException())
					{
						ex.Save();   //hier nicht ShowAndThrowUserFriendlyException sondern noch weiter machen
					}
				}
			};
			Application.ShowInputPopupOKORCancel(actionDelete, null, caption: question, title: "Entwürfe löschen");
		}

		// The hook is called right after the popup is requested, not from inside the deletion
		// callback.
		DeleteActionExecuteAdditionalCheck(entries, askAlwaysDelete);

		return true;
	}

}
