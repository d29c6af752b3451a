// Stand-in for DevExpress XPO logging (DevExpress.Xpo.Logger, DevExpress.Xpo.Logger.Transport): messages sent to a pluggable transport such as a named pipe.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace DevExpress.Xpo.Logger
{
    public enum LogMessageType { DbCommand, Exception, SessionEvent, Text }

    public partial class LogMessage
    {
        public LogMessage() { }
        public LogMessage(LogMessageType messageType, string messageText)
        {
            MessageType = messageType; MessageText = messageText; Date = DateTime.Now;
        }
        public LogMessageType MessageType { get; set; }
        public string MessageText { get; set; }
        public string Category { get; set; }
        public DateTime Date { get; set; }
        public TimeSpan Duration { get; set; }
        public override string ToString() => $"{Date:O} [{MessageType}] {Category} {MessageText}";
    }

    /// <summary>Receives log messages.</summary>
    public partial interface ILogger
    {
        int Capacity { get; }
        int Count { get; }
        bool Enabled { get; set; }
        void Log(LogMessage message);
        void Log(LogMessage[] messages);
        void ClearLog();
    }

    /// <summary>Process-wide logging switchboard: messages go to the transport set with SetTransport.</summary>
    public static partial class LogManager
    {
        public const string LogCategorySQL = "SQL";
        public const string LogCategorySessionEvents = "SessionEvents";

        public static ILogger Transport { get; private set; }

        public static void SetTransport(ILogger transport) => Transport = transport;

        public static void Log(string category, Func<string> messageFactory, DateTime start)
        {
            var t = Transport;
            if (t == null || !t.Enabled) return;
            t.Log(new LogMessage(category == LogCategorySQL ? LogMessageType.DbCommand : LogMessageType.SessionEvent, messageFactory())
            { Category = category, Duration = DateTime.Now - start });
        }

        public static void LogException(string category, Exception exception)
        {
            var t = Transport;
            if (t == null || !t.Enabled) return;
            t.Log(new LogMessage(LogMessageType.Exception, exception?.ToString()) { Category = category });
        }
    }
}

namespace DevExpress.Xpo.Logger.Transport
{
    /// <summary>Writes each message as a line to a named pipe when a reader (a profiler) listens on it; otherwise drops it.</summary>
    public partial class NamedPipeLogger : ILogger, IDisposable
    {
        public NamedPipeLogger(string pipeName) { PipeName = pipeName; }

        public string PipeName { get; }
        public int Capacity => 0;
        public int Count => 0;
        public bool Enabled { get; set; } = true;

        public void Log(LogMessage message) => Log(new[] { message });

        public void Log(LogMessage[] messages)
        {
            if (!Enabled || messages == null || messages.Length == 0) return;
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    pipe.Connect(10);
                    var sb = new StringBuilder();
                    foreach (var m in messages) sb.AppendLine(m?.ToString());
                    var bytes = Encoding.UTF8.GetBytes(sb.ToString());
                    pipe.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e) when (e is TimeoutException || e is IOException || e is UnauthorizedAccessException || e is PlatformNotSupportedException)
            {
                // No profiler is listening: the message is dropped.
            }
        }

        public void ClearLog() { }
        public void Dispose() { Enabled = false; }
    }
}
