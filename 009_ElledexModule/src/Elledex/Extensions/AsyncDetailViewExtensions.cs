using System;
using System.Runtime.CompilerServices;
using System.Threading;
using DevExpress.ExpressApp;

namespace Elledex.Extensions;

/// <summary>
/// Detail views whose object is loaded after the view was created: the view (and its window)
/// appears at once, and the object is read by its key in the next turn of the UI message loop.
/// The Initialization property of such a view tells when the object is there.
/// </summary>
public static class AsyncDetailViewExtensions
{
    private static readonly ConditionalWeakTable<DetailView, System.Threading.Tasks.Task> Loading = new();

    /// <summary>
    /// Creates the detail view for the object's type in the given object space without an
    /// object, then loads the object by <paramref name="key"/> and makes it the current object.
    /// Without a UI synchronization context the object is loaded right away.
    /// </summary>
    public static DetailView CreateDetailViewWithAsyncObjectLoad(this XafApplication app, IObjectSpace os, object obj, object key)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(os);
        ArgumentNullException.ThrowIfNull(obj);

        var type = obj.GetType();
        var detailView = app.CreateDetailView(os, app.GetDetailViewId(type), true);
        var loaded = new System.Threading.Tasks.TaskCompletionSource<bool>();
        Loading.Remove(detailView);
        Loading.Add(detailView, loaded.Task);

        void load()
        {
            try
            {
                if (!detailView.IsDisposed)
                    detailView.CurrentObject = os.GetObjectByKey(type, key) ?? os.GetObject(obj);
                loaded.TrySetResult(true);
            }
            catch (Exception ex)
            {
                loaded.TrySetException(ex);
            }
        }

        var ui = SynchronizationContext.Current;
        if (ui is null)
            load();
        else
            ui.Post(_ => load(), null);
        return detailView;
    }

    extension(DetailView detailView)
    {
        /// <summary>
        /// Completes when the object of a view made by CreateDetailViewWithAsyncObjectLoad is
        /// loaded; already completed for every other view.
        /// </summary>
        public System.Threading.Tasks.Task Initialization
            => detailView is not null && Loading.TryGetValue(detailView, out var task) ? task : System.Threading.Tasks.Task.CompletedTask;
    }
}
