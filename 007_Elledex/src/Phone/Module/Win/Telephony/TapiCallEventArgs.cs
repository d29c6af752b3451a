using System;

namespace Elledex.Phone.Module.Win.Telephony;

/// <summary>
/// Event data for PBX call state changes.
/// Provides complete information about single party calls and multi-party conferences.
/// </summary>
public class TapiCallEventArgs : EventArgs
{
    #region Properties

    /// <summary>
    /// Gets or sets the identifier of the call. Events from a conference can be aggregated by grouping on CallId.
    /// </summary>
    public string CallId { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the phone number of the person who initiated the call.
    /// Empty for outbound calls where you are the caller.
    /// </summary>
    public string CallerId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the phone number that was called (the destination number).
    /// For inbound calls: your extension/number. For outbound: destination.
    /// </summary>
    public string CalledId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the name of the TAPI line that generated this event.
    /// </summary>
    public string LineName { get; set; } = "";

    /// <summary>
    /// Gets or sets the per-party key. Consumers that need to
    /// identify an individual participant inside a conference match
    /// on this string; consumers that only care about the aggregated
    /// call match on CallId.
    /// </summary>
    public string LegId { get; set; }

    /// <summary>
    /// Gets or sets the simplified call state.
    /// </summary>
    public CallState State { get; set; }

    /// <summary>
    /// Gets or sets the detected call direction.
    /// </summary>
    public CallDirection Direction { get; set; }

    /// <summary>
    /// Gets or sets the timestamp when this event occurred.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>Gets or sets the provider's diagnostic label for debug output.</summary>
    public string ProviderState { get; set; }

    #endregion
}
