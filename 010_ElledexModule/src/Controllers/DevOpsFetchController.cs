/*
 * Declares immutable record types that carry repository, existing-item and work item status data,
 * and one computed property that decides from a work item's type and state whether it counts as
 * finished.
 */
namespace Elledex.Module.Controllers;

public record DevOpsRepoInfo(string Name, string DisplayName, string ProjectId, string RepoId, string DefaultBranch);

public record DevOpsExistingItem(int Id, string Title, string State);

/// <summary>
/// IsDone counts Closed as finished for any type, but counts Resolved only when Type is Bug,
/// ignoring case. So a Task in Resolved is not done.
/// </summary>
public record DevOpsWorkItemStatus(int Id, string Type, string State, string Title, string IntegrationBuild,
    double CompletedHours, IReadOnlyList<string> CommitMessages)
{
    /// <summary>True wenn das WorkItem als abgeschlossen gilt.</summary>
    public bool IsDone => string.Equals(State, "Closed", StringComparison.OrdinalIgnoreCase)
                          || (string.Equals(Type, "Bug", StringComparison.OrdinalIgnoreCase)
                              && string.Equals(State, "Resolved", StringComparison.OrdinalIgnoreCase));
}
