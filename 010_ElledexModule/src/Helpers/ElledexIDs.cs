using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Helpers;

/// <summary>
/// Elledex' own readable object IDs: a letter followed by eleven digits of the current tick count
/// (the format the contact import uses, e.g. "A63845612345"): "A" for contacts (OIContactID), "V"
/// for tasks (OITaskID) and "S" for task stacks (StapleID). The eleven digits count in steps of
/// 10 ms; within the process each new number is above the one before, so two IDs made in quick
/// succession never collide.
/// </summary>
public static class ElledexIDs
{
    private static readonly object SyncRoot = new();
    private static long lastNumber;

    /// <summary>Gives the contact a new OIContactID.</summary>
    public static void SetOIContactID(Contact contact)
    {
        ArgumentNullException.ThrowIfNull(contact);
        contact.OIContactID = NewID("A");
    }

    /// <summary>Gives the task a new OITaskID.</summary>
    public static void SetOITaskID(Task task)
    {
        ArgumentNullException.ThrowIfNull(task);
        task.OITaskID = NewID("V");
    }

    /// <summary>Gives the task a new StapleID; tasks copied from it take it over.</summary>
    public static void SetStapleID(Task task)
    {
        ArgumentNullException.ThrowIfNull(task);
        task.StapleID = NewID("S");
    }

    /// <summary>
    /// The prefix followed by eleven digits of the tick count, starting at its third digit.
    /// </summary>
    public static string NewID(string prefix)
    {
        long number = long.Parse(DateTime.Now.Ticks.ToString().Substring(2, 11));
        lock (SyncRoot)
        {
            number = Math.Max(number, lastNumber + 1);
            lastNumber = number;
        }
        return prefix + number.ToString("D11");
    }
}
