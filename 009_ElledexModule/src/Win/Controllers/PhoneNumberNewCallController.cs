/*
 * Places the call action on phone number lists. A call dials the focused row's PureNumber for its
 * contact, ignoring which action item was chosen.
 */
using DevExpress.ExpressApp.Actions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Controllers;

using DevExpress.ExpressApp;
using Win.Controllers.BaseControllers;

public class PhoneNumberNewCallController : CallControllerBaseWin<DevExpress.ExpressApp.ListView, PhoneNumber>
{
    public PhoneNumberNewCallController()
    {
    }

    protected override void StartNewCall(SingleChoiceActionExecuteEventArgs e)
    {
        this.Dial(CurrentObject?.PureNumber, CurrentObject?.Contact);
    }
}
