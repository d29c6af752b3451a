/*
 * Decides whether the file path dialog is shown. A request forced by the user always wins;
 * otherwise the decision depends on the context and comes from one of two injected callbacks.
 */
using System;

namespace Elledex.Module.Services;

public sealed class FilePathDialogPolicy : IFilePathDialogPolicy
{
    private readonly Func<bool> showForNewDocument;
    private readonly Func<bool> showForOther;

    public FilePathDialogPolicy(Func<bool> showForNewDocument, Func<bool> showForOther)
    {
        this.showForNewDocument = showForNewDocument ?? throw new ArgumentNullException(nameof(showForNewDocument));
        this.showForOther = showForOther ?? throw new ArgumentNullException(nameof(showForOther));
    }

    /// <summary>
    /// The callbacks are evaluated on each call, so later changes to their underlying settings take
    /// effect without rebuilding the policy.
    /// </summary>
    public bool ShowAlways(FilePathDialogContext context, bool forcedByUser = false)
    {
        if (forcedByUser)
            return true;
        return context == FilePathDialogContext.NewDocument
            ? showForNewDocument()
            : showForOther();
    }
}
