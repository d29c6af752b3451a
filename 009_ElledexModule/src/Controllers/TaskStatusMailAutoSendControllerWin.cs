/*
 * Sends Outlook status mails for a task automatically when its detail view closes. On activation
 * the controller turns itself off if status mails are disabled in the global configuration or the
 * expected Outlook is not installed. Otherwise it hooks the view's Closed event and the three
 * actions' Execute events. On close, each action that is enabled for the saved task is run in a
 * fixed order, and each handler sends one kind of status mail for the current task. The three
 * actions share the "Statusmail" category and differ only in their target criteria and mail type.
 */
namespace Elledex.Module.Controllers;

using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;

using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win;

using Mapi = Elledex.Mapi;

public class TaskStatusMailAutoSendControllerWin : Elledex.Module.Controllers.BaseControllers.BusinessObjectDetailViewController<Task>
{
    private readonly DevExpress.ExpressApp.Actions.SimpleAction TaskAutoSendStatusMailCompleted;
    private readonly DevExpress.ExpressApp.Actions.SimpleAction TaskAutoSendStatusMailUserChanged;
    private readonly DevExpress.ExpressApp.Actions.SimpleAction TaskAutoSendStatusMailModified;

    public TaskStatusMailAutoSendControllerWin()
    {
        // Targets tasks that may get a "modified" mail, except when a "completed" mail is also
        // possible and the creator is the assigned user. This action is the only one with a
        // confirmation message, so it is the only one that asks before sending.
        this.TaskAutoSendStatusMailModified = new SimpleAction(this, "TaskAutoSendStatusMailModified", "Statusmail")
        {
            SelectionDependencyType = SelectionDependencyType.RequireSingleObject,
            TargetObjectType = typeof(Task),
            TargetObjectsCriteria = CriteriaOperator.FromLambda<Task>(x => x.CanAutoSendStatusMailModified && !(x.CanAutoSendStatusMailCompleted && x.IsCreatorAssignedUser)).ToString(),
            TargetViewType = ViewType.DetailView,
            ConfirmationMessage = "Zuständige Person über Änderungen informieren?"
        };
        this.TaskAutoSendStatusMailUserChanged = new SimpleAction(this, "TaskAutoSendStatusMailUserChanged", "Statusmail")
        {
            SelectionDependencyType = SelectionDependencyType.RequireSingleObject,
            TargetObjectType = typeof(Task),
            TargetObjectsCriteria = CriteriaOperator.FromLambda<Task>(x => x.CanAutoSendStatusMailUserChanged).ToString(),
            TargetViewType = ViewType.DetailView
        };
        this.TaskAutoSendStatusMailCompleted = new SimpleAction(this, "TaskAutoSendStatusMailCompleted", "Statusmail")
        {
            SelectionDependencyType = SelectionDependencyType.RequireSingleObject,
            TargetObjectType = typeof(Task),
            TargetObjectsCriteria = CriteriaOperator.FromLambda<Task>(x => x.CanAutoSendStatusMailCompleted).ToString(),
            TargetViewType = ViewType.DetailView
        };
    }
    /// <summary>
    /// Deactivation goes through Active with a separate key per reason, so the Active list shows
    /// why the controller is off.
    /// </summary>
    protected override void OnActivated()
    {
        base.OnActivated();
        try
        {
            var LocActivePostfixID = "";
            var mailConfigActive = false;
            // A failure while reading the configuration is swallowed and leaves mailConfigActive
            // false, which deactivates the controller just like a disabled setting.
            try
            {
                mailConfigActive = GlobalConfig.Instance.SendStatusMails;
            }
            catch { }

            if (!mailConfigActive)
            {
                LocActivePostfixID = nameof(TaskStatusMailAutoSendControllerWin) + ".Active";
            }
            else if (!Mapi.OutlookExtensions.CheckIsCorrectOutlookInstalled())
            {
                LocActivePostfixID = "NoOutlook";
            }

            // An empty key means both checks passed. Only then are the Closed and Execute handlers
            // attached, because the early return skips them.
            if (LocActivePostfixID.IsEmpty())
            {
                View.Closed += View_Closed;
            }
            else
            {
                Active.SetItemValue(LocActivePostfixID, false);
                return;
            }

            this.TaskAutoSendStatusMailModified.Execute += TaskAutoSendStatusMailModified_Execute;
            this.TaskAutoSendStatusMailUserChanged.Execute += this.TaskAutoSendStatusMailUserChanged_Execute;
            this.TaskAutoSendStatusMailCompleted.Execute += this.TaskAutoSendStatusMailCompleted_Execute;
        }
        catch (Exception ex)
        {
            // Any other exception during activation is handed to the Save extension instead of
            // breaking the view.
            ex.Save();
        }
    }

    /// <summary>
    /// Detaching is unconditional; removing a handler that was never attached, as after an early
    /// deactivation, has no effect on a C# event.
    /// </summary>
    protected override void OnDeactivated()
    {
        if (View is not null)
        {
            View.Closed -= View_Closed;
        }
        this.TaskAutoSendStatusMailModified.Execute -= TaskAutoSendStatusMailModified_Execute;
        this.TaskAutoSendStatusMailUserChanged.Execute -= this.TaskAutoSendStatusMailUserChanged_Execute;
        this.TaskAutoSendStatusMailCompleted.Execute -= this.TaskAutoSendStatusMailCompleted_Execute;
        base.OnDeactivated();
    }
    private void View_Closed(object sender, EventArgs e)
    {
        try
        {
            // A task that is missing, deleted or never saved gets no mail on close.
            if (CurrentObject.IsNull() || CurrentObject.IsDeleted || !CurrentObject.IsSaved)
            {
                return;
            }

            void executeIfEnabled(SimpleAction action)
            {
                // Enabled is where XAF applies each action's selection rule and
                // TargetObjectsCriteria, so only actions matching the task's current state run. If
                // there is a confirmation message and the answer is anything but Yes, the action
                // is skipped; otherwise DoExecute raises its Execute handler.
                if (action.Enabled)
                {
                    if (!string.IsNullOrWhiteSpace(action.ConfirmationMessage)
                        && WinFormExtensions.ShowMsgBox(action.ConfirmationMessage,
                                                System.Windows.Forms.MessageBoxButtons.YesNo,
                                                System.Windows.Forms.MessageBoxIcon.Question)
                                                != System.Windows.Forms.DialogResult.Yes)
                    {
                        return;
                    }
                    action.DoExecute();
                }
            }

            // The order is user-changed, then modified (which may ask first), then completed. Each
            // is decided on its own, so more than one mail can go out on a single close.
            executeIfEnabled(TaskAutoSendStatusMailUserChanged);
            executeIfEnabled(TaskAutoSendStatusMailModified);
            executeIfEnabled(TaskAutoSendStatusMailCompleted);
        }
        catch (Exception ex)
        {
            ex.Save();
        }
    }

    /// <summary>
    /// The three handlers differ only in the mail type they pass, together with the application, to
    /// SendStatusMail for the current task.
    /// </summary>
    private void TaskAutoSendStatusMailModified_Execute(object sender, DevExpress.ExpressApp.Actions.SimpleActionExecuteEventArgs e)
    {
        this.CurrentObject.SendStatusMail(this.Application, Mapi.MailType.StatusMailToMitarbeiter);
    }

    private void TaskAutoSendStatusMailUserChanged_Execute(object sender, DevExpress.ExpressApp.Actions.SimpleActionExecuteEventArgs e)
    {
        this.CurrentObject.SendStatusMail(this.Application, Mapi.MailType.GetTaskToUser);
    }

    private void TaskAutoSendStatusMailCompleted_Execute(object sender, DevExpress.ExpressApp.Actions.SimpleActionExecuteEventArgs e)
    {
        this.CurrentObject.SendStatusMail(this.Application, Mapi.MailType.StatusMailErledigungToMain);
    }
}
