// Stand-in for the SDK's logging and its Disposable helper: each log line goes to standard error.
using System;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        void Trace(string message);
        void Info(string message);
        void Error(string message);
    }

    public class DtpLog : IDtpLog
    {
        private readonly string _logId;

        private DtpLog(string logId) => _logId = logId;

        public static IDtpLog Create(string logId) => new DtpLog(logId);

        public void Trace(string message) => Write("Trace", message);
        public void Info(string message) => Write("Info", message);
        public void Error(string message) => Write("Error", message);

        private void Write(string level, string message) => Console.Error.WriteLine($"[{_logId}] {level}: {message}");
    }
}

namespace Torritix.TechHub.Sdk.Common
{
    /// <summary>Runs the action when disposed; an exception from it is logged, not thrown.</summary>
    public sealed class Disposable(Action action, IDtpLog log) : IDisposable
    {
        public void Dispose()
        {
            try { action(); }
            catch (Exception ex) { log.Error(ex.ToString()); }
        }
    }
}
