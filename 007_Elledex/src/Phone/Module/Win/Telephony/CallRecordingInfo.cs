/*
 * Immutable records carrying recording metadata, download results, transcript text and analysis
 * output. The recording record mixes nullable positional fields with optional init-only details
 * such as the line name.
 */
using System;

namespace Elledex.Phone.Module.Win.Telephony;

public sealed record CallRecordingInfo(
    RecordingReference Reference,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    bool? IsArchived)
{
    public string? OtherParty { get; init; }
    public string? LineName { get; init; }
    public RecordingCapabilities Capabilities { get; init; }
}

public sealed record RecordingDownloadInfo(string? FileName, string? ContentType, long BytesWritten);

public sealed record CallTranscript(string Text);

public sealed record CallAnalysis(string? Summary, string? RawSentiment);
