/*
 * Moves contacts to another branch, or clears their branch, in batches and counts or lists the
 * tasks linked to those contacts. Contact keys are split into chunks of chunkSize, and each chunk
 * becomes one IN query. Each batch write uses its own object space, so a failed chunk leaves no
 * partial changes behind. GetMissingWriteRight is a separate pre-check for the branch write
 * permissions on contacts and tasks.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Security;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using System.Collections.Generic;
using System.Linq;

namespace Elledex.Module.Services;

/// <summary>
/// Every input key ends up in exactly one of the two lists.
/// </summary>
public record ContactBranchChangeResult(
    IReadOnlyList<System.Guid> Changed,
    IReadOnlyList<System.Guid> Failed);

public class ContactBranchMover
{
    private readonly XafApplication application;
    /// <summary>
    /// This value must be positive, because Chunk throws for sizes below one. For example, 1200
    /// keys with 500 give chunks of 500, 500 and 200.
    /// </summary>
    private readonly int chunkSize;

    public ContactBranchMover(XafApplication application, int chunkSize = 500)
    {
        this.application = application;
        this.chunkSize = chunkSize;
    }

    public int CountTasks(IReadOnlyList<System.Guid> contactOids, ContactTaskScope scope)
    {
        if (scope == ContactTaskScope.None)
            return 0;
        using var os = application.CreateObjectSpace(typeof(Task));
        // The per-chunk counts are added up. A task is counted once because it belongs to a single
        // contact.
        return contactOids.Chunk(chunkSize)
                          .Sum(chunk => os.GetObjectsQuery<Task>(GetTaskCriteria(chunk, scope)).Count());
    }

    public IReadOnlyList<System.Guid> GetTaskOids(IReadOnlyList<System.Guid> contactOids, ContactTaskScope scope)
    {
        if (scope == ContactTaskScope.None)
            return [];
        using var os = application.CreateObjectSpace(typeof(Task));
        return contactOids.Chunk(chunkSize)
                          .SelectMany(chunk => os.GetOids<Task>(GetTaskCriteria(chunk, scope)))
                          .ToArray();
    }

    /// <summary>
    /// CompletedOnly and OpenOnly add a status filter. Any other scope matches all tasks of the
    /// listed contacts.
    /// </summary>
    private static DevExpress.Data.Filtering.CriteriaOperator GetTaskCriteria(System.Guid[] contactOids, ContactTaskScope scope)
    {
        var contactOidsCriteria = new DevExpress.Data.Filtering.InOperator("Contact.Oid", contactOids);
        return scope switch {
            ContactTaskScope.CompletedOnly => DevExpress.Data.Filtering.CriteriaOperator.And(contactOidsCriteria,
                    new DevExpress.Data.Filtering.BinaryOperator(nameof(Task.Status), TaskStatus.Completed)),
            ContactTaskScope.OpenOnly => DevExpress.Data.Filtering.CriteriaOperator.And(contactOidsCriteria,
                    new DevExpress.Data.Filtering.BinaryOperator(nameof(Task.Status), TaskStatus.Completed, DevExpress.Data.Filtering.BinaryOperatorType.NotEqual)),
            _ => contactOidsCriteria
        };
    }

    public ContactBranchChangeResult SetBranch(IReadOnlyList<System.Guid> contactOids, int? branchOid)
    {
        var changed = new List<System.Guid>();
        var failed = new List<System.Guid>();

        // If a whole chunk fails, each key in it is retried on its own. In the worst case a
        // 500-key chunk costs 501 commits, but only the contacts that really fail end up in
        // Failed.
        foreach (var chunk in contactOids.Chunk(chunkSize))
        {
            if (TrySetBranch(chunk, branchOid))
            {
                changed.AddRange(chunk);
            }
            else
            {
                // einzeln nachfassen, damit ein einzelner Fehlschlag nicht den ganzen Chunk kostet
                foreach (var oid in chunk)
                    (TrySetBranch([oid], branchOid) ? changed : failed).Add(oid);
            }
        }
        return new ContactBranchChangeResult(changed, failed);
    }

    /// <summary>
    /// Any exception during loading or commit is swallowed and reported as false. Disposing the
    /// object space throws away the uncommitted changes, so nothing from a failed chunk is kept.
    /// </summary>
    private bool TrySetBranch(System.Guid[] oids, int? branchOid)
    {
        try
        {
            using var os = application.CreateObjectSpace(typeof(Contact));
            // A null branchOid clears the branch of each contact in the chunk.
            var branch = branchOid.HasValue ? os.GetObjectByKey<Branch>(branchOid.Value) : null;
            foreach (var contact in os.GetObjectsQuery<Contact>(new DevExpress.Data.Filtering.InOperator(nameof(Contact.Oid), oids)))
                contact.Branch = branch;
            CommitChanges(os, oids);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// This is an overridable commit step that receives the affected keys, for example to wrap the
    /// commit with extra work.
    /// </summary>
    protected virtual void CommitChanges(DevExpress.ExpressApp.IObjectSpace os, IReadOnlyList<System.Guid> contactOids)
        => os.CommitChanges();

    /// <summary>
    /// Returns the label of the first missing branch write right, checking contacts before tasks.
    /// It returns null when all required rights are granted or when there is no security strategy
    /// at all.
    /// </summary>
    public string GetMissingWriteRight(DevExpress.ExpressApp.IObjectSpace objectSpace, bool includeTasks)
    {
        var strategy = application.GetSecurityStrategy();
        if (strategy == null)
            return null;
        if (!strategy.IsGranted(new DevExpress.ExpressApp.Security.PermissionRequest(objectSpace, typeof(Contact), "Write", null, nameof(Contact.Branch))))
            return "Kontakte";
        if (includeTasks && !strategy.IsGranted(new DevExpress.ExpressApp.Security.PermissionRequest(objectSpace, typeof(Task), "Write", null, nameof(Task.Branch))))
            return "Vorgänge";
        return null;
    }
}
