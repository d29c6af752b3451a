namespace Elledex.Module.Services;

/// <summary>
/// Phases of moving a task's files to another root path, in their order.
/// </summary>
public enum FileMovePhase
{
    /// <summary>The files are copied to the new path.</summary>
    Copy,
    /// <summary>The changed paths are saved (Current and Total are 0).</summary>
    Save,
    /// <summary>The original files are deleted after the save.</summary>
    DeleteOriginals,
}
