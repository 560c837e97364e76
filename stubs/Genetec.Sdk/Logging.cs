// Stand-in for the Genetec Security Center SDK logging (Genetec.Sdk.Diagnostics.Logging): the host's
// logger is not here, so this one writes timestamped lines to the console. Debug and performance lines
// are written only when the environment variable GENETEC_LOG_DEBUG is set.
using System;

namespace Genetec.Sdk.Diagnostics.Logging
{
    public class TraceEntry
    {
        public string Message { get; set; }
        public string DetailedMessage { get; set; }
        public Exception Exception { get; set; }

        public override string ToString()
        {
            return Message + (string.IsNullOrEmpty(DetailedMessage) ? "" : " | " + DetailedMessage) + (Exception == null ? "" : " | " + Exception.Message);
        }
    }
}

namespace Genetec.Sdk.Diagnostics.Logging.Core
{
    public class Logger : IDisposable
    {
        private static readonly object consoleLock = new object();
        private static readonly bool debugEnabled = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GENETEC_LOG_DEBUG"));
        private readonly string m_name;

        private Logger(string name)
        {
            m_name = name;
        }

        public static Logger CreateInstanceLogger(object owner) => new Logger(owner?.GetType().Name);
        public static Logger CreateInstanceLogger(object owner, string name) => new Logger(name);
        public static Logger CreateClassLogger(Type type) => new Logger(type?.Name);

        public void TraceDebug(string message) => Write("DEBUG", message, true);
        public void TraceDebug(TraceEntry entry) => Write("DEBUG", entry?.ToString(), true);
        public void TraceInformation(string message) => Write("INFO", message);
        public void TraceInformation(TraceEntry entry) => Write("INFO", entry?.ToString());
        public void TracePerformance(string message) => Write("PERF", message, true);
        public void TracePerformance(TraceEntry entry) => Write("PERF", entry?.ToString(), true);
        public void TraceWarning(string format, params object[] args) => Write("WARN", Format(format, args));
        public void TraceWarning(Exception exception, string message) => Write("WARN", message + " | " + exception?.Message);
        public void TraceError(TraceEntry entry) => Write("ERROR", entry?.ToString());
        public void TraceError(Exception exception) => Write("ERROR", exception?.ToString());
        public void TraceError(Exception exception, string message) => Write("ERROR", message + " | " + exception?.Message);
        public void TraceError(string format, params object[] args) => Write("ERROR", Format(format, args));
        public void TraceFatal(Exception exception, string message) => Write("FATAL", message + " | " + exception?.Message);

        public void Dispose()
        {
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        private void Write(string level, string message, bool debugOnly = false)
        {
            if (debugOnly && !debugEnabled)
            {
                return;
            }
            lock (consoleLock)
            {
                Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} [{m_name}] {message}");
            }
        }
    }
}
