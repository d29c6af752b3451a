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

    /// <summary>Moves the tasks to the branch and root path given directly.</summary>
    System.Threading.Tasks.Task<TaskBranchMoveResult> MoveAsync(IEnumerable<Guid> taskOids, Elledex.Module.BusinessObjects.MasterData.Branch? newBranch, string? newRootPath);

    /// <summary>True when the root path can be reached (checked before anything is moved).</summary>
    System.Threading.Tasks.Task<bool> IsRootPathAvailableAsync(string? rootPath);
}
