/*
 * Plain data types for a telephony archive: history and recording queries carry a time window, a
 * continuation token and a page size, paged results come back as ArchivePage with the items and a
 * token, and ContentResult pairs an optional value with its availability and an optional message.
 */
namespace Elledex.Phone.Module.Win.Telephony;

/// <summary>
/// Value may be null, so a result can report its availability and message without carrying content.
/// </summary>
public sealed record ContentResult<T>(ContentAvailability Availability, T? Value, string? Message = null) where T : class;
public sealed record CallReference(string ProviderConnectionId, string ArchiveCallId);
public sealed record RecordingReference(string ProviderConnectionId, string RecordingId);

public sealed class CallHistoryQuery {
	public DateTimeOffset From { get; init; }
	public DateTimeOffset Until { get; init; }
	public string? LineName { get; init; }
	public string? ContinuationToken { get; init; }
	/// <summary>
	/// Unless an initializer sets it, each query asks for 100 entries per page.
	/// </summary>
	public int PageSize { get; init; } = 100;
}

public sealed class RecordingQuery {
	public DateTimeOffset From { get; init; }
	public DateTimeOffset Until { get; init; }
	public string? ContinuationToken { get; init; }
	public int PageSize { get; init; } = 100;
}

public sealed class CallStartRequest {
	public string Destination { get; init; } = string.Empty;
	/// <summary>Optional source line for the call.</summary>
	public string? SourceLine { get; init; }
	public TimeSpan? Timeout { get; init; }
}

public sealed record CallHistoryEntry(
	CallReference Reference,
	string? CallerId,
	string? CalledId,
	string? SourceLine,
	string? DestinationLine,
	DateTimeOffset? StartedAt,
	DateTimeOffset? EndedAt,
	bool? Answered,
	bool IsSegment);

public sealed record ArchivePage<T>(IReadOnlyList<T> Items, string? ContinuationToken);
