using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Controllers;

/// <summary>
/// Base for controllers of the attachment list in the e-mail dialog (EmailDialogOptions). Its
/// DialogOK action confirms the dialog from within the list, like the dialog's own OK button.
/// </summary>
public class EmailDialogOptionsViewController : ViewController<ListView>
{
    public SimpleAction DialogOK;

    public EmailDialogOptionsViewController()
    {
        TargetObjectType = typeof(EmailAttachment);
        DialogOK = new SimpleAction(this, this.GetActionID(nameof(DialogOK)), PredefinedCategory.Edit)
        {
            Caption = "OK",
            ImageName = "Action_Grant",
        };
        DialogOK.Execute += DialogOK_Execute;
    }

    /// <summary>
    /// Executes the accept action of the dialog that shows the list (the list's own frame, or
    /// the frame of the detail view it is nested in).
    /// </summary>
    private void DialogOK_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        var dialogController = Frame.GetController<DialogController>()
            ?? Frame.GetMasterFrame()?.GetController<DialogController>();
        dialogController?.AcceptAction?.DoExecute();
    }
}
