/*
 * Part of the shop manager that handles logging, request timing, URL-rewrite micromodules, and the
 * module and tag layer. Database message and debug logging pass through the shared _LogLimiter and
 * logObject. Error logging resolves a module ID by name, first from the module manager or database
 * and then from the static _InnerModules table. It writes through the sp_write_log_error
 * procedure, falls back to a file log when that fails, and switches to a background write on a
 * separate connection while a transaction is open. Time logging feeds a per-instance tree and, for
 * requests flagged with timelog=1, a static tree that all instances share. The remaining methods
 * resolve module and tag files against the configured modules folder, cache tag precompilability,
 * page collections for collection tags, and forward actions to other ProcessAction overloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Configuration;

using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;

using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.LayoutModule;
using Quaretix.InShop.Misc.Configuration;
using Quaretix.InShop.Misc.Exceptions;
using Quaretix.InShop.Misc.Logging;
using Quaretix.InShop.Misc;
using Quaretix.InShop.Modules;
using WmoConfig = Quaretix.InShop.Modules.UrlRewriteMicropipeline.Configuration;
using WmoMica = Quaretix.InShop.Modules.UrlRewriteMicropipeline.Micromodules;
using Quaretix.InShop.Modules.UrlRewriteMicropipeline;

namespace Quaretix.InShop.ShopManager
{
    public partial class ShopManager : IDisposable, IBaseShopManager
    {
        /// <summary>
        /// Writes a profile-log entry at priority 1 with the active profile key and session account
        /// ID, but only when the limiter accepts the message. Any failure is swallowed, including a
        /// missing profile or session, so a logging problem never reaches the caller.
        /// </summary>
        public void LogToDB(string Message, string Description)
        {
            try
            {
                if (_LogLimiter.CanWrite(Message))
                {
                    if (_LogLimiter.IsLimited)
                    {
                        // In limited mode the description is capped and the message is marked; for
                        // example, a 1500-character description keeps its first 1000 characters
                        // and the message becomes "[LIMITED] " plus the original text.
                        if (!string.IsNullOrEmpty(Description) && Description.Length > 1000)
                            Description = Description.Substring(0, 1000);
                        Message = "[LIMITED] " + Message;
                    }
                    MessageLogRequest messageRequest = new MessageLogRequest(LogFileIdentifier.ProfileLog, 1, businessCore.ActiveProfile.PrimaryKey, businessCore.UserSession.IDAccount, Message, Description);
                    logObject.WriteMessage(messageRequest);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the fallback name-to-ID table for internal components that the module manager
        /// does not resolve. Matching is culture-aware and case-insensitive, so "shopmanager" finds
        /// 10000. Each name must be unique, because Add throws on a duplicate key.
        /// </summary>
        private static Dictionary<string, int> fillInnerModules()
        {
            Dictionary<string, int> res = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            res.Add("ShopManager", 10000);
            res.Add("CacheManager", 10001);
            res.Add("FriendlyUrlManager", 10002);
            res.Add("CatalogueFinalization", 10101);
            res.Add("TempProductReservations", 10201);
            res.Add("ParcelServiceManager", 20000);
            res.Add("WebAdmin", 11000);
            res.Add("AI Worker", 11100);
            return res;
        }
        /// <summary>
        /// Resolves a module ID by asking the module manager first and consulting the inner table
        /// only when it answers 0. The result is 0 when moduleManager is null, even for an inner
        /// name, and also when the lookup throws.
        /// </summary>
        public int GetIDModule(string moduleName)
        {
            int IDModule = 0;

            if (moduleManager != null)
            {
                try
                {
                    IDModule = moduleManager.GetModuleID(moduleName);
                    if (IDModule == 0)
                    {
                        // TryGetValue writes 0 for a name it does not know, so an unknown module
                        // keeps ID 0.
                        _InnerModules.TryGetValue(moduleName, out IDModule);
                    }
                }
                catch (Exception)
                {
                }
            }
            return IDModule;
        }
        /// <summary>
        /// Resolves the module ID the same way GetIDModule does, skipping the lookup for a null or
        /// empty name, and then logs through the numeric overload. An unresolved name is logged
        /// under module 0.
        /// </summary>
        public void LogError(Exception ex, int severity, string moduleName, string action)
        {
            int IDModule = 0;

            if (!string.IsNullOrEmpty(moduleName))
            {
                if (moduleManager != null)
                {
                    try
                    {
                        IDModule = moduleManager.GetModuleID(moduleName);
                        if (IDModule == 0)
                        {
                            _InnerModules.TryGetValue(moduleName, out IDModule);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            LogError(ex, severity, IDModule, action);
        }
        /// <summary>
        /// Static variant with no module manager available: it checks the inner table first and
        /// queries the module table in the database only when the name is not found there. Lookup
        /// failures are ignored and the error is still written, with module 0.
        /// </summary>
        public static async Task LogErrorAsync(DBEngine dbEngine, Exception ex, int severity, string moduleName, string action)
        {

            int idmodule = 0;
            if (!string.IsNullOrEmpty(moduleName))
            {
                try
                {
                    if (idmodule == 0)
                    {
                        _InnerModules.TryGetValue(moduleName, out idmodule);
                    }
                    if (idmodule == 0)
                        idmodule = await readModuleIDAsync(dbEngine, moduleName);
                }
                catch (Exception)
                {
                }
            }

            await LogErrorAsync(dbEngine, ex, severity, idmodule, action);
        }

        /// <summary>
        /// Reads the module ID by name from dbo.SMA_InShopModule. Because the query uses LIKE, %
        /// and _ in moduleName act as wildcards. Any result that is not a boxed int, such as null
        /// or DBNull, yields 0.
        /// </summary>
        private static async Task<int> readModuleIDAsync(DBEngine dbEngine, string moduleName)
        {
            string cmd = "select intIDModule from dbo.SMA_InShopModule where strModuleName like @strModuleName";
            object objID = await dbEngine.ExecuteScalarAsync(System.Data.CommandType.Text, cmd, new SqlParameter("@strModuleName", moduleName));
            if (objID != null && objID is int)
                return (int)objID;
            return 0;
        }

        /// <summary>
        /// Does nothing when dbEngine is null. While dbEngine has an active transaction, the write
        /// is handed to a background task on its own connection so that it runs outside that
        /// transaction. Otherwise the error row is written synchronously, with account ID 0 when
        /// there is no session or account. If that write fails, the original error goes to the file
        /// log and the secondary exception is recorded through SetLastError.
        /// </summary>
        public void LogError(Exception ex, int severity, int idmodule, string action)
        {
            if (dbEngine == null)
                return;
            if (dbEngine.IsTransactionActive)
            {
                InvokeLogErrorAsync(ex, severity, idmodule, action);
                return;
            }

            try
            {
                int IDUserAccount = 0;

                if ((businessCore.UserSession != null) && (businessCore.UserSession.UserAccount != null))
                    IDUserAccount = businessCore.UserSession.UserAccount.IDAccount;

                businessCore.DBEngineMod.ExecuteNonQuery(
                    "sp_write_log_error",
                    System.Data.CommandType.StoredProcedure,
                    "sp_write_log_error",
                    new SqlParameter("@intSeverity", severity),
                    new SqlParameter("@intIDModule", idmodule),
                    new SqlParameter("@intIDAccount", IDUserAccount),
                    new SqlParameter("@strAction", action),
                    new SqlParameter("@strError", ex.ToString()));
            }
            catch (Exception e2)
            {
                // The file fallback keeps the module ID, the action and the full exception text;
                // for example: "ERROR in module: 10000, action: Save - System.Exception: ...".
                string msg = string.Format("ERROR in module: {0}, action: {1} - ", idmodule, action) + ex.ToString();
                LogErrorToFileNow(msg);
                SetLastError(e2);
            }
        }
        /// <summary>
        /// Fire-and-forget: the caller does not wait for the task. The connection string is read
        /// before Task.Run, so the task does not touch this instance's dbEngine. Failures inside
        /// the task end up in the file log through the called overload.
        /// </summary>
        private void InvokeLogErrorAsync(Exception ex, int severity, int idmodule, string action)
        {
            string connectionString = dbEngine.ConnectionString;
            Task.Run(async () =>
            {
                await LogErrorAsync(connectionString, ex, severity, idmodule, action);
            });
        }

        /// <summary>
        /// Opens a fresh DBEngine for a single write and disposes it afterwards. If the connection
        /// cannot be created or the write throws, the error is written to the file log instead.
        /// </summary>
        public static async Task LogErrorAsync(string connectionString, Exception ex, int severity, int idmodule, string action)
        {
            try
            {
                using (DBEngine dbEngine = new DBEngine(connectionString))
                {
                    await LogErrorAsync(dbEngine, ex, severity, idmodule, action);
                }
            }
            catch (Exception)
            {
                string msg = string.Format("ERROR in module: {0}, action: {1} - ", idmodule, action) + ex.ToString();
                LogErrorToFileNow(msg);
            }
        }
        public static async Task LogErrorAsync(DBEngine dbEngine, Exception ex, int severity, int idmodule, string action)
        {
            try
            {
                int IDUserAccount = 0;

                await dbEngine.ExecuteNonQueryAsync(
                    "sp_write_log_error",
                    System.Data.CommandType.StoredProcedure,
                    "sp_write_log_error",
                    new SqlParameter("@intSeverity", severity),
                    new SqlParameter("@intIDModule", idmodule),
                    new SqlParameter("@intIDAccount", System.Data.SqlDbType.BigInt),
                    new SqlParameter("@strAction", action),
                    new SqlParameter("@strError", ex.ToString()));
            }
            catch (Exception)
            {
                string msg = string.Format("ERROR in module: {0}, action: {1} - ", idmodule, action) + ex.ToString();
                LogErrorToFileNow(msg);
            }
        }


        /// <summary>
        /// Runs only when the logger's minimal priority is 6 or higher, so a setting of 5 skips it,
        /// and it ignores empty messages. It uses the same limiter handling as LogToDB and writes
        /// to the debug log at priority 6, stamped with the current local time and
        /// LogRequestType.ActualTime.
        /// </summary>
        public void DebugToDB(string message, string description)
        {
            if (logObject.MinimalMessagePriority < 6)
                return;

            if (string.IsNullOrEmpty(message))
                return;

            try
            {
                if (_LogLimiter.CanWrite(message))
                {
                    if (_LogLimiter.IsLimited)
                    {
                        if (!string.IsNullOrEmpty(description) && description.Length > 1000)
                            description = description.Substring(0, 1000);
                        message = "[LIMITED] " + message;
                    }
                    MessageLogRequest messageRequest = new MessageLogRequest(LogFileIdentifier.DebugLog, 6, message, description, DateTime.Now, LogRequestType.ActualTime);
                    logObject.WriteMessage(messageRequest);
                }
            }
            catch { }
        }
        /// <summary>
        /// Computed on first access and cached in the nullable field, so the request is inspected
        /// at most once per manager instance.
        /// </summary>
        public bool IsStaticTimeLogSession
        {
            get
            {
                if (_IsStaticTimeLogSession.HasValue)
                    return _IsStaticTimeLogSession.Value;
                else
                {
                    _IsStaticTimeLogSession = getIsStaticTimeLogSession();
                    return _IsStaticTimeLogSession.Value;
                }
            }
        }
        public static string StaticDomainForSEO { get; set; }
        /// <summary>
        /// Returns true only when the current request's "timelog" value is exactly "1".
        /// HttpRequest's indexer searches the query string, form, cookies and server variables.
        /// Outside an HTTP request, or if reading the value throws, the result is false.
        /// </summary>
        private bool getIsStaticTimeLogSession()
        {
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                try
                {
                    string urlparam = HttpContext.Current.Request["timelog"];
                    if (urlparam == "1")
                        return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Starts a named timing in the per-instance log when one exists. For timelog sessions it
        /// also starts the timing in the static tree, which is created only while it is null and
        /// then stamped with the request URL. Nothing here resets that tree, so it is shared by
        /// every instance.
        /// </summary>
        public void TimeLogStart(string name)
        {
            if (_timeLog != null)
                _timeLog.Start(name);
            if (this.IsStaticTimeLogSession)
            {
                if (_staticTimeLog == null)
                {
                    _staticTimeLog = new TimeLogTree();
                    if (HttpContext.Current != null && HttpContext.Current.Request != null)
                        _staticTimeLog.Url = HttpContext.Current.Request.Url.ToString();
                }
                _staticTimeLog.Start(name);
            }
        }
        /// <summary>
        /// Stops the timing with the same name given to TimeLogStart. The static tree is stopped
        /// only if an earlier start created it.
        /// </summary>
        public void TimeLogStop(string name)
        {
            if (_timeLog != null)
                _timeLog.Stop(name);
            if (this.IsStaticTimeLogSession)
            {
                if (_staticTimeLog != null)
                    _staticTimeLog.Stop(name);
            }
        }
        /// <summary>
        /// Returns the text of the longest timed item, or an empty string when there is no time log
        /// or it has no items.
        /// </summary>
        public string GetLongestTimeLongItem()
        {
            string res = string.Empty;
            if (_timeLog != null)
            {
                TimeLogItem longest = _timeLog.GetLongestItem(true);
                if (longest != null)
                    res = longest.ToString();
            }
            return res;
        }
        /// <summary>
        /// Pads text with spaces to exactly len characters. Text that is longer is returned
        /// unchanged: ("ab", 4) gives "ab  ", and ("abcdef", 4) stays "abcdef".
        /// </summary>
        static string formatLen(string text, int len)
        {
            if (text.Length > len)
                return text;
            else
                return (text + new string(' ', len)).Substring(0, len);
        }
        public string GetFullTimeLog()
        {
            string res = string.Empty;
            if (_timeLog != null)
            {
                res = _timeLog.ToString();
            }
            return res;
        }
        /// <summary>
        /// Reads the static tree shared by all instances, so it works without a manager instance.
        /// </summary>
        public static string GetFullStaticTimeLog()
        {
            string res = string.Empty;
            if (_staticTimeLog != null)
            {
                res = _staticTimeLog.ToString();
            }
            return res;
        }
        /// <summary>
        /// Builds the debug message from the caller's frame. StackFrame(1, true) skips this method
        /// and requests file and line information. The result reads like "Orders.cs (42) - Save".
        /// Without symbol files the file appears empty and the line is 0. Unlike the two-argument
        /// overload, it also returns early when logObject is null.
        /// </summary>
        public void DebugToDB(string description)
        {
            if (logObject == null || logObject.MinimalMessagePriority < 6)
                return;

            try
            {
                StackFrame logMsgFrame = new StackFrame(1, true);
                MethodBase method = logMsgFrame.GetMethod();
                string methodName = method != null ? method.Name : "";
                string file = logMsgFrame.GetFileName();
                if (file != null) file = Path.GetFileName(file);
                int line = logMsgFrame.GetFileLineNumber();

                string message = string.Format("{1} ({2}) - {0}", methodName, Convert.ToString(file), Convert.ToString(line));
                DebugToDB(message, description);
            }
            catch { }
        }
        /// <summary>
        /// Logs a location-only entry with an empty description. The location is read from the
        /// frame directly above the description overload.
        /// </summary>
        public void DebugToDB()
        {
            DebugToDB(string.Empty);
        }


        #region Metody pro praci s Micromoduly

        /// <summary>
        /// Searches the URL-rewrite micropipeline configuration section for an element with an
        /// exactly matching, case-sensitive name and returns the first match. It returns null when
        /// nothing matches or the section cannot be read. The result is meant to be passed to
        /// IsMicromoduleEnabled(object) or RunMicromoduleProcessRequestSimpleContext.
        /// </summary>
        public object GetMicromoduleConfiguration(string Name)
        {
            try
            {
                var sc = WmoConfig.UrlRewriteMicropipelineSection.Section;
                foreach (WmoConfig.MicromoduleConfigurationElement elem in sc.Micromodules)
                {
                    if (elem.Name == Name)
                    {
                        return elem;
                    }
                }
            }
            catch { /* neresit vyjimku */ }
            return null;
        }

        /// <summary>
        /// Returns the Enabled flag of the first element with this name. It returns false when the
        /// name is missing or the configuration cannot be read.
        /// </summary>
        public bool IsMicromoduleEnabled(string Name)
        {
            try
            {
                var sc = WmoConfig.UrlRewriteMicropipelineSection.Section;
                foreach (WmoConfig.MicromoduleConfigurationElement elem in sc.Micromodules)
                {
                    if (elem.Name == Name)
                    {
                        return elem.Enabled;
                    }
                }
            }
            catch { /* neresit vyjimku */ }
            return false;
        }

        /// <summary>
        /// Any object that is not a micromodule configuration element, including null, reports
        /// false.
        /// </summary>
        public bool IsMicromoduleEnabled(object MicromoduleConfiguration)
        {
            try
            {
                if (MicromoduleConfiguration is WmoConfig.MicromoduleConfigurationElement)
                {
                    var elem = MicromoduleConfiguration as WmoConfig.MicromoduleConfigurationElement;
                    return elem.Enabled;
                }
            }
            catch { /* neresit vyjimku */ }
            return false;
        }

        /// <summary>
        /// Creates a new micromodule instance on every call and disposes it in finally if it
        /// implements IDisposable. The method returns true once the instance is created and Init
        /// has run, even when Init returns false and UrlOut stays empty. It returns false for a
        /// wrong argument type or any exception. UrlOut receives the path and query of the URL
        /// after ProcessRequest has rewritten it.
        /// </summary>
        public bool RunMicromoduleProcessRequestSimpleContext(object MicromoduleConfiguration, string UrlIn, out string UrlOut)
        {
            UrlOut = string.Empty;
            WmoMica.IMicromodule mmod = null;
            try
            {
                if (MicromoduleConfiguration is WmoConfig.MicromoduleConfigurationElement)
                {
                    var elem = MicromoduleConfiguration as WmoConfig.MicromoduleConfigurationElement;
                    var assembly = elem.Assembly;
                    if (assembly.ToLower().EndsWith(".dll"))
                    {
                        // An assembly ending in ".dll" (checked case-insensitively) is loaded from
                        // a file in the domain's relative search path. Any other value is treated
                        // as an assembly name. If the search path is null, Path.Combine throws and
                        // the method returns false.
                        assembly = System.IO.Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath, assembly);
                        mmod = (WmoMica.IMicromodule)Activator.CreateInstanceFrom(assembly, elem.Type).Unwrap();
                    }
                    else
                        mmod = (WmoMica.IMicromodule)Activator.CreateInstance(elem.Assembly, elem.Type).Unwrap();

                    bool inirun = mmod.Init(HttpRuntime.AppDomainAppVirtualPath);
                    if (inirun)
                    {
                        var microContext = MicroContext.CreateSimpleMicroContext(UrlIn);
                        // Call micromodule's Process Method
                        mmod.ProcessRequest(microContext);
                        // Get back transformed URL
                        UrlOut = microContext.Url.PathAndQuery;
                    }
                    return true;
                }
            }
            catch { }
            finally
            {
                if (mmod != null && mmod is IDisposable)
                {
                    IDisposable dd = mmod as IDisposable;
                    dd.Dispose();
                }
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Resolves the module file against the physical application path plus the "ModulesFolder"
        /// value from the "Shop.Modules" configuration. An absolute moduleFileName replaces both,
        /// as Path.Combine does. It needs a current HTTP request, because HttpContext.Current is
        /// dereferenced.
        /// </summary>
        public bool RegisterModule(string moduleFileName)
        {
            // odkazy v modulech mohou byt uvadeny relativne vuci slozce s aplikaci
            string appPath = System.IO.Path.Combine(
                HttpContext.Current.Request.PhysicalApplicationPath,
                configManager.ReadValue("Shop.Modules", "ModulesFolder")
            );

            return moduleManager.RegisterModule(System.IO.Path.Combine(appPath, moduleFileName));
        }

        /// <summary>
        /// Resolves the path the same way as RegisterModule before asking the module manager to
        /// delete the module.
        /// </summary>
        public bool DeleteModule(string moduleFileName)
        {
            // odkazy v modulech mohou byt uvadeny relativne vuci slozce s aplikaci
            string appPath = System.IO.Path.Combine(
                HttpContext.Current.Request.PhysicalApplicationPath,
                configManager.ReadValue("Shop.Modules", "ModulesFolder")
            );

            return moduleManager.DeleteModule(System.IO.Path.Combine(appPath, moduleFileName));
        }

        /// <summary>
        /// Scans only assemblies already loaded into the domain, skipping those whose full names
        /// start with "System.", "Microsoft." or "mscorlib." (case-insensitive). It returns the
        /// public, non-abstract types assignable to the type argument. Interfaces are abstract, so
        /// they are never returned.
        /// </summary>
        public static List<Type> GetTypesWithInterface<Interface>()
        {
            // all assemblies except mscore lib, system and microsoft assemblies
            List<Assembly> assemblys = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.FullName.StartsWith("System.", StringComparison.OrdinalIgnoreCase)
                    && !a.FullName.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase)
                    && !a.FullName.StartsWith("mscorlib.", StringComparison.OrdinalIgnoreCase))
                .ToList();

            List<Type> foundTypes = new List<Type>();
            foreach (Assembly ass in assemblys)
            {
                Type[] types;
                try
                {
                    types = ass.GetTypes();
                }
                catch (ReflectionTypeLoadException loadex)
                {
                    // When an assembly loads only partly, its successfully loaded types are kept.
                    // For each null entry, the loader exception at the same index, if there is
                    // one, is written to debug output.
                    types = loadex.Types.Where(t => t != null).ToArray();
                    for (int ix = 0; ix < loadex.Types.Length; ix++)
                    {
                        Type t = loadex.Types[ix];
                        if (t == null && loadex.LoaderExceptions.Length > ix)
                        {
                            Exception ex = loadex.LoaderExceptions[ix];
                            Debug.WriteLine("Chyba načtení typu v assembly '" + ass.FullName + "': " + ex.Message);
                        }
                    }
                }
                if (types != null)
                {
                    foreach (Type t in types)
                    {
                        // IsPublic is false for nested types, even public ones, so only public
                        // top-level types qualify.
                        if (typeof(Interface).IsAssignableFrom(t) && !t.IsAbstract && t.IsPublic)
                        {
                            foundTypes.Add(t);
                        }
                    }
                }
            }

            return foundTypes;
        }
        #region IBaseShopManager Members

        /// <summary>
        /// Any exception is recorded through SetLastTagError and null is returned, so a null result
        /// can mean either a failure or a tag that returned null.
        /// </summary>
        public object ProcessTag(string tagName, InShopModuleParametersTable parameters)
        {
            try
            {
                return moduleManager.ProcessTag(tagName, parameters);
            }
            catch (Exception e)
            {
                SetLastTagError(e);
                return null;
            }
        }

        /// <summary>
        /// Processes a tag within a parent identity. An ESQLError is additionally recorded as the
        /// last error, with the extra flag set, before the tag error is recorded.
        /// </summary>
        public object ProcessTag(string parentIdentity, string tagName, InShopModuleParametersTable parameters)
        {
            try
            {
                return moduleManager.ProcessTag(parentIdentity, tagName, parameters);
            }
            catch (Exception exc)
            {
                if (exc is ESQLError)
                    SetLastError(exc, true);
                SetLastTagError(exc);
                return null;
            }
        }


        /// <summary>
        /// Unlike ProcessTag, this check does not catch exceptions from the module manager.
        /// </summary>
        public bool IsProcessableTag(string tagName)
        {
            return moduleManager.IsProcessableTag(tagName);
        }

        /// <summary>
        /// Registers a tag assembly through the tag manager, resolving its path against the same
        /// modules folder used for modules.
        /// </summary>
        public bool RegisterTag(string tagAssemblyFileName)
        {
            // odkazy v modulech mohou byt uvadeny relativne vuci slozce s aplikaci
            string appPath = System.IO.Path.Combine(
                HttpContext.Current.Request.PhysicalApplicationPath,
                configManager.ReadValue("Shop.Modules", "ModulesFolder")
            );

            return tagManager.RegisterTag(System.IO.Path.Combine(appPath, tagAssemblyFileName));
        }

        /// <summary>
        /// Enabling and disabling both go through SetTagState on the module manager and return its
        /// result.
        /// </summary>
        public bool EnableTag(string tagName)
        {
            return moduleManager.SetTagState(tagName, true);
        }

        public bool DisableTag(string tagName)
        {
            return moduleManager.SetTagState(tagName, false);
        }

        /// <summary>
        /// Asks the module manager once for each tag name and caches the answer in
        /// _precompilabilityTable for later calls.
        /// </summary>
        private InShopModulePrecompilableType getTagPrecompilableType(string tagName)
        {
            InShopModulePrecompilableType res;
            if (_precompilabilityTable.TryGetValue(tagName, out res))
            {
                return res;
            }
            else
            {
                res = moduleManager.GetTagPreCompilableType(tagName);
                _precompilabilityTable.Add(tagName, res);
                return res;
            }
        }
        /// <summary>
        /// Returns true for WriteOut, CollectionSetting and SkinControl, and false for zero,
        /// negative or any other value. precompType always receives the looked-up value, even when
        /// the result is false.
        /// </summary>
        public bool CheckTagPreCompilableType(string tagName, out InShopModulePrecompilableType precompType)
        {
            bool res = false;

            precompType = getTagPrecompilableType(tagName);
            if (precompType > 0)
            {
                switch (precompType)
                {
                    case InShopModulePrecompilableType.WriteOut:
                    case InShopModulePrecompilableType.CollectionSetting:
                        res = true;
                        break;
                    case InShopModulePrecompilableType.SkinControl:
                        res = true;
                        break;
                }
            }

            return res;
        }

        public string GetTagDefaultParameter(string tagName)
        {
            return moduleManager.GetTagDefaultParameter(tagName);
        }

        /// <summary>
        /// As a side effect, sets the business core's ActiveSkin when the active profile has
        /// exactly one skin usage condition. A failed cast or a missing profile is swallowed and
        /// yields false.
        /// </summary>
        public bool IsOneSchema()
        {
            bool res = false;

            try
            {
                // skiny
                Profile prof = (Profile)businessCore.ActiveProfile;
                if (prof.AllSkinUsageConditions.Count == 1)
                {
                    // je jenom jedno schema definovano - nastavime je do ActiveSkin
                    res = true;
                    businessCore.ActiveSkin = prof.AllSkinUsageConditions[0].Skin;
                }
            }
            catch { }

            return res;
        }


        /// <summary>
        /// Fetches the collection, works out the paging, positions the collection at the first
        /// record of the requested page and registers it in CollectionTable under a new unique key.
        /// The key is returned even when no collection was found, and in that case collItem stays
        /// null. Example: 25 items with PageSize 10 give 3 pages, and PageIdx 3 sets RecNo to 20.
        /// </summary>
        public string ProcessCollectionTag(string tagName, string item, string identity, InShopModuleParametersTable parameters, out InshopCollectionItem collItem)
        {
            string ID = GetUniqueKey();
            collItem = null;

            IInShopCollection coll = GetCollection(tagName, identity, parameters);
            if (coll != null)
            {
                // strankovani: pageSize, pageCount, pageIdx

                int pageSize = (int)parameters["PageSize"];
                // A PageSize of 0 puts the whole collection on one page. An empty collection uses
                // 1000 instead, so the division below never divides by zero.
                if (pageSize == 0)
                {
                    if (coll.Count > 0)
                        pageSize = coll.Count;
                    else
                        pageSize = 1000;
                }
                int pageIdx = (int)parameters["PageIdx"];
                int pageCount = 0;
                try
                {
                    // Ceiling division: 25 items at 10 per page give 3 pages, and 20 items give 2.
                    // Only an ESQLError is caught here; it is recorded, pageCount stays 0, and the
                    // page index then resets to 1.
                    pageCount = coll.Count % pageSize == 0 ? coll.Count / pageSize : coll.Count / pageSize + 1;
                }
                catch (ESQLError e)
                {
                    SetLastError(e);
                }

                // An out-of-range page index falls back to the first page. An empty collection has
                // 0 pages, so its index also becomes 1 and RecNo becomes 0.
                if (pageIdx > pageCount || pageIdx < 1)
                    pageIdx = 1;  //  <1 or > max

                // RecNo is zero-based: page 2 at 10 per page starts at record 10.
                coll.RecNo = (pageIdx - 1) * pageSize;

                collItem = CollectionTable.Add(ID, coll, item, pageSize, pageCount, pageIdx);
            }

            return ID;
        }

        /// <summary>
        /// Prepares the collection and moves to its first record when it has any. Exceptions are
        /// recorded through SetLastError, and whatever collection reference was obtained so far is
        /// returned.
        /// </summary>
        public IInShopCollection GetCollection(string tagName, string Identity, InShopModuleParametersTable parameters)
        {
            IInShopCollection Coll = null;

            try
            {
                Coll = this.PrepareCollection(tagName, Identity, parameters);

                if (Coll != null)
                {
                    if (Coll.Count > 0)
                        Coll.First();
                }
            }
            catch (Exception e)
            {
                this.SetLastError(e);
            }

            return Coll;
        }
        /// <summary>
        /// Only an exact empty string selects the lookup without identity. A null identity goes to
        /// the identity overload. Any exception is recorded and null is returned.
        /// </summary>
        public IInShopCollection PrepareCollection(string tagName, string Identity, InShopModuleParametersTable parameters)
        {
            IInShopCollection Coll = null;

            try
            {
                if (Identity == string.Empty)
                    Coll = moduleManager.GetCollection(tagName, parameters);
                else
                    Coll = moduleManager.GetCollection(tagName, Identity, parameters);
            }
            catch (Exception e)
            {
                SetLastError(e);
            }

            return Coll;
        }

        #endregion

        public IInShopModuleActionProcessor GetActionProcessor(string actionName)
        {
            return moduleManager.GetActionProcessor(actionName);
        }

        /// <summary>
        /// Forwards with the flag set to false and no pre-action result.
        /// </summary>
        public InShopModuleActionProcessorResult ProcessAction(string actionName, InShopModuleParametersTable parameters)
        {
            return ProcessAction(actionName, parameters, false, null);
        }

        /// <summary>
        /// Async counterpart that forwards the logger and abortable handle, with the flag false and
        /// no pre-action result.
        /// </summary>
        public async Task<InShopModuleActionProcessorResult> ProcessActionAsync(string actionName, InShopModuleParametersTable parameters, ILogger logger, IAbortableAction abortable)
        {
            return await ProcessActionAsync(actionName, parameters, false, null, logger, abortable);
        }

        /// <summary>
        /// Reads Freq, isPlanned and IDScheduledTaskRun from the parameters, defaulting to 0, false
        /// and 0, and runs all matching system checks. Result is true whenever a result list comes
        /// back, even an empty one or one containing failed checks. SystemMessage and Error are
        /// left unset.
        /// </summary>
        private InShopModuleActionProcessorResult ProcessActionSystemChecks(InShopModuleParametersTable parameters)
        {
            int freq = (int)parameters.GetValue("Freq", typeof(int), 0);
            bool isPlanned = (bool)parameters.GetValue("isPlanned", typeof(bool), false);
            int IDScheduledTaskRun = (int)parameters.GetValue("IDScheduledTaskRun", typeof(int), 0);

            // System actions      
            InShopModuleActionProcessorResult result = new InShopModuleActionProcessorResult();
            IList<ISystemCheckRunResult> checkResults = PerformSystemChecks(freq, isPlanned, IDScheduledTaskRun, parameters);
            if (checkResults != null)
            {
                result.Result = true;
            }
            return result;
        }
        /// <summary>
        /// The check name is the part of actionName after its first 12 characters, so a shorter
        /// name throws. Result is true only when the check reports Success. Otherwise the check's
        /// Error is copied, and its message is copied in every case. The work is wrapped in the
        /// "ProcessActionSystemCheck" time-log entry.
        /// </summary>
        private InShopModuleActionProcessorResult ProcessActionSystemCheck(string actionName, InShopModuleParametersTable parameters)
        {
            this.TimeLogStart("ProcessActionSystemCheck");

            InShopModuleActionProcessorResult result = new InShopModuleActionProcessorResult();
            string name = actionName.Substring(12);
            bool isPlanned = (bool)parameters.GetValue("isPlanned", typeof(bool), false);
            int IDScheduledTaskRun = (int)parameters.GetValue("IDScheduledTaskRun", typeof(int), 0);

            // System action
            ISystemCheckRunResult checkResult = PerformSystemCheck(name, isPlanned, IDScheduledTaskRun, parameters);
            result.SystemMessage = checkResult.Message;
            if (checkResult.Result == (int)SystemCheckResultType.Success)
                result.Result = true;
            else
            {
                result.Error = checkResult.Error;
            }

            TimeLogStop("ProcessActionSystemCheck");
            return result;
        }
        /// <summary>
        /// Sets PrivateCall to true for the duration of the call and restores the caller's previous
        /// value in finally, even when the action throws. The caller's parameter table is changed
        /// while the action runs.
        /// </summary>
        public InShopModuleActionProcessorResult ProcessPrivateAction(string actionName, InShopModuleParametersTable parameters)
        {
            bool priv = parameters.PrivateCall;
            parameters.PrivateCall = true;
            try
            {
                return ProcessAction(actionName, parameters);
            }
            finally
            {
                parameters.PrivateCall = priv;
            }
        }
        /// <summary>
        /// Forwards with the flag set to false and the given pre-action result.
        /// </summary>
        public InShopModuleActionProcessorResult ProcessAction(string actionName, InShopModuleParametersTable parameters, InShopModuleActionProcessorResult PreAction)
        {
            return ProcessAction(actionName, parameters, false, PreAction);
        }

    }
}
