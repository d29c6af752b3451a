/*
 * For newly created absences whose view controls have been built, preset the status to pending,
 * mark the absence as all-day and assign the signed-in user, taken into this view's object space.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers;

public class AbsenceDefaultDetailViewController : BusinessObjectDetailViewController<Absence>
{
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        if (CurrentObject != null && ObjectSpace.IsNewObject(CurrentObject))
        {
            CurrentObject.Status = AbsenceStatus.Pending;
            CurrentObject.AllDay = true;

            // The current user must be fetched through this ObjectSpace, because a reference to an
            // object from another space cannot be assigned to the absence.
            CurrentObject.User = ObjectSpace.GetObject<ApplicationUser>(Application.CurrentUser);
        }
    }
}
