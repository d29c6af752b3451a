/*
 * Parses one text payload into a number, an optional state, a call id and a direction flag, and
 * maps state words to CallState. TryParse scans the tokens in order and keeps the last value seen
 * for each field. AgfeoKlickSource calls MapState later, with the direction it has resolved.
 */
using System.Text.RegularExpressions;

namespace Elledex.Phone.Module.Win.Telephony.Providers.Agfeo;

/// <summary>
/// One AGFEO "Klick" call event.
/// </summary>
/// <remarks>
/// Payload format: <c>incomingCall:&lt;number&gt; [;state=&lt;state&gt;] [;uid=&lt;id&gt;] [;outbound=1|0]</c>,
/// tokens separated by <c>;</c> or white space. Unknown tokens are ignored; unknown states produce no event.
/// </remarks>
internal sealed class AgfeoKlickEvent
{
    internal string Number { get; init; } = string.Empty;
    internal string? State { get; init; }
    internal string? Uid { get; init; }
    internal bool? Outgoing { get; init; }

    /// <summary>
    /// A blank state counts as none, and TryParse already turns a blank state into null.
    /// </summary>
    internal bool HasState => !string.IsNullOrWhiteSpace(State);

    /// <summary>Returns <c>null</c> when the payload carries no <c>incomingCall:</c> marker.</summary>
    internal static AgfeoKlickEvent? TryParse(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return null;

        const string marker = "incomingCall:";
        string? number = null;
        string? state = null;
        string? uid = null;
        bool? outgoing = null;
        // A token is a run of characters that are neither ';' nor white space, so
        // "incomingCall:100 state=called uid=7" gives three tokens: Number "100", State "called"
        // and Uid "7".
        foreach (Match token in Tokens.Matches(content))
        {
            var value = token.Value;
            // The marker is matched case-insensitively anywhere in a token. The text after it
            // becomes the number and may be empty, and a later marker token replaces an earlier
            // one.
            var markerIndex = value.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex >= 0)
            {
                number = value[(markerIndex + marker.Length)..];
                continue;
            }
            var separator = value.IndexOf('=');
            // Tokens without '=', or that start with '=', are skipped. Names other than state, uid
            // and outbound fall through unused.
            if (separator <= 0)
                continue;
            var name = value[..separator].Trim();
            // Surrounding quotes are stripped, so uid="7" stores 7.
            var tokenValue = value[(separator + 1)..].Trim().Trim('"');
            // For outbound, "1" or "true" gives true and "0" or "false" gives false; any other
            // value leaves the direction null, so the caller falls back to what it already knows.
            if (name.Equals("state", StringComparison.OrdinalIgnoreCase))
                state = tokenValue;
            else if (name.Equals("uid", StringComparison.OrdinalIgnoreCase))
                uid = tokenValue;
            else if (name.Equals("outbound", StringComparison.OrdinalIgnoreCase))
                outgoing = tokenValue == "1" || tokenValue.Equals("true", StringComparison.OrdinalIgnoreCase) ? true
                    : tokenValue == "0" || tokenValue.Equals("false", StringComparison.OrdinalIgnoreCase) ? false : null;
        }
        // Without a marker there is no event, even when a state or uid was present.
        if (number is null)
            return null;
        return new AgfeoKlickEvent
        {
            Number = number,
            State = string.IsNullOrWhiteSpace(state) ? null : state,
            Uid = string.IsNullOrWhiteSpace(uid) ? null : uid,
            Outgoing = outgoing,
        };
    }

    /// <summary>
    /// The state is trimmed and lower-cased first. "calling" depends on direction: outgoing gives
    /// Dialing, incoming gives Offering. Null or unknown words give null.
    /// </summary>
    internal static CallState? MapState(string? state, bool outgoing) => state?.Trim().ToLowerInvariant() switch
    {
        "called" => CallState.Ringing,
        "calling" => outgoing ? CallState.Dialing : CallState.Offering,
        "connect" or "connected" => CallState.Connected,
        "finished" or "disconnect" or "disconnected" => CallState.Ended,
        "missed" => CallState.Missed,
        _ => null,
    };

    private static readonly Regex Tokens = new(@"[^;\s]+", RegexOptions.Compiled);
}
