namespace Elledex.Module;

/// <summary>
/// Image names of the application's image library used by Elledex actions.
/// </summary>
public static class Icons
{
    /// <summary>Export (e.g. sending appointments to Lexware).</summary>
    public const string Export = "Action_Export";

    /// <summary>The task business object's image, as on Task ("BO_Task").</summary>
    public const string Task = "BO_Task";
}
