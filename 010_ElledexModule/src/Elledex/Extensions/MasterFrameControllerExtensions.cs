using DevExpress.ExpressApp;
using DevExpress.Xpo.DB.Exceptions;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Services;

namespace Elledex.Extensions;

/// <summary>
/// Helpers around MasterFrameController: the frame of the detail view that contains a nested
/// view, and committing with a check for changes made by others in the meantime.
/// </summary>
public static class MasterFrameControllerExtensions
{
    /// <summary>
    /// For a nested frame, the frame of the detail view that contains it (set by
    /// MasterFrameController); for any other frame the frame itself.
    /// </summary>
    public static Frame GetMasterFrame(this Frame frame)
    {
        if (frame is null) return null;
        return frame.GetController<MasterFrameController>()?.MasterFrame ?? frame;
    }

    /// <summary>
    /// Commits the object space when it holds changes. If another user saved the same data in the
    /// meantime (optimistic locking conflict), the user is asked whether to discard the own
    /// changes and load the current state; otherwise the changes stay unsaved in the object
    /// space. Returns true when the changes were saved (or there were none).
    /// </summary>
    public static bool CommitChangesWithConflictCheck(this IObjectSpace os, object currentObject, Frame frame)
    {
        ArgumentNullException.ThrowIfNull(os);
        if (!os.IsModified) return true;
        try
        {
            os.CommitChanges();
            return true;
        }
        catch (Exception ex) when (ex is LockingException || ex.InnerException is LockingException)
        {
            var messaging = frame?.Application?.ServiceProvider?.MessagingService;
            if (messaging is null) throw;
            var caption = currentObject?.ToString();
            var message = $"'{(string.IsNullOrWhiteSpace(caption) ? "Der Datensatz" : caption)}' wurde inzwischen von einem anderen Benutzer geändert."
                + Environment.NewLine + Environment.NewLine
                + "Sollen Ihre Änderungen verworfen und der aktuelle Stand geladen werden? Bei 'Nein' bleiben Ihre Änderungen ungespeichert erhalten.";
            // The Windows messaging service answers synchronously; the task is complete here.
            if (messaging.GetUserChoiceAsync(message, "Speicherkonflikt").GetAwaiter().GetResult())
            {
                os.Refresh();
            }
            return false;
        }
    }
}
