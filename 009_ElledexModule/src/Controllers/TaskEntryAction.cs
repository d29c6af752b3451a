namespace Elledex.Module.Controllers
{
    /// <summary>What happens to a task entry that is given to another task.</summary>
    public enum TaskEntryAction
    {
        /// <summary>The entry leaves its task and belongs to the other task.</summary>
        Move,
        /// <summary>The other task gets a copy of the entry with its own copy of the file.</summary>
        Copy,
        /// <summary>The other task gets an entry showing the same file.</summary>
        Link
    }
}
