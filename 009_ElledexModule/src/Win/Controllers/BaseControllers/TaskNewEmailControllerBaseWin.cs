/*
 * Windows version of the task new-email controller for nested detail views with a single selected
 * object. Mail creation is allowed only when the Outlook check passes. The dialog options are
 * wrapped in a MailWorkerItem and opened as an Outlook mail item through a MailSender built from
 * the registered mail worker queue.
 */
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.Controllers.BaseControllers;
using Microsoft.Extensions.DependencyInjection;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Module.Win.Services;

namespace Elledex.Module.Win.Controllers.BaseControllers;

public abstract class TaskNewEmailControllerBaseWin<TObject> : TaskNewEmailControllerBase<TObject> where TObject : class
{
    public TaskNewEmailControllerBaseWin()
    {
        // The action needs exactly one selected object.
        NewEmailParent.SelectionDependencyType = SelectionDependencyType.RequireSingleObject;
        TargetViewType = ViewType.DetailView;
        TargetViewNesting = Nesting.Nested;
    }
    protected override void OnActivated()
    {
        base.OnActivated();
    }
    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }

    protected override bool CanCreateEmail()
    {
        return OutlookExtensions.CheckIsCorrectOutlookInstalled();
    }

    protected override void CreateEmail(EmailDialogOptions edo)
    {
        MailSender mailSender = new MailSender(this.Application.ServiceProvider.GetRequiredService<IMailWorkerQueue>());
        // Passes the options as a MailWorkerItem together with fixed empty and false arguments.
        mailSender.CreateOlMailItem(new MailWorkerItem(edo), "", false, "", false);    
    }
}
