namespace Elledex.Module.Services;

/// <summary>
/// Where the file path options dialog would be shown.
/// </summary>
public enum FilePathDialogContext
{
    /// <summary>A new document is created (e.g. from a template).</summary>
    NewDocument,
    /// <summary>Mails are dropped onto a task.</summary>
    MailDrop,
}

/// <summary>
/// Decides whether the file path options dialog is always shown, or only when the automatic
/// path cannot be used.
/// </summary>
public interface IFilePathDialogPolicy
{
    bool ShowAlways(FilePathDialogContext context, bool forcedByUser = false);
}
