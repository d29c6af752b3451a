/*
 * Windows version of the task e-mail actions. It assigns keyboard shortcuts to the four inherited
 * e-mail actions and allows e-mail creation only when the Outlook check passes. It then hands the
 * dialog options to a MailSender built on the registered IMailWorkerQueue, which creates an
 * Outlook mail item.
 */
using System.Reactive;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Elledex.Module.Win.Controllers;

public class TaskNewEmailReplyControllerWin : TaskNewEmailReplyControllerBase
{
    public TaskNewEmailReplyControllerWin()
    {
        // The cast gives the enum name CtrlE, while the other three actions set their
        // Control+Shift+E style strings directly.
        NewEmailParent.Shortcut = ((Shortcut) (Keys.Control | Keys.E)).ToString();
        NewEmailDirect.Shortcut = @"Control+Shift+E";
        NewEmailAttachMarked.Shortcut = @"Alt+E";
        NewEmailAttachMarkedDirect.Shortcut = @"Alt+Shift+E";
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

    protected override bool CanCreateEmail()
    {
        return OutlookExtensions.CheckIsCorrectOutlookInstalled();
    }

    protected override void CreateEmail(EmailDialogOptions edo)
    {
        // GetRequiredService throws when no IMailWorkerQueue is registered, so e-mail creation
        // fails before any Outlook item is made.
        var mailSender = new MailSender(Application.ServiceProvider.GetRequiredService<IMailWorkerQueue>());
        mailSender.CreateOlMailItem(new MailWorkerItem(edo), "");
    }
}
