using System.Collections.Generic;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Services.BranchMoveLog
{
    /// <summary>Das Ergebnis, mit der Zahl der übersprungenen Zeilen als getrennter Wert, damit die Meldung sie nennt</summary>
    public record BranchMoveLogLoadResult(IReadOnlyList<BranchMoveLogEntry> Entries, int SkippedLines);
}
