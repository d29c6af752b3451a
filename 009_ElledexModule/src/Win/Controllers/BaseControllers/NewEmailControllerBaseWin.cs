/*
 * Windows version of the new-email controller. It adds a Ctrl+E shortcut, allows mail creation
 * only when the Outlook check passes, and opens an Outlook mail item for the recipient a subclass
 * supplies. The MailSender is built from the mail worker queue registered in the application's
 * services.
 */
using System.Windows.Forms;
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Elledex.Module.Win.Controllers.BaseControllers;

public abstract class NewEmailControllerBaseWin<TObjectType> : NewEmailControllerBase<TObjectType> where TObjectType : DevExpress.Xpo.XPBaseObject
{
    public NewEmailControllerBaseWin()
    {
        NewEmailParent.Shortcut = Shortcut.CtrlE.ToString();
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

    protected override void CreateEmail(SingleChoiceActionExecuteEventArgs e)
    {
        // GetRequiredService throws if no IMailWorkerQueue is registered. A new MailSender is
        // created on each call.
        MailSender mailSender = new MailSender(this.Application.ServiceProvider.GetRequiredService<IMailWorkerQueue>());
        mailSender.CreateOlMailItem(GetContact());    
    }

    /// <summary>
    /// Recipient used to address the new mail item.
    /// </summary>
    protected abstract IEmailRecipient GetContact();

    protected override bool CanCreateEmail()
    {
        return OutlookExtensions.CheckIsCorrectOutlookInstalled();
    }
}
