/*
 * Ties a System.Timers.Timer to a control's handle through three pieces of state under one lock.
 * The wanted flag survives handle recreation, disposed blocks any restart, and a non-null timer
 * field means ticking. Start may be called before the handle exists, and the HandleCreated
 * subscription starts the timer later. Disposing the control disposes this object through its
 * Disposed subscription.
 */
using Elledex.Extensions;
using System;
using System.Linq;
using System.Threading;

namespace Elledex.Module.Win.Helpers
{
    /// <summary>
    /// Lifecycle-managed periodic work owned by a WinForms control.
    /// </summary>
    /// <remarks>
    /// The inner <see cref="System.Timers.Timer"/> exists only while the control's handle
    /// exists: it is torn down when the handle is destroyed and rebuilt when a new handle
    /// is created. Ticks run through
    /// <see cref="System.Windows.Forms.Control.BeginInvoke(Delegate)"/>, queue at most
    /// one pending update, and exceptions from the tick are saved rather than rethrown.
    /// </remarks>
    public sealed class ControlBoundTimer : IDisposable
    {
        /// <summary>
        /// Guards timer, wanted and disposed. The Elapsed and tick paths do not take it and
        /// coordinate through tickPending instead.
        /// </summary>
        private readonly Lock gate = new();
        private readonly System.Windows.Forms.Control owner;
        private readonly Action tick;
        private readonly double intervalMilliseconds;
        private System.Timers.Timer? timer;
        /// <summary>
        /// Start sets this flag and only Dispose clears it, so a recreated handle resumes ticking
        /// without another Start call.
        /// </summary>
        private bool wanted;
        private bool disposed;
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked. A value of 1 means a RunTick has
        /// been posted and has not finished yet.
        /// </summary>
        private int tickPending;

        public ControlBoundTimer(System.Windows.Forms.Control owner, double intervalMilliseconds, Action tick)
        {
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentNullException.ThrowIfNull(tick);
            // A zero or negative interval throws here, before any event subscription, so a failed
            // construction leaves the owner untouched.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(intervalMilliseconds);
            this.owner = owner;
            this.tick = tick;
            this.intervalMilliseconds = intervalMilliseconds;
            owner.HandleCreated += Owner_HandleCreated;
            owner.HandleDestroyed += Owner_HandleDestroyed;
            owner.Disposed += Owner_Disposed;
        }

        /// <summary>Whether the underlying timer is currently running.</summary>
        public bool IsRunning
        {
            get
            {
                using Lock.Scope scope = gate.EnterScope();
                return timer is not null;
            }
        }

        /// <summary>Begin periodic ticks now, or as soon as the owner's handle is created.</summary>
        public void Start()
        {
            using Lock.Scope scope = gate.EnterScope();
            if (disposed)
            {
                return;
            }

            wanted = true;
            // BeginInvoke needs a handle, so without one the start waits for Owner_HandleCreated.
            if (owner.IsHandleCreated)
            {
                StartCore();
            }
        }

        public void Dispose()
        {
            using (Lock.Scope scope = gate.EnterScope())
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                wanted = false;
                StopCore();
            }

            // Unsubscribing happens outside the lock. A repeated Dispose returns early above, so
            // this part runs once.
            owner.HandleCreated -= Owner_HandleCreated;
            owner.HandleDestroyed -= Owner_HandleDestroyed;
            owner.Disposed -= Owner_Disposed;
        }

        // gate must be held
        private void StartCore()
        {
            if (timer is not null)
            {
                return;
            }

            // A new timer starts with no tick counted as pending, so a flag left at 1 under the
            // previous handle cannot block new ticks.
            _ = Interlocked.Exchange(ref tickPending, 0);
            timer = new System.Timers.Timer(intervalMilliseconds);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        // gate must be held
        private void StopCore()
        {
            // The field is cleared first, so IsRunning reports false and a repeated call does
            // nothing.
            System.Timers.Timer? timer = this.timer;
            this.timer = null;
            if (timer is null)
            {
                return;
            }

            timer.Stop();
            timer.Elapsed -= Timer_Elapsed;
            timer.Dispose();
        }

        private void Owner_HandleCreated(object? sender, EventArgs e)
        {
            using Lock.Scope scope = gate.EnterScope();
            if (wanted && !disposed)
            {
                StartCore();
            }
        }

        private void Owner_HandleDestroyed(object? sender, EventArgs e)
        {
            using Lock.Scope scope = gate.EnterScope();
            StopCore();
        }

        private void Owner_Disposed(object? sender, EventArgs e)
        {
            Dispose();
        }

        private void Timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            if (disposed || owner.IsDisposed || !owner.IsHandleCreated)
            {
                return;
            }

            // While a tick is queued, further Elapsed events are dropped rather than queued. With
            // a 100 ms interval and a 350 ms tick, the tick runs back to back with no backlog.
            if (Interlocked.Exchange(ref tickPending, 1) == 1)
            {
                return;
            }

            try
            {
                // BeginInvoke can throw if the handle goes away after the check above. The flag is
                // then reset so a later Elapsed can try again.
                _ = owner.BeginInvoke((Action)RunTick);
            }
            catch (ObjectDisposedException)
            {
                _ = Interlocked.Exchange(ref tickPending, 0);
            }
            catch (InvalidOperationException)
            {
                _ = Interlocked.Exchange(ref tickPending, 0);
            }
        }

        private void RunTick()
        {
            try
            {
                // Checked again on the UI thread because disposal can happen between posting and
                // running.
                if (!disposed && !owner.IsDisposed)
                {
                    tick();
                }
            }
            catch (Exception exception)
            {
                // The exception is passed to Save and not rethrown, so the timer keeps running.
                exception.Save();
            }
            finally
            {
                // Resetting in finally lets the next Elapsed post again, even after an exception.
                Interlocked.Exchange(ref tickPending, 0);
            }
        }
    }
}
