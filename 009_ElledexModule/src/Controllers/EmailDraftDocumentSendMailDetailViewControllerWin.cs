/*
 * Adds an "E-Mail senden" button to the e-mail draft detail view. The button is enabled only while
 * the current draft has FullBody set. Pressing it saves the draft with a conflict check, calls
 * SendDraftEMail with the registered IMailWorkerQueue, and closes the view. Any error is shown
 * with a message asking the user to try again.
 */
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using DevExpress.Xpo;
using Elledex.Module.Win.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Security.Cryptography;

namespace Elledex.Module.Controllers;

public class EmailDraftDocumentSendMailDetailViewControllerWin : BusinessObjectDetailViewController<EmailDraftDocument>
{
    public SimpleAction SendMailAction;

    public EmailDraftDocumentSendMailDetailViewControllerWin()
    {
        SendMailAction = new SimpleAction(this, this.GetActionID(nameof(SendMailAction)), PredefinedCategory.ObjectsCreation)
        {
            Caption = "E-Mail senden",
            ImageName = "Glyph_Mail",
            SelectionDependencyType = SelectionDependencyType.Independent
        };
        SendMailAction.Execute += SendMailAction_Execute;
    }

    protected override void OnCurrentObjectChanged(DetailView? view, CurrentObjectChangedEventArgs<EmailDraftDocument>? args)
    {
        base.OnCurrentObjectChanged(view, args);
        try
        {
            // "FullBody" is one key in the action's Enabled conditions; without a current object
            // the button is disabled. Exceptions here are ignored, so a change of object is never
            // interrupted.
            SendMailAction.Enabled["FullBody"] = CurrentObject?.FullBody ?? false;
        }
        catch { }
    }

    private void SendMailAction_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        try
        {
            // Saved before sending; if the commit throws, nothing is sent and the view stays open.
            ObjectSpace.CommitChangesWithConflictCheck(CurrentObject, Frame);
            CurrentObject?.SendDraftEMail(ObjectSpace, Application.ServiceProvider.GetRequiredService<IMailWorkerQueue>(), true);
            // The view closes only when saving and sending ran without an exception.
            View.Close();
        }
        catch (Exception ex)
        {
            ex.ShowAndThrowUserFriendlyException("Es ist ein Fehler beim Senden des E-Mail Entwurfs aufgetreten. Bitte versuchen Sie es erneut.");
        }
    }
}
