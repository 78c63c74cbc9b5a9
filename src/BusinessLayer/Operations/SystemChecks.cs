using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// How often a system check is planned (dbo.SystemCheck.intFreqType). Stored values the enum
    /// does not know read as Other.
    /// </summary>
    public enum EnumSystemCheckFrequencyType
    {
        Other = 99
    }

    /// <summary>
    /// Result codes of a system check run that callers compare with (see
    /// ShopManager.EnumSystemCheckRunResult for the full list).
    /// </summary>
    public enum SystemCheckResultType
    {
        Success = 1
    }

    /// <summary>
    /// The outcome of one system check run: a result code (1 success, negative otherwise), the
    /// error and a message.
    /// </summary>
    public interface ISystemCheckRunResult
    {
        int Result { get; }
        string Error { get; }
        string Message { get; }
    }

    /// <summary>
    /// A system check implemented as a class (dbo.SystemCheck.strClassName) instead of a module
    /// action.
    /// </summary>
    public interface ISystemChecker
    {
        ISystemCheckRunResult PerformCheck(InShopModuleParametersTable parameters);
    }

    /// <summary>
    /// A system check run with its start and end time. The dates start at MinValue / MaxValue
    /// until the run sets them.
    /// </summary>
    public class SystemCheckRunResult : ISystemCheckRunResult
    {
        public SystemCheckRunResult()
        {
            StartDate = DateTime.MinValue;
            EndDate = DateTime.MaxValue;
        }

        public int Result { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    /// <summary>
    /// A system check is configured wrongly (no action and no class, or a class that is not a
    /// checker).
    /// </summary>
    [Serializable]
    public class ESystemCheckConfigError : Exception
    {
        public ESystemCheckConfigError(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// One configured system check (a row of dbo.SystemCheck): it runs a module action or a
    /// checker class, with its own stored parameters.
    /// </summary>
    public class SystemCheck
    {
        public int IDSystemCheck { get; set; }
        public string CheckIdent { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }
        public DateTime Inserted { get; set; }
        public DateTime ChangedOn { get; set; }
        public EnumSystemCheckFrequencyType FrequencyType { get; set; }
        public int MinHours { get; set; }
        public string Action { get; set; }

        /// <summary>
        /// "Namespace.Type" or "Namespace.Type, Assembly".
        /// </summary>
        public string ClassName { get; set; }

        /// <summary>
        /// The check's stored parameters as "name=value" pairs separated by '&amp;' or ';'
        /// (URL-encoded), e.g. "days=7&amp;limit=100".
        /// </summary>
        public string Params { get; set; }

        /// <summary>
        /// The start of the check's last logged run (dbo.SystemCheckLog), or DateTime.MinValue
        /// when it has never run.
        /// </summary>
        public DateTime GetLastRun(DBEngine dbEngine)
        {
            object value = dbEngine.ExecuteScalar(CommandType.Text,
                "SELECT MAX(datStartDate) FROM dbo.SystemCheckLog WHERE intIDSystemCheck = @intIDSystemCheck",
                new SqlParameter("@intIDSystemCheck", IDSystemCheck));
            if (value == null || value == DBNull.Value)
                return DateTime.MinValue;
            return Convert.ToDateTime(value);
        }

        /// <summary>
        /// The parameters for one run: the given ones, completed by the check's stored Params for
        /// keys the caller did not give.
        /// </summary>
        public InShopModuleParametersTable GetParametersTable(InShopModuleParametersTable parameters)
        {
            InShopModuleParametersTable result = new InShopModuleParametersTable(parameters);
            if (parameters != null)
                result.PrivateCall = parameters.PrivateCall;

            foreach (KeyValuePair<string, string> pair in UrlPath.ParseQueryString(Params))
            {
                if (!result.ContainsKey(pair.Key))
                    result.Add(pair.Key, pair.Value);
            }
            return result;
        }

        /// <summary>
        /// The assembly part of ClassName, or an empty string when it names none.
        /// </summary>
        public string GetAssembly()
        {
            if (string.IsNullOrEmpty(ClassName))
                return string.Empty;
            int comma = ClassName.IndexOf(',');
            if (comma < 0)
                return string.Empty;
            return ClassName.Substring(comma + 1).Trim();
        }

        /// <summary>
        /// The type part of ClassName.
        /// </summary>
        public string GetTypeName()
        {
            if (string.IsNullOrEmpty(ClassName))
                return string.Empty;
            int comma = ClassName.IndexOf(',');
            if (comma < 0)
                return ClassName.Trim();
            return ClassName.Substring(0, comma).Trim();
        }
    }
}
