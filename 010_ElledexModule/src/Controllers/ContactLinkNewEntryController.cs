/*
 * Controller for nested contact list views that offers the base class's NewTaskEntry action. On
 * each change of the current object, it deactivates that action when the view has no parent task.
 * It also records the current contact in CurrentLinkedContact.
 */
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers;
public class ContactLinkNewEntryController:TaskEntryNewControllerBase<ListView,Contact>
{
    public ContactLinkNewEntryController()
    {
        TargetViewNesting=Nesting.Nested;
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

    /// <summary>
    /// This holds the contact last reported as current by OnCurrentObjectChanged, and it is null
    /// when no contact is current. Only this controller can set it.
    /// </summary>
    public Contact? CurrentLinkedContact { get; private set; }

    protected override void OnCurrentObjectChanged(ListView view,CurrentObjectChangedEventArgs<Contact> args)
    {
        base.OnCurrentObjectChanged(view,args);
        // Deaktiviere die Action, wenn dies keine ContactLink-Liste ist
        if(View.GetParentTask().IsNull())
            NewTaskEntry.Active.SetItemValue(string.Empty,false);
        CurrentLinkedContact=args.CurrentObject;
    }
}
