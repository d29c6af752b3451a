/*
 * Uploads a single contact to Collmex. The action opens a modal popup for a new CollmexCredentials
 * object. On Accept, the handler checks that customer id, user name and password are all filled
 * in. It then builds a customer record from the contact and sends it. A response containing
 * "MESSAGE;E;" is turned into an exception, and the Accepting handler shows that as an error.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Parameters;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Services;

namespace Elledex.Module.Controllers;

public class ContactCollmexUploadController : BusinessObjectViewController<Contact>
{
    public SimpleAction ContactCollmexUpload;

    public ContactCollmexUploadController()
    {
        // The action id comes from GetActionID, and the action sits in the Diagnostic category. It
        // needs exactly one selected contact.
        ContactCollmexUpload=new SimpleAction(this,MiscellaneousExtensions.GetActionID(this,nameof(ContactCollmexUpload)),PredefinedCategory.Diagnostic) { 
            Caption="Zu Collmex hochladen", 
            ImageName="Export", 
            SelectionDependencyType=SelectionDependencyType.RequireSingleObject, 
            ToolTip="Lädt den ausgewählten Kontakt zu Collmex hoch."
        };
        ContactCollmexUpload.Execute+=ContactCollmexUpload_Execute;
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

    private void ContactCollmexUpload_Execute(object sender,SimpleActionExecuteEventArgs e)
    {
        // The null check guards against running without a current contact, even though the action
        // requires a single selection.
        Contact contact = CurrentObject;
        if(contact==null)
        {
            ShowError("Kein Kontakt ausgewählt.");
            return;
        }

        // The credentials live in their own object space, separate from the contact's object
        // space.
        IObjectSpace os=Application.CreateObjectSpace<CollmexCredentials>();
        CollmexCredentials credentials=os.CreateObject<CollmexCredentials>();
        var credentialsView=Application.CreateDetailView(os,credentials);

        DialogController dc=Application.CreateController<DialogController>();
        // SaveOnAccept is false, so accepting the dialog does not commit the credentials object;
        // it is only read for the upload.
        dc.SaveOnAccept=false;
        dc.AcceptAction.Caption="Hochladen";
        dc.CancelAction.Caption="Abbrechen";

        dc.Accepting+=async (s,args) =>
        {
            // If any of the three fields is blank, an error is shown and Cancel is set before any
            // await, which keeps the popup open for correction.
            if(string.IsNullOrWhiteSpace(credentials.CustomerId)||
                string.IsNullOrWhiteSpace(credentials.Username)||
                string.IsNullOrWhiteSpace(credentials.Password))
            {
                ShowError("Bitte alle Felder ausfüllen.");
                args.Cancel=true;
                return;
            }

            try
            {
                await UploadToCollmexAsync(contact,credentials);
            }
            catch(Exception ex)
            {
                ShowError("Fehler beim Upload zu Collmex: "+ex.Message);
                args.Cancel=true;
            }
        };

        // The credentials view is opened as a modal popup window, and the dialog controller with
        // the Accepting handler is attached to it.
        e.ShowViewParameters.CreatedView=credentialsView;
        e.ShowViewParameters.TargetWindow=TargetWindow.NewModalWindow;
        e.ShowViewParameters.Context=TemplateContext.PopupWindow;
        e.ShowViewParameters.Controllers.Add(dc);
    }

    private async System.Threading.Tasks.Task UploadToCollmexAsync(Contact contact,CollmexCredentials credentials)
    {
        // A new service is built for each upload from the values entered in the popup.
        CollmexService service=new(credentials.CustomerId,credentials.Username,credentials.Password);

        // The contact's Oid string is used as the customer id. Every null text field, including a
        // missing mailing address, is sent as an empty string.
        string payload=service.CreateCustomerData(
            customerId: contact.Oid.ToString(),
            company: contact.CompanyName??string.Empty,
            firstName: contact.FirstName??string.Empty,
            lastName: contact.LastName??string.Empty,
            street: contact.MailingAddress?.Street??string.Empty,
            zipCode: contact.MailingAddress?.ZipPostal??string.Empty,
            city: contact.MailingAddress?.City??string.Empty,
            phone: contact.DialingPhoneNumber??string.Empty,
            email: contact.Email1Address??string.Empty);
        string response=await service.UploadDataAsync(payload);

        // A response that contains "MESSAGE;E;" is treated as failed and thrown, so the catch in
        // the Accepting handler reports it.
        if(response.Contains("MESSAGE;E;"))
        {
            throw new System.Exception("Collmex-Fehler: "+response);
        }

        ShowSuccess("Kontakt erfolgreich zu Collmex hochgeladen.\n\nResponse:\n"+response);
    }

    /// <summary>
    /// Error messages are shown at the top of the window with a display interval of 5000 ms.
    /// </summary>
    private void ShowError(string message)
    {
        Application.ShowViewStrategy.ShowMessage(
            message,
            InformationType.Error,
            5000,
            InformationPosition.Top);
    }

    /// <summary>
    /// Success messages use the same position and interval as ShowError, with the success style.
    /// </summary>
    private void ShowSuccess(string message)
    {
        Application.ShowViewStrategy.ShowMessage(
            message,
            InformationType.Success,
            5000,
            InformationPosition.Top);
    }
}
