/*
 * Lets only one caller hold a run at a time. TryEnter atomically flips a flag from 0 to 1 and
 * returns a handle, or null while a run is active; disposing the handle clears the flag.
 */
using System;
using System.Threading;

namespace Elledex.Module.Helpers;

public sealed class SingleRunGuard
{
    private int running;

    public bool IsRunning => Volatile.Read(ref running) == 1;

    public IDisposable? TryEnter()
    {
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
        {
            return null;
        }

        return new Releaser(this);
    }

    private sealed class Releaser : IDisposable
    {
        private readonly SingleRunGuard owner;
        private int released;

        public Releaser(SingleRunGuard owner)
        {
            this.owner = owner;
        }

        public void Dispose()
        {
            // Repeated Dispose calls release the guard only once.
            if (Interlocked.Exchange(ref released, 1) == 0)
            {
                Volatile.Write(ref owner.running, 0);
            }
        }
    }
}
