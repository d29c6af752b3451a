using DevExpress.ExpressApp.Win;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Services;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.Win.Services;

/// <summary>
/// WinForms <see cref="ITaskViewUpdaterFactory"/>. It looks for the open window whose detail
/// view shows the task with the given <c>taskOid</c>. The returned <see cref="PostedTaskViewUpdater"/>
/// runs its work through <see cref="IUiDispatcher"/>, so WinForms state is only touched on the
/// UI thread.
///
/// The task is resolved again inside the posted callback, because the window's view may be
/// gone by the time the callback runs.
/// </summary>
public sealed class WinTaskViewUpdaterFactory : ITaskViewUpdaterFactory
{
    private IApplicationProvider applicationProvider;

    public WinTaskViewUpdaterFactory(IApplicationProvider applicationProvider) => this.applicationProvider = applicationProvider;

    public ITaskViewUpdater? Create(Guid taskOid, IUiDispatcher ui, Action<Exception>? onError = null)
    {
        // Any other application type yields no window, so the method returns null and nothing is
        // posted.
        var win = this.applicationProvider.Application as WinApplication;
        // Only the first window whose detail view shows this task is updated; other windows on the
        // same task are left alone.
        var window = win?.ShowViewStrategy.Windows.FirstOrDefaultWindowDetailViewFromTaskID(taskOid);

        if (window.IsNull())
            return null;

        // Post re-resolves the live Task inside its callback; the window-bound view
        // can be disposed between Create and the callback.
        ITaskViewUpdater factory() => window.View?.CurrentObject is not Task t || t.Oid != taskOid
            ? null
            : new WinTaskViewUpdater(window, window.View.ObjectSpace, t);

        // Nothing touches the view here; the updater is only built inside the posted callback,
        // where a closed view makes the factory return null.
        return new PostedTaskViewUpdater(ui.Post, factory, onError);
    }
}
