/*
 * History controller for contacts; all its behaviour comes from HistoryBaseController, and the
 * lifecycle overrides only call the base.
 */
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;

namespace Elledex.Module.Controllers;
public class ContactHistoryController:HistoryBaseController<Contact>
{
    public ContactHistoryController()
    {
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
}
