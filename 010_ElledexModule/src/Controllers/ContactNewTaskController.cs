using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers;

/// <summary>
/// "Neuer Vorgang" for the current contact: a new task for the contact in its own object space,
/// shown in place of the current view. Others attach to ContactNewTask.Executed and find the
/// new task view in ShowViewParameters.CreatedView.
/// </summary>
public class ContactNewTaskController : BusinessObjectViewController<Contact>
{
    public SimpleAction ContactNewTask;

    public ContactNewTaskController()
    {
        ContactNewTask = new SimpleAction(this, this.GetActionID(nameof(ContactNewTask)), PredefinedCategory.ObjectsCreation)
        {
            Caption = "Neuer Vorgang",
            ImageName = "BO_Task",
            SelectionDependencyType = SelectionDependencyType.RequireSingleObject
        };
        ContactNewTask.Execute += ContactNewTask_Execute;
    }

    private void ContactNewTask_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        // Unsaved changes of the contact are saved first, so the task refers to the stored state.
        if (View is DetailView)
        {
            ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, Frame);
        }

        var os = Application.CreateObjectSpace(typeof(Task));
        var task = os.CreateObject<Task>();
        task.Contact = os.GetObject(CurrentObject);
        e.ShowViewParameters.CreatedView = Application.CreateDetailView(os, task);
    }
}
