namespace Elledex.Module.BusinessObjects;

/// <summary>
/// Values of Absence.Status (the int status of the shared Event table). A new absence starts as
/// Pending, the value the Absence constructor sets.
/// </summary>
public static class AbsenceStatus
{
    public const int Pending = 2;
}
