using System.Web.SessionState;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DatabaseLayer;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.Logging;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// The shop's services handed to modules, tags and the parser: database engine, log, cache,
    /// business core, the visitor's HTTP session and the shop manager.
    /// </summary>
    public class InShopModuleInfrastructure
    {
        public InShopModuleInfrastructure(DBEngine dbEngine, LogObject logObject, CacheManager cacheManager, BusinessCore businessCore, HttpSessionState frontEndSession, IBaseShopManager baseShopManager)
            : this(dbEngine, logObject, cacheManager, businessCore, frontEndSession, baseShopManager, null)
        {
        }

        public InShopModuleInfrastructure(DBEngine dbEngine, LogObject logObject, CacheManager cacheManager, BusinessCore businessCore, HttpSessionState frontEndSession, IBaseShopManager baseShopManager, StatLog.Logger statLogger)
        {
            DBEngine = dbEngine;
            LogObject = logObject;
            CacheManager = cacheManager;
            BusinessCore = businessCore;
            FrontEndSession = frontEndSession;
            BaseShopManager = baseShopManager;
            StatLogger = statLogger;
        }

        public DBEngine DBEngine { get; private set; }

        public LogObject LogObject { get; private set; }

        public CacheManager CacheManager { get; private set; }

        public BusinessCore BusinessCore { get; private set; }

        /// <summary>The visitor's HTTP session (null outside a request).</summary>
        public HttpSessionState FrontEndSession { get; private set; }

        public IBaseShopManager BaseShopManager { get; private set; }

        /// <summary>The statistics logger (null when the infrastructure was made before it).</summary>
        public StatLog.Logger StatLogger { get; private set; }
    }
}
