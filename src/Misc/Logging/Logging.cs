using System;

namespace Quaretix.InShop.Misc.Logging
{
    /// <summary>
    /// A sink for diagnostic text lines (e.g. the async-actions file log).
    /// </summary>
    public interface ILogger
    {
        void Write(string message);

        void Write(string message, Exception ex);

        void Write(Exception ex);

        void LogException(Exception ex, string source);
    }

    /// <summary>
    /// Severity values of the error log (Log_Errors.intSeverity): the higher, the more serious.
    /// </summary>
    public static class LogLevel
    {
        public const int Warning = 3;
        public const int Error = 5;
    }

    /// <summary>
    /// The message log a <see cref="MessageLogRequest"/> goes to; names the file Logs/&lt;name&gt;.log.
    /// </summary>
    public enum LogFileIdentifier
    {
        EventsLogFile = 1,
        ProfileLog = 2,
        DebugLog = 3
    }

    /// <summary>
    /// Kind of a message request. ActualTime: the entry carries the time given in the request
    /// (the moment the event happened) instead of the moment it is written.
    /// </summary>
    public enum LogRequestType
    {
        Message = 0,
        Error = 1,
        ActualTime = 2
    }
}
