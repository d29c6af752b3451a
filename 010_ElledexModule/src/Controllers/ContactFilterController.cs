/*
 * Filter controller for contact views, limited to root views. Its two overrides are empty, so it
 * sets up no extended buttons and its extended clear-all action does nothing; everything else
 * comes from FilterControllerBase.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Controllers;
public class ContactFilterController:FilterControllerBase<Contact>
{
    public ContactFilterController()
    {
        TargetViewNesting=Nesting.Root;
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
    /// The body is empty, so no extended filter buttons are created for contacts.
    /// </summary>
    public override void InitExtendedButtons()
    {
    }

    /// <summary>
    /// The body is empty, so running the extended clear-all action on a contact view has no effect.
    /// </summary>
    public override void ClearAllFilterExtendedExecute(object sender,SimpleActionExecuteEventArgs e)
    {
    }
}
