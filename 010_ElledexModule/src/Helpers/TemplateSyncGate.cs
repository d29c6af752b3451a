using System;
using System.Threading;


namespace Elledex.Module.Helpers {


    /// <summary>
    /// Sperre + Zähler für Sync-Läufe im Vorlagenordner. Läufe werden nacheinander ausgeführt,
    /// IsRunning meldet, ob gerade einer läuft.
    /// </summary>
    public sealed class TemplateSyncGate {
        private int running;
        private readonly Lock sync = new();

        /// <summary>
        /// Volatile read so IsRunning can be polled without taking the lock.
        /// </summary>
        public bool IsRunning => Volatile.Read(ref running) > 0;


        public T Execute<T>(Func<T> work) {
            ArgumentNullException.ThrowIfNull(work);
            // The lock makes runs strictly sequential. It is not reentrant across threads, but the
            // same thread may nest, which lifts running above 1.
            lock (sync) {
                System.Threading.Interlocked.Increment(ref running);
                try { return work(); }
                finally { System.Threading.Interlocked.Decrement(ref running); }
            }
        }
        /// <summary>
        /// The wrapper returns a dummy 0 so both overloads share one locking path.
        /// </summary>
        public void Execute(Action work) { ArgumentNullException.ThrowIfNull(work); Execute(() => { work(); return 0; }); }
    }
}
