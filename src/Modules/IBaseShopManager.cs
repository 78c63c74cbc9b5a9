using System;
using System.Collections;
using System.Web.UI;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.InShopModuleInterface;
using Quaretix.InShop.Misc.Cache;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// What modules, tags and the parser may use of the shop manager (implemented by
    /// Quaretix.InShop.ShopManager.ShopManager): business core, caches, session, tags and error
    /// reporting.
    /// </summary>
    public interface IBaseShopManager
    {
        BusinessCore BusinessCore { get; }

        CacheManager CacheManager { get; }

        /// <summary>The page of the current request (null outside a request).</summary>
        Page Page { get; }

        /// <summary>The control whose tag is being processed.</summary>
        Control CurrentControl { get; set; }

        Hashtable PageCache { get; }

        bool JSONResult { get; set; }

        bool Precompilling { get; set; }

        ITagCachingContext TagCachingContext { get; set; }

        InShopTagPrecompilationResult TagPrecompilationResult { get; set; }

        int ActualLevelID { get; }

        int ActualLanguageID { get; }

        int ActualCurrencyID { get; set; }

        string ActualCampaign { get; set; }

        int DefaultDeliveryID { get; set; }

        int DefaultPaymentID { get; set; }

        int IDMailAddress { get; set; }

        object ProcessTag(string tagName, InShopModuleParametersTable parameters);

        object ProcessTag(string parentIdentity, string tagName, InShopModuleParametersTable parameters);

        bool CheckTagPreCompilableType(string tagName, out InShopModulePrecompilableType precompType);

        string GetTagDefaultParameter(string tagName);

        ParseType GetTagParameterParsingType(string tagName, string paramName);

        string GetCollectionIdentity(string tagName);

        object LoadDataFromCache(Type DataType, int HashCode);

        void SaveDataToCache(int HashCode, object Data);

        void SaveDataToCache(int HashCode, object Data, int IDUser, int IDLanguage, TimeSpan validTime);

        object LoadDataFromPageCache(string key);

        void SaveDataToPageCache(object key, object value);

        object LoadDataFromSession(string name);

        void SaveDataToSession(string name, object value);

        /// <summary>The domain of the current request.</summary>
        string getCurrentDomain();

        void LogToDB(object obj);

        void LogError(Exception ex, int severity, string moduleName, string action);

        void SetLastError(Exception lastException);
    }
}
