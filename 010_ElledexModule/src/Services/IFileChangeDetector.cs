/*
 * Defines records for planned file moves, for move progress and for generic progress reports.
 */
namespace Elledex.Module.Services;

public record FileMove(string Source, string Target);

public record FileMoveProgress(FileMovePhase Phase, int Current, int Total, string FileName);

public record ProgressInfo(int Current, int Total, string Message);
