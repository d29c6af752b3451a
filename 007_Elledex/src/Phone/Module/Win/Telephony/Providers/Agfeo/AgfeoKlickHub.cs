/*
 * Static fan-out point: sources register handlers on a private event and bump a counter, and
 * Publish invokes the handlers synchronously on the caller's thread.
 */
using System;
using System.Threading;

namespace Elledex.Phone.Module.Win.Telephony.Providers.Agfeo;

/// <summary>
/// Publishes received AGFEO <see cref="AgfeoKlickEvent"/>s to all subscribed
/// <see cref="AgfeoKlickSource"/>s.
/// </summary>
internal static class AgfeoKlickHub
{
    private static int _subscribers;

    internal static bool HasSubscribers => Volatile.Read(ref _subscribers) > 0;

    internal static void Subscribe(Action<AgfeoKlickEvent> handler)
    {
        Received += handler;
        Interlocked.Increment(ref _subscribers);
    }

    internal static void Unsubscribe(Action<AgfeoKlickEvent> handler)
    {
        Received -= handler;
        Interlocked.Decrement(ref _subscribers);
    }

    internal static bool Publish(AgfeoKlickEvent klickEvent)
    {
        // Returns false when nobody is subscribed, which tells the caller the event went nowhere.
        if (!HasSubscribers)
            return false;
        Received?.Invoke(klickEvent);
        return true;
    }

    private static event Action<AgfeoKlickEvent>? Received;
}
