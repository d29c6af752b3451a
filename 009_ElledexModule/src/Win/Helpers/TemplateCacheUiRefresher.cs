/*
 * Turns cache Changed events, which may arrive on any thread, into refresh calls on the thread
 * that called Start. Bursts of events collapse into one call. Start captures that thread's
 * SynchronizationContext and subscribes; Stop unsubscribes and drops the context.
 */
using System;
using System.Threading;
using Elledex.Module.Helpers;

namespace Elledex.Module.Win.Helpers;

/// <summary>
/// Marshals template-cache change notifications onto the UI thread.
/// </summary>
public sealed class TemplateCacheUiRefresher
{
    private readonly TemplateFolderCache cache;
    private readonly Func<bool> canRefresh;
    private readonly Action refresh;
    private SynchronizationContext? uiContext;
    private int refreshPending;
    private volatile bool started;

    public TemplateCacheUiRefresher(TemplateFolderCache cache, Func<bool> canRefresh, Action refresh)
    {
        this.cache = cache ?? throw new ArgumentNullException(nameof(cache));
        this.canRefresh = canRefresh ?? throw new ArgumentNullException(nameof(canRefresh));
        this.refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
    }

    public void Start()
    {
        uiContext = SynchronizationContext.Current;
        _ = Interlocked.Exchange(ref refreshPending, 0);
        started = true;
        cache.Changed += Cache_Changed;
    }

    public void Stop()
    {
        cache.Changed -= Cache_Changed;
        started = false;
        uiContext = null;
        _ = Interlocked.Exchange(ref refreshPending, 0);
    }

    private void Cache_Changed(object? sender, EventArgs e)
    {
        SynchronizationContext? context = uiContext;
        // With no context, because Start ran off a UI thread or Stop was called, events are
        // ignored. A pending flag already at 1 means a refresh is queued, so further changes merge
        // into it.
        if (context is null || Interlocked.Exchange(ref refreshPending, 1) != 0)
        {
            return;
        }

        context.Post(static state => ((TemplateCacheUiRefresher)state!).Refresh(), this);
    }

    private void Refresh()
    {
        // The flag is cleared before refreshing, so a change during the refresh queues another
        // pass.
        _ = Interlocked.Exchange(ref refreshPending, 0);
        // A post queued before Stop still runs, so started is checked again here.
        if (!started || !canRefresh())
        {
            return;
        }

        refresh();
    }
}
