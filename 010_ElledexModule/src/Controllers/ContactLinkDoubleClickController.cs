/*
 * On a double-click on a ContactLink row, the linked contact is opened in a new window in its own
 * object space. If the row has no contact, the method returns without setting Handled, so the
 * default handling still runs.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers;
public class ContactLinkDoubleClickController:DoubleClickController<ContactLink>
{

    protected override void CustomProcessSelectedItem(object sender,CustomProcessListViewSelectedItemEventArgs  e)
    {
        var os=Application.CreateObjectSpace<ContactLink>();
        var contact=os.GetObject(CurrentObject?.Contact);
        if(contact.IsNull())
            return;
        e.InnerArgs.ShowViewParameters.TargetWindow=TargetWindow.NewWindow;
        e.InnerArgs.ShowViewParameters.CreatedView=Application.CreateDetailView(os,contact);
        // Setting Handled keeps the default processing from also opening the ContactLink row.
        e.Handled=true;
    }
}
