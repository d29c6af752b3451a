/*
 * Records the outcome of a copy run: how many files were copied, each failed path with its
 * exception, and the sources.
 */
using System;
using System.Collections.Generic;

namespace Elledex.Extensions
{
    public sealed record CopyFailure(string Path, Exception Error);

    public sealed record CopyResult(int CopiedCount, IReadOnlyList<CopyFailure> Failures)
    {
        public bool Succeeded => Failures.Count == 0;

        public IReadOnlyList<string> SourceFiles { get; init; } = Array.Empty<string>();
    }
}
