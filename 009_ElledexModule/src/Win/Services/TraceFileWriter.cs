/*
 * Writes diagnostic lines to a size-capped log file from its own background thread. Write only
 * enqueues into a bounded queue. Run drains that queue and passes each line to Append, which opens
 * the file lazily and, once the file has reached maxBytes, moves it to the ".1" backup and opens a
 * fresh one. The writer is flushed when the queue runs empty or when no line arrives within the
 * flush interval. Dispose completes the queue and waits up to five seconds for the thread.
 */
using System.Collections.Concurrent;
using System.Text;

namespace Elledex.Module.Win.Services;

/// <summary>
/// Diagnose-Protokoll: schreibt asynchron auf einem Hintergrund-Thread, hält eine Sicherung der
/// vorigen Datei und begrenzt die Dateigröße.
/// </summary>
public sealed class TraceFileWriter : IDisposable {
    /// <summary>
    /// Once this many lines are waiting, TryAdd in Write returns false without blocking and the
    /// line is dropped.
    /// </summary>
    private const int QueueCapacity = 10_000;

    private readonly string path;
    private readonly long maxBytes;
    private readonly int flushIntervalMs;
    private readonly BlockingCollection<string> queue = new( new ConcurrentQueue<string>(), QueueCapacity );
    private readonly Thread thread;

    public TraceFileWriter( string path, long maxBytes, TimeSpan flushInterval ) {
        ArgumentException.ThrowIfNullOrWhiteSpace( path );
        this.path = path;
        this.maxBytes = maxBytes;
        // Clamped to at least 1 ms; a zero TimeSpan gives 1, so the wait in Run is never zero.
        flushIntervalMs = Math.Max( 1, (int)flushInterval.TotalMilliseconds );
        // As a background thread it does not keep the process alive, so lines still queued are
        // only written if Dispose runs first.
        thread = new Thread( Run ) { IsBackground = true, Name = "TraceFileWriter" };
        thread.Start();
    }

    /// <summary>Die Sicherung liegt neben der aktiven Datei.</summary>
    public static string GetBackupPath( string path ) =>
        Path.Combine( Path.GetDirectoryName( path ) ?? "", Path.GetFileNameWithoutExtension( path ) + ".1" + Path.GetExtension( path ) );

    /// <summary>Nach dem Beenden oder bei voller Warteschlange geht die Zeile verloren – Fehler erreichen nie den Aufrufer.</summary>
    public void Write( string line ) {
        try {
            // After CompleteAdding, TryAdd throws InvalidOperationException, and the catch below
            // swallows it.
            queue.TryAdd( line );
        } catch( InvalidOperationException ) {
        }
    }

    public void Dispose() {
        try {
            // Lets Run exit once the queue is drained; if the queue was already disposed, this
            // throws and Dispose returns.
            queue.CompleteAdding();
        } catch( ObjectDisposedException ) {
            return;
        }
        // The queue is disposed only if the thread ended in time, because Run may still be taking
        // from it otherwise.
        if( thread.Join( TimeSpan.FromSeconds( 5 ) ) )
            queue.Dispose();
    }

    private void Run() {
        StreamWriter? writer = null;
        try {
            while( true ) {
                // TryTake returns false on timeout and when the queue is completed and empty; both
                // cases flush, and only the second ends the loop.
                if( !queue.TryTake( out var line, flushIntervalMs ) ) {
                    Flush( writer );
                    if( queue.IsCompleted )
                        return;
                    continue;
                }
                try {
                    writer = Append( writer, line );
                    // Flushes only when the backlog is empty, so a burst of lines costs a single
                    // flush.
                    if( queue.Count == 0 )
                        Flush( writer );
                } catch( Exception ) {
                    // After a failed open, rotation or write, the writer is dropped and the next
                    // line reopens the file; the failed line is lost.
                    writer?.Dispose();
                    writer = null;
                }
            }
        } finally {
            writer?.Dispose();
        }
    }

    private static void Flush( StreamWriter? writer ) {
        try {
            writer?.Flush();
        } catch( Exception ) {
        }
    }

    private StreamWriter Append( StreamWriter? writer, string line ) {
        writer ??= Open();
        // Checked before each line is written, using the stream's current length; a file at or
        // above maxBytes is rotated before the next line.
        if( writer.BaseStream.Length >= maxBytes ) {
            writer.Dispose();
            // Overwrites any earlier backup, so only one previous file is kept.
            File.Move( path, GetBackupPath( path ), overwrite: true );
            writer = Open();
        }
        writer.WriteLine( line );
        return writer;
    }

    private StreamWriter Open() {
        Directory.CreateDirectory( Path.GetDirectoryName( path ) ?? "." );
        // Append mode continues an existing file across runs. The share flags let other processes
        // read the log while it is open, and the encoding writes no BOM.
        return new StreamWriter( new FileStream( path, FileMode.Append, FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete ), new UTF8Encoding( false ) );
    }
}
