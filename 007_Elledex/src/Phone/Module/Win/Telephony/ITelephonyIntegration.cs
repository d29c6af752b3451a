/*
 * Declares the contracts a telephony provider integration exposes: an event source with start,
 * stop, poll and async disposal, plus narrow interfaces for call control, history, recordings,
 * transcripts, analysis and call actions. ITelephonyIntegration combines the event source with all
 * those operations in one type, and its Capabilities flags report which of them a provider
 * supports. ITelephonySessionStore keeps opaque state strings per connection and scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Phone.Module.Win.Telephony {
	/// <summary>
	/// Being IAsyncDisposable, an event source is released with await DisposeAsync. Subscribers
	/// attach to CallStateChanged and ErrorOccurred before StartAsync; the TapiCallEventArgs and
	/// TelephonyErrorEventArgs types are not shown here. PollOnceAsync is a separate one-shot call
	/// alongside StartAsync.
	/// </summary>
	public interface ICallEventSource : IAsyncDisposable {
		string ConnectionId { get; }
		bool IsRunning { get; }

		event EventHandler<TapiCallEventArgs> CallStateChanged;
		event EventHandler<TelephonyErrorEventArgs> ErrorOccurred;

		Task StartAsync(CancellationToken cancellationToken = default);
		Task StopAsync();
		Task PollOnceAsync(CancellationToken cancellationToken = default);
	}

	/// <summary>
	/// Unlike the other connection-bound interfaces, this one is synchronously disposable through
	/// IDisposable.
	/// </summary>
	public interface IArchiveProvider : IDisposable {
		string ConnectionId { get; }
	}

	/// <summary>
	/// Internal, so only code in this assembly can see or implement it.
	/// </summary>
	internal interface IConnectionHealth {
		bool IsHealthy { get; }
	}

	/// <summary>
	/// Load and Save use the same connectionId and scope pair as the key. The snapshot string is
	/// stored as given.
	/// </summary>
	public interface ITelephonySessionStore {
		string Load(string connectionId, string scope);
		void Save(string connectionId, string scope, string snapshot);
	}

	/// <summary>
	/// StartCallAsync has the same signature as the one on ITelephonyIntegration.
	/// </summary>
	public interface ICallControlProvider : IAsyncDisposable {
		string ConnectionId { get; }
		Task StartCallAsync(CallStartRequest request, CancellationToken cancellationToken = default);
	}

	public interface ICallHistoryProvider {
		Task<ArchivePage<CallHistoryEntry>> GetCallHistoryAsync(CallHistoryQuery query, CancellationToken cancellationToken = default);
	}

	public interface ICallRecordingProvider {
		Task<ArchivePage<CallRecordingInfo>> GetVisibleRecordingsAsync(RecordingQuery query, CancellationToken cancellationToken = default);
		Task<IReadOnlyList<CallRecordingInfo>> GetRecordingsAsync(CallReference call, CancellationToken cancellationToken = default);
		Task<RecordingDownloadInfo> DownloadRecordingAsync(RecordingReference recording, Stream destination, CancellationToken cancellationToken = default);
	}

	public interface ICallTranscriptProvider {
		Task<ContentResult<CallTranscript>> GetTranscriptAsync(RecordingReference recording, CancellationToken cancellationToken = default);
	}

	public interface ICallAnalysisProvider {
		Task<ContentResult<CallAnalysis>> GetAnalysisAsync(RecordingReference recording, CancellationToken cancellationToken = default);
	}

	/// <summary>
	/// ActionCapabilities reports through its Answer, HangUp, Transfer and Dtmf bits which of the
	/// four methods a caller may use.
	/// </summary>
	public interface ICallActionProvider {
		TelephonyCapabilities ActionCapabilities { get; }
		Task AnswerAsync(string callId, CancellationToken cancellationToken = default);
		Task HangUpAsync(string callId, CancellationToken cancellationToken = default);
		Task TransferAsync(string callId, string destination, CancellationToken cancellationToken = default);
		Task SendDigitsAsync(string callId, string digits, CancellationToken cancellationToken = default);
	}

	/// <summary>
	/// This interface inherits only ICallEventSource and re-declares the other operations. An
	/// integration is therefore not automatically an ICallControlProvider, ICallHistoryProvider or
	/// similar, unless it also implements those interfaces.
	/// </summary>
	public interface ITelephonyIntegration : ICallEventSource {
		TelephonyCapabilities Capabilities { get; }

		Task StartCallAsync(CallStartRequest request, CancellationToken cancellationToken = default);
		Task AnswerAsync(string callId, CancellationToken cancellationToken = default);
		Task HangUpAsync(string callId, CancellationToken cancellationToken = default);
		Task TransferAsync(string callId, string destination, CancellationToken cancellationToken = default);
		Task SendDigitsAsync(string callId, string digits, CancellationToken cancellationToken = default);

		/// <summary>
		/// The archive queries return one ArchivePage at a time, while GetRecordingsAsync returns
		/// the whole list for a single call.
		/// </summary>
		Task<ArchivePage<CallHistoryEntry>> GetCallHistoryAsync(CallHistoryQuery query, CancellationToken cancellationToken = default);
		Task<ArchivePage<CallRecordingInfo>> GetVisibleRecordingsAsync(RecordingQuery query, CancellationToken cancellationToken = default);
		Task<IReadOnlyList<CallRecordingInfo>> GetRecordingsAsync(CallReference call, CancellationToken cancellationToken = default);
		/// <summary>
		/// The recording is written into the destination stream the caller supplies.
		/// </summary>
		Task<RecordingDownloadInfo> DownloadRecordingAsync(RecordingReference recording, Stream destination, CancellationToken cancellationToken = default);
		Task<ContentResult<CallTranscript>> GetTranscriptAsync(RecordingReference recording, CancellationToken cancellationToken = default);
		Task<ContentResult<CallAnalysis>> GetAnalysisAsync(RecordingReference recording, CancellationToken cancellationToken = default);
	}
}
