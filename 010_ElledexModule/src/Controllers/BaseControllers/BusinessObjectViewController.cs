/*
 * Gives XAF view controllers typed access to the view's current and selected objects and relays
 * the view's current-object events as typed events. Activation subscribes to
 * `QueryCanChangeCurrentObject` and `CurrentObjectChanged`, and deactivation removes both
 * handlers. Each handler wraps `CurrentObject` in typed event args and goes through a virtual
 * `On…` method, so subclasses can override it or outside code can subscribe. Objects are converted
 * to `TObjectType` either directly or through the view's object space. A synchronization context
 * captured at construction lets callers post work back to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Xpo;

namespace Elledex.Module.Controllers.BaseControllers;

/// <summary>
/// This variant fixes the view type to `ObjectView`, so it targets both list and detail views.
/// </summary>
public abstract class BusinessObjectViewController<TObjectType> : BusinessObjectViewController<ObjectView, TObjectType> where TObjectType : class
{
}

/// <summary>
/// A base class for View controllers that incorporates common functionality typically required by modules using the XAF framework.
/// For example, this class allows processing the currently selected object.
/// To process the currently selected item, use the CurrentObject property.
/// </summary>
/// <typeparam name="TView">Use the DevExpress.ExpressApp.ListView or DevExpress.ExpressApp.DetailView type.</typeparam>
/// <typeparam name="TObjectType">The target BusinessObject type.</typeparam>
public abstract class BusinessObjectViewController<TView, TObjectType> : ViewController<TView>
    where TView : ObjectView
    where TObjectType : class
{
    /// <summary>
    /// Captured once in the constructor and used only by `RunInUIThread`.
    /// </summary>
    private readonly SynchronizationContext synchronizationContext;

    protected BusinessObjectViewController ()
    {
        TargetObjectType = typeof (TObjectType);
        // This is the context of the thread that builds the controller. If that thread has none,
        // `AsyncOperationManager` supplies a default context that queues to the thread pool.
        synchronizationContext = AsyncOperationManager.SynchronizationContext;
    }

    /// <summary>
    /// This is null when there is no `Application` or no main window yet.
    /// </summary>
    protected Frame FrameMain => Application?.MainWindow;

    protected override void OnActivated()
    {
        base.OnActivated();

        // Removing the handlers first keeps repeated activation from attaching them twice.
        // Removing a handler that was never attached does nothing in C#.
        UnsubscribeFromViewEvents();
        SubscribeToViewEvents();
    }

    protected override void OnDeactivated()
    {
        UnsubscribeFromViewEvents();
        base.OnDeactivated();
    }

    private void SubscribeToViewEvents()
    {
        if (View != null)
        {
            View.QueryCanChangeCurrentObject += View_QueryCanChangeCurrentObject;
        }

        if (View != null)
        {
            View.CurrentObjectChanged += View_CurrentObjectChanged;
        }
    }

    private void UnsubscribeFromViewEvents()
    {
        if (View != null)
        {
            View.QueryCanChangeCurrentObject -= View_QueryCanChangeCurrentObject;
        }

        if (View != null)
        {
            View.CurrentObjectChanged -= View_CurrentObjectChanged;
        }
    }

    public event EventHandler<CurrentObjectChangingEventArgs<TObjectType>> CurrentObjectChanging;

    private void View_QueryCanChangeCurrentObject(object sender, CancelEventArgs e)
    {
        // The args start with the view's current `Cancel` value and the object that is about to be
        // left. Copying `Cancel` back afterwards lets any subscriber or override veto the change.
        CurrentObjectChangingEventArgs<TObjectType> args = new CurrentObjectChangingEventArgs<TObjectType>(e.Cancel, CurrentObject);
        OnCurrentObjectChanging((TView) sender, args);
        e.Cancel = args.Cancel;
    }

    protected virtual void OnCurrentObjectChanging(TView view, CurrentObjectChangingEventArgs<TObjectType> e)
    {
        CurrentObjectChanging?.Invoke(this, e);
    }

    public event EventHandler<CurrentObjectChangedEventArgs<TObjectType>> CurrentObjectChanged;

    private void View_CurrentObjectChanged(object sender, EventArgs e)
    {
        CurrentObjectChangedEventArgs<TObjectType> currentObjectChangedEventArgs = new CurrentObjectChangedEventArgs<TObjectType>(CurrentObject);
        OnCurrentObjectChanged((TView) sender, currentObjectChangedEventArgs);
    }

    protected virtual void OnCurrentObjectChanged(TView view, CurrentObjectChangedEventArgs<TObjectType> args)
    {
        CurrentObjectChanged?.Invoke(this, args);
    }

    /// <summary>
    /// This lets callers raise `CurrentObjectChanged` themselves. `sender` must be the `TView`
    /// instance, or the cast fails.
    /// </summary>
    public void RaiseCurrentObjectChanged(object sender)
    {
        OnCurrentObjectChanged((TView)sender, new CurrentObjectChangedEventArgs<TObjectType>(CurrentObject));
    }

    /// <summary>
    /// Returns the given item as the target type, fetched through the view's object space if needed.
    /// </summary>
    private TObjectType GetObject(object item)
    {
        TObjectType tmpO;
        // An item already of the target type is returned as is. Anything else goes through
        // `ObjectSpace.GetObject`, and null comes back when there is no view or object space, or
        // when the result is not a `TObjectType`.
        if (item is TObjectType)
        {
            tmpO = item as TObjectType;
        }
        else
        {
            tmpO = View?.ObjectSpace?.GetObject(item) as TObjectType;
        }

        return tmpO;
    }

    /// <summary>
    /// This is recomputed from `View.CurrentObject` on every read and is never cached.
    /// </summary>
    public TObjectType CurrentObject => GetObject(View?.CurrentObject);

    public IEnumerable<TObjectType> SelectedObjects
    {
        get
        {
            // The iterator runs lazily, on enumeration rather than when the property is read.
            // Items that `GetObject` cannot map to `TObjectType` are skipped.
            if (View == null) { yield break; }
            foreach (var item in View.SelectedObjects)
            {
                var o = GetObject(item);
                if (o != null)
                {
                    yield return o;
                }
            }
        }
    }

    public IEnumerable<Guid> SelectedObjectsOids
    {
        get
        {
            if (View == null) { yield break; }
            foreach (object item in View.SelectedObjects)
            {
                // Keys are read through the controller's `ObjectSpace`, and only `Guid` keys are
                // yielded. For example, an object whose key is an `int` contributes nothing.
                if (item != null && ObjectSpace.GetKeyValue(item) is Guid oid)
                {
                    yield return oid;
                }
            }
        }
    }

    /// <summary>
    /// This is null when the object space is not an XPO one.
    /// </summary>
    public XPObjectSpace XPObjectSpace => ObjectSpace as XPObjectSpace;

    public void RunInUIThread(Action action)
    {
        // `Post` is asynchronous, so this returns before `action` runs. Exceptions thrown by
        // `action` surface on the captured context, not to the caller.
        synchronizationContext.Post(o =>
        {
            action();
        }, this);
    }
}

public class CurrentObjectChangingEventArgs<TObjectType> : EventArgs where TObjectType : class
{
    /// <summary>
    /// The single-argument form defaults `Cancel` to false, which allows the change.
    /// </summary>
    public CurrentObjectChangingEventArgs(TObjectType obj) : this(false, obj) { }

    public CurrentObjectChangingEventArgs(bool cancel, TObjectType obj)
    {
        Cancel = cancel;
        CurrentObject = obj;
    }

    public readonly TObjectType CurrentObject;
    /// <summary>
    /// This is settable so handlers can veto the change. The value is copied back into the view's
    /// `CancelEventArgs`.
    /// </summary>
    public bool Cancel { get; set; }
}

public class CurrentObjectChangedEventArgs<TObjectType> : EventArgs where TObjectType : class
{
    public CurrentObjectChangedEventArgs(TObjectType obj)
    {
        CurrentObject = obj;
    }

    /// <summary>
    /// This holds the object that became current, already converted to `TObjectType` or null.
    /// </summary>
    public readonly TObjectType CurrentObject;
}
