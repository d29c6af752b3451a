/*
 * Lets the new-email action from the shared base controller work on ApplicationUser objects. The
 * current user itself is the recipient, and the action requires exactly one selected object.
 */
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers;

public class ApplicationUserNewEmailController: NewEmailControllerBaseWin<ApplicationUser>
{
    public ApplicationUserNewEmailController()
    {
        NewEmailParent.SelectionDependencyType =DevExpress.ExpressApp.Actions.SelectionDependencyType.RequireSingleObject;
    }

    protected override IEmailRecipient GetContact()
    {
        return CurrentObject;
    }
}
