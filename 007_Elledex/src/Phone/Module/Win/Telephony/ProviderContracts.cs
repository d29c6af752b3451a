/*
 * Provides shared enums for provider integrations: call direction and state, API error categories,
 * content availability, an internal event action, and two flag sets.
 */
using System;
using System.Threading;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Phone.Module.Win.Telephony {
	public enum CallDirection { Unknown, Incoming, Outgoing, Internal }

	/// <summary>
	/// This CallState lives in a different namespace from the bit-mask CallState under Controllers,
	/// and its values differ.
	/// </summary>
	public enum CallState { Unknown, Dialing, Ringing, Connected, Ended, Failed, Missed, Offering, OnHold }

	public enum TelephonyApiError {
		Authentication,
		Forbidden,
		EndpointUnavailable,
		RateLimited,
		Transport,
		Timeout,
		InvalidResponse,
		Other,
		TransientServer,
		InvalidRequest
	}

	public enum ContentAvailability {
		Available,
		NotFound,
		NotReady,
		NotSupported,
		Unknown
	}

	internal enum PhoneCallEventAction {
		Ignore,
		ShowToast,
		EndCall
	}

	/// <summary>
	/// Each capability is a separate bit, so capabilities combine. Example: LiveEvents | History |
	/// CallControl = 1 + 2 + 32 = 35.
	/// </summary>
	[Flags]
	public enum TelephonyCapabilities {
		None = 0,
		LiveEvents = 1 << 0,
		History = 1 << 1,
		Recordings = 1 << 2,
		Transcripts = 1 << 3,
		Analysis = 1 << 4,
		CallControl = 1 << 5,
		Answer = 1 << 6,
		HangUp = 1 << 7,
		Transfer = 1 << 8,
		Dtmf = 1 << 9
	}

	[Flags]
	public enum RecordingCapabilities {
		None = 0,
		Audio = 1 << 0,
		Transcript = 1 << 1,
		Analysis = 1 << 2
	}
}
