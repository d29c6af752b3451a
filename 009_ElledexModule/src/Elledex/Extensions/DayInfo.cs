using System;

namespace Elledex.Extensions;

/// <summary>
/// How one day of the due-date calendar is shown: its state (free, orange, red, blocked, ...),
/// the workload of that day, and whether it is today or the task's own due date.
/// </summary>
public class DayInfo
{
    /// <summary>The day (date part only).</summary>
    public DateTime Date { get; set; }

    public DueDateState State { get; set; }

    /// <summary>Number of tasks due that day, or the share of the daily working time they take (in percent).</summary>
    public int CountOrPercentage { get; set; }

    public bool IsToday { get; set; }

    public bool IsDueDateOfTask { get; set; }

    /// <summary>The day is drawn struck out (it cannot take more tasks).</summary>
    public bool Strikeout { get; set; }
}
