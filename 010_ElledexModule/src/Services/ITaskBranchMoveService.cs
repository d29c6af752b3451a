using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Module.Services;

/// <summary>
/// Moves tasks (with their subtasks and files) to another branch; one move runs at a time.
/// </summary>
public interface ITaskBranchMoveService
{
    /// <summary>True while a move runs.</summary>
    bool IsRunning { get; }

    /// <summary>Raised when IsRunning changes.</summary>
    event EventHandler IsRunningChanged;

    System.Threading.Tasks.Task<TaskBranchMoveResult> MoveAsync(IEnumerable<Guid> taskOids, DocumentPathConfig target);
}
