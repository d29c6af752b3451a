/*
 * Merged log entries plus the number of lines discarded while reading.
 */
namespace Elledex.Module.Services.BranchMoveLog;

public record BranchMoveLogReadResult(IReadOnlyList<BranchMoveLogLine> Entries,
                                         int SkippedLines);
