using System;
using System.Collections.Generic;

namespace Elledex.Module.Services;

/// <summary> Fehlgeschlagene Verschiebung eines einzelnen Vorgangs. </summary>
public record TaskMoveFailure(Guid TaskOid, string? Subject, string Error);

/// <summary> Ergebnis einer Verschiebung eines Asts samt Teilaufgaben. </summary>
public record TaskBranchMoveResult(
    bool Aborted,
    int Changed,
    IReadOnlyList<TaskMoveFailure> Failures,
    int SkippedFiles = 0,
    int MovedFiles = 0);
