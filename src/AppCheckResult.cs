using System;
using System.Collections.Generic;

namespace Quaretix.InShop
{
    /// <summary>
    /// Options passed to every app checker by RunAppChecks / RunAppChecksAsync.
    /// </summary>
    public class AppCheckOptions
    {
        /// <summary>
        /// When true, the checkers append a "DURATION: ..." line to their messages.
        /// </summary>
        public bool IncludeDuration { get; set; }
    }

    /// <summary>
    /// The outcome of one app health check: its name, a status and the report lines. Adding a
    /// warning raises the status to WITHPROBLEMS, an error to FAILED and a main info to OK; the
    /// status never goes down by adding a message (the enum is ordered from no information to
    /// failure), and plain info lines leave it as it is.
    /// </summary>
    public class AppCheckResult
    {
        private readonly List<string> _messages = new List<string>();
        private int _mainInfoCount;

        public AppCheckResult()
        {
            Status = ShopManager.AppCheckStatus.UNKNOWN;
        }

        public string CheckName { get; set; }

        public ShopManager.AppCheckStatus Status { get; set; }

        /// <summary>
        /// Report lines in order, each prefixed with its kind ("ERROR: ", "WARNING: ", "INFO: ");
        /// the checkers also add their own lines ("DURATION: ...", "CHECK FAILED: ...").
        /// </summary>
        public List<string> Messages
        {
            get { return _messages; }
        }

        /// <summary>
        /// Adds an error line and marks the result FAILED (CHECK_FAILED stays).
        /// </summary>
        public void AddError(string format, params object[] args)
        {
            _messages.Add("ERROR: " + formatMessage(format, args));
            raiseStatus(ShopManager.AppCheckStatus.FAILED);
        }

        /// <summary>
        /// Adds a warning line and marks the result WITHPROBLEMS unless it is already worse.
        /// </summary>
        public void AddWarning(string format, params object[] args)
        {
            _messages.Add("WARNING: " + formatMessage(format, args));
            raiseStatus(ShopManager.AppCheckStatus.WITHPROBLEMS);
        }

        /// <summary>
        /// Adds an info line; the status does not change.
        /// </summary>
        public void AddInfo(string format, params object[] args)
        {
            _messages.Add("INFO: " + formatMessage(format, args));
        }

        /// <summary>
        /// Adds the headline info of the check (what was found working); main infos come first in
        /// the report, in the order they were added. A result without any status yet becomes OK;
        /// a worse status stays.
        /// </summary>
        public void AddMainInfo(string format, params object[] args)
        {
            _messages.Insert(_mainInfoCount, "INFO: " + formatMessage(format, args));
            _mainInfoCount++;
            raiseStatus(ShopManager.AppCheckStatus.OK);
        }

        public override string ToString()
        {
            return CheckName + ": " + Status.ToString() + Environment.NewLine + string.Join(Environment.NewLine, _messages);
        }

        private void raiseStatus(ShopManager.AppCheckStatus status)
        {
            if (Status < status)
                Status = status;
        }

        /// <summary>
        /// A message without arguments is taken as it is, so braces in error texts are safe.
        /// </summary>
        private static string formatMessage(string format, object[] args)
        {
            if (format == null)
                return string.Empty;
            if (args == null || args.Length == 0)
                return format;
            return string.Format(format, args);
        }
    }
}
