/*
 * Turns AMI event messages for one extension into call events and suppresses duplicates. Process
 * filters by event name, by the extension parsed from Channel and by Uniqueid, then updates a
 * per-call Entry keyed by Uniqueid. Build records each reported state in Entry.Last, so repeats
 * are dropped. ExpectOriginated tags a call placed from this side as outgoing when its Newchannel
 * arrives. Access to _calls is serialized by locking _calls itself, while _originated is a
 * concurrent map used without that lock.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Elledex.Phone.Module.Win.Telephony.Providers.Asterisk;

/// <summary>
/// Tracks the AMI events of one extension and builds <see cref="TapiCallEventArgs"/> from them.
/// Only changes of a reported state produce an event.
/// </summary>
internal sealed class AsteriskCallTracker
{
    internal AsteriskCallTracker(string extension) => _extension = extension;

    /// <summary>
    /// Registers the Uniqueid of a call placed from this side. Its Newchannel then becomes an
    /// outgoing call to target, instead of being classified by Exten.
    /// </summary>
    internal void ExpectOriginated(string uniqueId, string target) => _originated[uniqueId] = target;

    /// <summary>
    /// Removes a pending expectation; unknown ids are ignored.
    /// </summary>
    internal void ForgetOriginated(string uniqueId) => _originated.TryRemove(uniqueId, out _);

    internal IReadOnlyList<TapiCallEventArgs> EndAll()
    {
        lock (_calls)
        {
            var result = new List<TapiCallEventArgs>();
            // Emits Ended, with provider state "SessionEnd", for each call whose Last is neither
            // Unknown nor Ended, then forgets all calls and expectations.
            foreach (var item in _calls)
                if (item.Value.Last != CallState.Unknown && item.Value.Last != CallState.Ended)
                    result.Add(Build(item.Key, item.Value, CallState.Ended, "SessionEnd"));
            _calls.Clear();
            _originated.Clear();
            return result;
        }
    }

    /// <summary>AMI channel of the call (or <c>null</c> when the call is unknown)</summary>
    internal string? ChannelOf(string uniqueId)
    {
        lock (_calls)
            return _calls.TryGetValue(uniqueId, out var entry) ? entry.Channel : null;
    }

    /// <summary>
    /// Processes one AMI event message. Returns an event only when a reported state changed.
    /// </summary>
    internal TapiCallEventArgs? Process(IReadOnlyDictionary<string, string> message)
    {
        lock (_calls)
            return ProcessCore(message);
    }

    private TapiCallEventArgs? ProcessCore(IReadOnlyDictionary<string, string> message)
    {
        // Only Newchannel, Newstate and Hangup are handled; every other message yields null.
        if (!message.TryGetValue("Event", out var eventName) || (eventName != "Newchannel" && eventName != "Newstate" && eventName != "Hangup"))
            return null;

        var channel = Get(message, "Channel");
        var channelMatch = ChannelPattern.Match(channel);
        // "PJSIP/100-00000003" yields ext "100", compared case-insensitively. Channels of other
        // extensions or other technologies are ignored.
        if (!channelMatch.Success || !string.Equals(channelMatch.Groups["ext"].Value, _extension, StringComparison.OrdinalIgnoreCase))
            return null;

        var uniqueId = Get(message, "Uniqueid");
        if (uniqueId.Length == 0)
            return null;

        // The entry may be null here: Newchannel creates it, and the other events need it to
        // exist.
        _calls.TryGetValue(uniqueId, out var entry);

        switch (eventName)
        {
            case "Newchannel":
                var exten = Get(message, "Exten");
                // Newchannel always starts a fresh entry and replaces any entry with the same
                // Uniqueid.
                entry = new Entry { Channel = channel };
                _calls[uniqueId] = entry;
                // Direction precedence: a pending origination first, then an Exten that is neither
                // empty nor "s", otherwise incoming.
                if (_originated.TryRemove(uniqueId, out var target))
                {
                    entry.Direction = CallDirection.Outgoing;
                    entry.Other = target;
                }
                else if (exten.Length > 0 && exten != "s")
                {
                    // the channel already carries the dialled destination
                    entry.Direction = CallDirection.Outgoing;
                    entry.Other = exten;
                }
                else
                    entry.Direction = CallDirection.Incoming;
                // Outgoing calls are reported as Dialing at once; incoming calls wait for
                // Newstate.
                return entry.Direction == CallDirection.Outgoing ? Build(uniqueId, entry, CallState.Dialing, eventName) : null;

            case "Newstate":
                if (entry is null)
                    return null;
                var connected = Get(message, "ConnectedLineNum");
                // For incoming calls, a ConnectedLineNum other than the own extension always
                // overwrites Other, and CallerIDNum fills it only while it is empty. Outgoing
                // calls only fill an empty Other from ConnectedLineNum.
                if (connected.Length > 0 && !string.Equals(connected, _extension, StringComparison.OrdinalIgnoreCase) && entry.Direction == CallDirection.Incoming)
                    entry.Other = connected;
                else if (entry.Direction == CallDirection.Incoming && entry.Other.Length == 0)
                {
                    var caller = Get(message, "CallerIDNum");
                    if (caller.Length > 0 && !string.Equals(caller, _extension, StringComparison.OrdinalIgnoreCase))
                        entry.Other = caller;
                }
                else if (entry.Direction == CallDirection.Outgoing && entry.Other.Length == 0 && connected.Length > 0)
                    entry.Other = connected;

                var state = Get(message, "ChannelState");
                CallState newState;
                // "6" gives Connected in either direction; "4" or "5" gives Ringing only for
                // incoming calls. Every other value produces no event.
                if (state == "6")
                    newState = CallState.Connected;
                else if ((state == "4" || state == "5") && entry.Direction == CallDirection.Incoming)
                    newState = CallState.Ringing;
                else
                    return null;
                // Compared with Last, so a second "6" after Connected stays silent.
                return entry.Last != newState ? Build(uniqueId, entry, newState, eventName) : null;

            case "Hangup":
                if (entry is null)
                    return null;
                // The entry is removed before Build, which still updates the detached entry.
                _calls.Remove(uniqueId);
                return entry.Last != CallState.Ended ? Build(uniqueId, entry, CallState.Ended, eventName) : null;

            default:
                return null;
        }
    }

    private TapiCallEventArgs Build(string id, Entry entry, CallState state, string providerState)
    {
        // Last is set only here, and the duplicate checks read it.
        entry.Last = state;
        var outgoing = entry.Direction == CallDirection.Outgoing;
        // Example: an incoming call from "200" to extension "100" gives CallerId "200" and
        // CalledId "100". For outgoing calls the two are swapped.
        return new TapiCallEventArgs
        {
            CallId = id,
            CallerId = outgoing ? _extension : entry.Other,
            CalledId = outgoing ? entry.Other : _extension,
            LineName = _extension,
            State = state,
            Direction = entry.Direction,
            ProviderState = providerState,
            Timestamp = DateTime.Now,
        };
    }

    /// <summary>
    /// Missing headers become "" and values are trimmed, so the length checks treat absent and
    /// blank headers alike.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> message, string key) =>
        message.TryGetValue(key, out var value) ? value.Trim() : string.Empty;

    private sealed class Entry
    {
        internal CallDirection Direction;
        internal CallState Last;
        internal string Other = string.Empty;
        internal string Channel = string.Empty;
    }

    // e.g. "PJSIP/100-00000003" or "SIP/100-00000003"
    private static readonly Regex ChannelPattern = new(
        @"^(?:PJSIP|SIP|IAX2|DAHDI)/(?<ext>[^-@/]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly Dictionary<string, Entry> _calls = new(StringComparer.Ordinal);
    private readonly string _extension;
    /// <summary>
    /// Concurrent because ExpectOriginated and ForgetOriginated run without the _calls lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _originated = new(StringComparer.Ordinal);
    internal const string OriginatePrefix = "elledex-";
}
