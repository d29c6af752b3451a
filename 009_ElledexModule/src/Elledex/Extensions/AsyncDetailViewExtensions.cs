using System;
using DevExpress.ExpressApp;

namespace Elledex.Extensions;

/// <summary>
/// Waiting for a detail view whose object is loaded after the view was created
/// (XafApplication.CreateDetailViewWithAsyncObjectLoad).
/// </summary>
public static class AsyncDetailViewExtensions
{
    extension(DetailView detailView)
    {
        /// <summary>
        /// Completes when the view has its current object, or when the view is closed without
        /// getting one; already completed when the view has its object.
        /// </summary>
        public System.Threading.Tasks.Task Initialization
        {
            get
            {
                if (detailView is null || detailView.IsDisposed || detailView.CurrentObject != null)
                    return System.Threading.Tasks.Task.CompletedTask;

                var loaded = new System.Threading.Tasks.TaskCompletionSource<bool>();
                EventHandler onChanged = null;
                EventHandler onClosed = null;
                void finish()
                {
                    detailView.CurrentObjectChanged -= onChanged;
                    detailView.Closed -= onClosed;
                    loaded.TrySetResult(true);
                }
                onChanged = (s, e) =>
                {
                    if (detailView.CurrentObject != null)
                        finish();
                };
                onClosed = (s, e) => finish();
                detailView.CurrentObjectChanged += onChanged;
                detailView.Closed += onClosed;
                return loaded.Task;
            }
        }
    }
}
