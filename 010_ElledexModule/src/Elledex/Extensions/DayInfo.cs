namespace Elledex.Extensions;

/// <summary>
/// How a day is shown in the due date calendar (DueDateEditorHelper.GetDayInfo): its state with
/// colour, whether it is struck out, and the load of the day.
/// </summary>
public sealed class DayInfo
{
    public DateTime Date { get; set; }

    /// <summary>The day's state; a day that meets no other condition is free.</summary>
    public DueDateState State { get; set; } = DueDateState.Free;

    /// <summary>Tasks due on the day, or the percentage of the daily working time they take.</summary>
    public int CountOrPercentage { get; set; }

    public bool IsToday { get; set; }

    /// <summary>The day is the current due date of the task being edited.</summary>
    public bool IsDueDateOfTask { get; set; }

    /// <summary>The day cannot be chosen (shown struck out).</summary>
    public bool Strikeout { get; set; }
}
