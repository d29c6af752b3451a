namespace Elledex.Module.Controllers;

/// <summary>
/// A work item created in Azure DevOps: its id and web address, whether the branch link was added
/// and whether optional fields had to be left out because DevOps rejected them.
/// </summary>
public record DevOpsWorkItemResult(int Id, string Url, bool RepoLinked, bool OptionalSkipped);
