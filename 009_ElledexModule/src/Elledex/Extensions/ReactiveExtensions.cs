using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Elledex.Extensions;

/// <summary>
/// Small helpers for Rx (System.Reactive).
/// </summary>
public static class ReactiveExtensions
{
    /// <summary>
    /// Adds the subscription (or any disposable) to the composite, so it is disposed with it, and
    /// returns it.
    /// </summary>
    public static T AddToCompositeDisposable<T>(this T disposable, CompositeDisposable composite) where T : IDisposable
    {
        ArgumentNullException.ThrowIfNull(composite);
        composite.Add(disposable);
        return disposable;
    }

    /// <summary>
    /// The .NET event with that name on the object as an observable sequence.
    /// </summary>
    public static IObservable<EventPattern<TEventArgs>> GetEventAsObservable<TEventArgs>(this object source, string eventName)
        => Observable.FromEventPattern<TEventArgs>(source, eventName);

    /// <summary>
    /// The .NET event with that name on the object as an observable sequence (event args untyped).
    /// </summary>
    public static IObservable<EventPattern<object>> GetEventAsObservable(this object source, string eventName)
        => Observable.FromEventPattern(source, eventName);
}
