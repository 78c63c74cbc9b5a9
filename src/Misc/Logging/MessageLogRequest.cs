/*
 * Carries one log message for LogObject.WriteMessage, which reads its priority to choose the file,
 * database and trace targets, and its other fields to build the line and the table row. The first
 * constructor stamps the current time and sets the type to Message. The second sets no profile or
 * account, and keeps the given time only for ActualTime. The setters are private, so a request
 * cannot change after it is built.
 */
using System;

namespace Quaretix.InShop.Misc.Logging
{
    /// <summary>
    /// One message for <see cref="LogObject.WriteMessage"/>: target log, priority
    /// (1 = most important ... 6 = debug), profile/account it concerns, text and description.
    /// </summary>
    public class MessageLogRequest
    {
        public MessageLogRequest(LogFileIdentifier logFile, int priority, int idProfile, int idAccount, string message, string description)
        {
            LogFile = logFile;
            Priority = priority;
            IDProfile = idProfile;
            IDAccount = idAccount;
            Message = message;
            Description = description;
            // DateTime.Now is local time. The file line shows it as yyyy-MM-dd HH:mm:ss, and the
            // table gets it as datDateTime.
            Time = DateTime.Now;
            RequestType = LogRequestType.Message;
        }

        /// <summary>
        /// IDProfile and IDAccount are not set here and stay 0, so the file line reads "profile=0
        /// account=0".
        /// </summary>
        public MessageLogRequest(LogFileIdentifier logFile, int priority, string message, string description, DateTime time, LogRequestType requestType)
        {
            LogFile = logFile;
            Priority = priority;
            Message = message;
            Description = description;
            RequestType = requestType;
            // Only ActualTime requests keep their own time; others are stamped now.
            Time = requestType == LogRequestType.ActualTime ? time : DateTime.Now;
        }

        public LogFileIdentifier LogFile { get; private set; }

        public int Priority { get; private set; }

        public int IDProfile { get; private set; }

        public int IDAccount { get; private set; }

        public string Message { get; private set; }

        public string Description { get; private set; }

        public DateTime Time { get; private set; }

        public LogRequestType RequestType { get; private set; }
    }
}
