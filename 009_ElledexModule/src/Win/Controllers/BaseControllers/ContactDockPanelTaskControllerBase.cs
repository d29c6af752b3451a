using System.Linq;

using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;

using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Helpers;
using Elledex.Module.Model;
using Elledex.Module.Win.Controllers.DockPanels;

namespace Elledex.Module.Win.Controllers.BaseControllers;

public abstract class ContactDockPanelTaskControllerBase<TView> : DockPanelListViewController<TView, Contact, Task>
    where TView : ObjectView
{
    public ContactDockPanelTaskControllerBase() : base()
    {
        // The task panel is attached only to root views, not to nested ones.
        TargetViewNesting = Nesting.Root;
    }

    protected override string DockPanelImageUri => $"BO_Task";

    protected override string DockPanelText => "Vorgänge";

    protected override CriteriaOperator? GetViewSourceCriteria()
    {
        // Without a current contact no criteria is returned.
        if (CurrentObject.IsNull<Contact>()) return null;
        // This user setting limits the panel to tasks linked to the contact itself; otherwise
        // tasks of any contact with the same company name are listed too, if the contact has one.
        if (UserSettingsExtension.GetUserSettings(Application).Task.PreviewShowContactTasks || string.IsNullOrEmpty(CurrentObject.CompanyName))
        {
            return CriteriaOperator.FromLambda((Task x) => x.Contact.Oid == CurrentObject.Oid || x.Contacts.Any(v => v.Oid == CurrentObject.Oid));
        }
        return CriteriaOperator.FromLambda((Task x) => x.Contact.Oid == CurrentObject.Oid ||
        x.Contact.CompanyName == CurrentObject.CompanyName ||
        x.Contacts.Any(v => v.Oid == CurrentObject.Oid || v.CompanyName == CurrentObject.CompanyName));
    }
}
