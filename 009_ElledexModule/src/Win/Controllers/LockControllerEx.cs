/*
 * Customises the standard LockController on object views. It reports only the current modified
 * object as changed, and it marks simultaneous-modification exceptions as handled. The handlers
 * are attached in OnActivated and detached in OnDeactivated through the stored _lc reference.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win.SystemModule;

namespace Elledex.Module.Win.Controllers;

public class LockControllerEx : ViewController
{
    /// <summary>
    /// LockController of the current frame, kept so the same instance can be unsubscribed on
    /// deactivation.
    /// </summary>
    private LockController _lc;


    public LockControllerEx()
    {
        TypeOfView = typeof(ObjectView);
    }

    void LockController_CustomCollectModifiedObjects(object sender, CustomCollectModifiedObjectsEventArgs e)
    {
        // Handling CustomCollectModifiedObjects event
        if (e.CurrentModifiedObject != null)
        {
            // Setting Handled means the list holds only the current object; without a current
            // object the default collection is used.
            e.ModifiedObjects.Add(e.CurrentModifiedObject);
            e.Handled = true;
        }
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        _lc = Frame.GetController<LockController>();
        if (_lc.IsNull())
            return;

        _lc.CustomCollectModifiedObjects += LockController_CustomCollectModifiedObjects;

        //this controller will process SimultaneousModificationsExceptions ! 
        _lc.CustomProcessSimultaneousModificationsException += LockController_CustomProcessSimultaneousModificationsException;
    }

    /// <summary>
    /// Marking the exception as handled stops LockController from processing it.
    /// </summary>
    void LockController_CustomProcessSimultaneousModificationsException(object sender, CustomProcessSimultaneousModificationsExceptionEventArgs e)
    {
        // Marking the exception as handled
        e.Handled = true;
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
        // Null when the frame had no LockController, in which case nothing was subscribed.
        if (_lc.IsNotNull())
        {
            _lc.CustomCollectModifiedObjects -= LockController_CustomCollectModifiedObjects;
            _lc.CustomProcessSimultaneousModificationsException -= LockController_CustomProcessSimultaneousModificationsException;
        }
    }
}
