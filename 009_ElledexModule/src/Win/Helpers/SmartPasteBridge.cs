using System;

namespace Elledex.Module.Win.Helpers;

/// <summary>
/// Relays smart-paste responses to the subscribers of <see cref="Responded"/>.
/// </summary>
public static class SmartPasteBridge
{
    /// <summary>
    /// Static event: subscribers stay referenced until they unsubscribe.
    /// </summary>
    public static event Action<string>? Responded;

    public static void RaiseResponded(string userData) =>
        Responded?.Invoke(userData);
}
