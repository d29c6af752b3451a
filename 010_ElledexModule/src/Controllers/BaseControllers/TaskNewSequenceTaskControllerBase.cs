/*
 * Offers a "Folgevorgang" choice action on a Task detail view with two paths: creating a follow-up
 * task cloned from the current one, or linking an existing task as its follow-up. Creating picks
 * entries to copy (selected first, else filtered), asks the derived class to confirm, and clones
 * the task and entries into a fresh object space. It then adds a back-link entry and opens the
 * clone in a new detail view. Linking shows a modal task lookup and, on accept, gives the chosen
 * task the current staple ID and adds link entries to both tasks. Derived controllers supply the
 * confirmation prompt and the filtered entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Helpers;

namespace Elledex.Module.Controllers.BaseControllers;
// For more typical usage scenarios, be sure to check out https://docs.devexpress.com/eXpressAppFramework/DevExpress.ExpressApp.ViewController.

/// <summary>
/// Base-Controller fuer NewSequenceTaskController (Eigene funktionen)
/// </summary>
public abstract class TaskNewSequenceTaskControllerBase : BusinessObjectDetailViewController<Task>
{
    private const string STR_MSG_1_Markiert = "Möchten Sie den markierten Eintrag in den Folgevorgang übernehmen?";
    private const string STR_MSG_Gefiltert = "Möchten Sie {0} gefilterte Einträge in den Folgevorgang übernehmen?";
    private const string STR_MSG_Markiert = "Möchten Sie {0} markierte Einträge in den Folgevorgang übernehmen?";
    public SingleChoiceAction SequenceTaskParent;
    public ChoiceActionItem NewSequenceTaskAction;
    public ChoiceActionItem AddSequenceTaskAction;

	protected abstract bool ShowUserChoiceTaskEntriesToCopy(string massage);
	protected abstract IEnumerable<TaskEntry> GetFilteredTaskEntries(ListPropertyEditor editor);

    public TaskNewSequenceTaskControllerBase()
    {
        // The action id is built from the runtime type name, so each derived controller registers
        // its own action id; the action needs exactly one selected object.
        this.SequenceTaskParent = new SingleChoiceAction(this, GetType().Name + ".NewSequenceTaskAction", PredefinedCategory.View)
        {
            Caption = "Folgevorgang",
            ImageName = "AssignTaskToTask4",
            SelectionDependencyType = SelectionDependencyType.RequireSingleObject,
            ItemType = SingleChoiceActionItemType.ItemIsOperation
        };
        this.SequenceTaskParent.Execute += SequenceTaskParent_Execute;

        this.NewSequenceTaskAction = new ChoiceActionItem(SequenceTaskParent.Caption, null)
        {
            ImageName = SequenceTaskParent.ImageName
        };

        this.AddSequenceTaskAction = new ChoiceActionItem("Folgevorgang zuordnen", null)
        {
            ImageName = "AssignTaskToTask4"
        };

        SequenceTaskParent.Items.Add(NewSequenceTaskAction);
        SequenceTaskParent.Items.Add(AddSequenceTaskAction);

    }

    private void SequenceTaskParent_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
    {
        // Any item other than AddSequenceTaskAction, including NewSequenceTaskAction, falls
        // through to creating a new follow-up task.
        if (e.SelectedChoiceActionItem == AddSequenceTaskAction)
        {
            AddSequenceTask_Executed(sender, e);
            return;
        }

        NewSequenceTask_Execute(sender, e);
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

    private void AddSequenceTask_Executed(object sender, SimpleActionExecuteEventArgs e)
    {
        try
        {
            // The lookup list gets its own object space, separate from the view's, and only the
            // four controllers added below run in it because CreateAllControllers is false.
            var os = Application.CreateObjectSpace(typeof(Task));
            var property = Application.FindListViewId(typeof(Task));
            var modelListView = (IModelListView)Application.FindModelView(property);
            // Without a model list view for Task there is nothing to show, so no dialog opens.
            if (modelListView.IsNull()) return;
            var collectionSource = Application.CreateCollectionSource(os, typeof(Task), property);
            collectionSource.Criteria.Add("StapleID",
                DevExpress.Data.Filtering.CriteriaOperator.FromLambda<Task>(x =>
                    x.StapleID == null || x.StapleID != ""));
            var dialogController = Application.CreateController<DialogController>();
            // The dialog saves nothing itself; AddSequenceTaskWork does the committing.
            dialogController.SaveOnAccept = false;
            dialogController.Accepting += AddSequenceTaskWork;
            e.ShowViewParameters.CreatedView =
                Application.CreateListView(modelListView,
                    collectionSource, true);
            e.ShowViewParameters.CreatedView.Caption = "Folgevorgang zuordnen ...";
            e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
            e.ShowViewParameters.Context = TemplateContext.LookupWindow;
            e.ShowViewParameters.CreateAllControllers = false;
            e.ShowViewParameters.Controllers.Add(Application.CreateController<FillActionContainersController>());
            e.ShowViewParameters.Controllers.Add(Application.CreateController<ListViewProcessCurrentObjectController>());
            e.ShowViewParameters.Controllers.Add(Application.CreateController<WindowTemplateController>());
            e.ShowViewParameters.Controllers.Add(dialogController);
            return;
        }
        catch (Exception ex)
        {
        }
    }

    private void AddSequenceTaskWork(object sender, DialogControllerAcceptingEventArgs e)
    {
        try
        {
            // The current task is committed first so its saved state and key are what the chosen
            // task is linked to.
            ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, Frame);
            // The accepted row can arrive as an ObjectRecord or as a Task, so the key is read from
            // whichever form it has; anything else yields Guid.Empty.
            var sourceTaskId = e.AcceptActionArgs.CurrentObject is ObjectRecord objectRecord ? (Guid)objectRecord.ObjectKeyValue :
                e.AcceptActionArgs.CurrentObject is Task task ? task.Oid : Guid.Empty;

            using var destinationOs = Application.CreateObjectSpace(typeof(Task));

            if (CurrentObject.StapleID.IsEmptyOrWhiteSpace())
            {
                ElledexIDs.SetStapleID(CurrentObject);
            }

            var sourceTask = (Task)destinationOs.GetObjectByKey(typeof(Task), sourceTaskId);

            // Here the chosen task is the destination: it takes the current staple ID and gets an
            // entry linking back to the current task.
            SetDestinationTaskProps(destinationOs, CurrentObject, sourceTask);
            // Because this async void method returns at its first await,
            // destinationOs.CommitChanges below runs before the back-link entry on the current
            // task is created.
            CreateEntryToSourceTask(sourceTask, CurrentObject.Oid);

            destinationOs.CommitChanges();
        }
        catch (Exception ex)
        {
            ex.ShowAndThrowUserFriendlyException();
        }
    }

    public ListPropertyEditor GetTaskEntriesListPropertyEditor()
        => View.GetTaskEntriesListPropertyEditorFromDetailView();

    /// <summary>
    /// Selected entries win over filtered ones, e.g. 3 selected and 10 filtered gives "3 markierte"
    /// and copies those 3; 0 selected and 10 filtered copies the 10; with neither, no prompt
    /// appears and the result is empty.
    /// </summary>
    protected IEnumerable<TaskEntry> GetTaskEntriesToCopy()
    {
		var selectedEntries = GetSelectedTaskEntries().ToArray();
		var filteredEntries = GetFilteredTaskEntries(GetTaskEntriesListPropertyEditor()).ToArray();

        var entriesToCopy = selectedEntries;
        var message = STR_MSG_1_Markiert;

		if (selectedEntries.Count() >= 1)
        {
            message = STR_MSG_Markiert.FormatWith(selectedEntries.Count());
            entriesToCopy = selectedEntries;
                }
				else if (filteredEntries.Count () >= 1)
        {
            message = STR_MSG_Gefiltert.FormatWith(filteredEntries.Count());
            entriesToCopy = filteredEntries;
				}

		// Declining the prompt returns an empty set, yet NewSequenceTask_Execute still creates the
		// follow-up task, only without copied entries.
		if ((entriesToCopy.Count()) > 0 && !ShowUserChoiceTaskEntriesToCopy(message))
        {
			return Enumerable.Empty<TaskEntry>();
		}

        // Entries failing CanCopyToOtherTask are dropped after one toast, so the result can be
        // smaller than the count shown in the prompt.
        if (entriesToCopy.Any(entry => entry.CanCopyToOtherTask() == false))
        {
            Application.ShowToastMsgOnce("Termine und Entwurfs-E-Mails können nicht kopiert / dupliziert werden. Diese Einträge werden übersprungen");
            entriesToCopy = entriesToCopy.Where(entry => entry.CanCopyToOtherTask() == true).ToArray();
		}

        return entriesToCopy;
    }

    private void NewSequenceTask_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
		var entriesToCopy = GetTaskEntriesToCopy();

		// Unsaved entries cause a conflict-checked commit of the view's object space before the
		// clone's separate object space is created.
		if (entriesToCopy.Any(x => x.IsNewObject))
        {
			ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, Frame);
		}

		var os = Application.CreateObjectSpace(typeof(Task));
        var clonedTask = CloneTask(os, CurrentObject, entriesToCopy);

        e.ShowViewParameters.CreatedView = Application.CreateDetailView(os, clonedTask);
    }

    private Task CloneTask(IObjectSpace os, Task sourceTask, IEnumerable<TaskEntry> entriesToCopy)
    {
        // The staple ID is ensured on the source before cloning, so source and clone share the
        // same non-empty ID.
        if (sourceTask.StapleID.IsEmptyOrWhiteSpace())
        {
            ElledexIDs.SetStapleID(sourceTask);
        }

        var clonedTask = (Task) new Cloner().CloneTo(os.GetObject(CurrentObject), typeof(Task));
        
        SetDestinationTaskProps(os, sourceTask, clonedTask, true);

        foreach (TaskEntry entry in entriesToCopy)
        {
            var cloned = entry.GetTaskEntryClone(os, clonedTask, true);
            clonedTask.Entries.Add(cloned);
        }

        // The clone receives CreateEntryToSourceTask together with the current task's key and
        // ticket number.
        clonedTask.SetNewTaskSequenceEntryAction(CreateEntryToSourceTask, CurrentObject.Oid, sourceTask.TicketNumber);

        return clonedTask;
    }

    /// <summary>
    /// Copies the staple ID, resets start and due dates to now when setDates is set, and adds a
    /// Task-type entry to the destination whose TaskLink points at the source. Every object is
    /// mapped into os with GetObject, so the new entry lives only in that object space.
    /// </summary>
    private static void SetDestinationTaskProps(IObjectSpace os, Task sourceTask, Task clonedTask, bool setDates = false)
    {
        clonedTask.StapleID = sourceTask.StapleID;

        if (setDates)
        {
            clonedTask.StartDate = DateTime.Now;
            clonedTask.DueDate = DateTime.Now;
        }

        var entry = os.CreateObject<TaskEntry>();
        entry.Contact = os.GetObject(sourceTask.Contact);
        entry.TaskLink = os.GetObject(sourceTask);
        entry.Task = os.GetObject(clonedTask);
        entry.Type = EntryType.Task;
        entry.Text = "Dies ist ein Folgevorgang".ToHtml();
        clonedTask.Entries.Add(entry);
    }

    /// <summary>
    /// Adds a "Folgevorgang erstellt" entry to the source task that links to newTask. With a view
    /// object space, it waits 500 ms, loads the source by key there and commits. Without one, it
    /// works in newTask's XPO Session and commits nothing, since os is null. Errors are recorded
    /// with ex.Save and never reach the caller.
    /// </summary>
    private async void CreateEntryToSourceTask(Task newTask, Guid sourceTaskOid)
    {
        try
        {
            var os = ObjectSpace;
            Task sourceTask = null;
            TaskEntry entry = null;

            if (os.IsNotNull())
            {
                await System.Threading.Tasks.Task.Delay(500);
                sourceTask = os.GetObjectByKey<Task>(sourceTaskOid);
                entry = os.CreateObject<TaskEntry>();
                entry.Contact = os.GetObject(sourceTask?.Contact);
                entry.TaskLink = os.GetObject(newTask);
                entry.Task = os.GetObject(sourceTask);
            }
            else
            {
                sourceTask = newTask.Session.GetObjectByKey<Task>(sourceTaskOid);
                entry = new TaskEntry(newTask.Session);
                entry.Contact = sourceTask?.Contact;
                entry.TaskLink = newTask;
                entry.Task = sourceTask;
            }

            entry.Type = EntryType.Task;
            entry.Text = "Folgevorgang erstellt".ToHtml();
            sourceTask.Entries.Add(entry);
            os?.CommitChanges();
        }
        catch (Exception ex)
        {
            ex.Save();
        }
    }

    private IEnumerable<TaskEntry> GetSelectedTaskEntries()
    {
        // Without a task-entries list editor in the detail view, no entries count as selected.
        var editor = GetTaskEntriesListPropertyEditor();

        if (editor == null)
        {
            return Enumerable.Empty<TaskEntry>();
        }

        return editor.ListView.SelectedObjects.Cast<TaskEntry>().Select(item => item, true).ToArray();

    }
}
