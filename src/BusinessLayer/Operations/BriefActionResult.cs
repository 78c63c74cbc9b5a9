using System;
using System.Collections;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A small copy of a module action's result kept with the page layout, enough to answer a
    /// JSON request (result, message, message code, error and the result data).
    /// </summary>
    [Serializable]
    public class BriefActionResult
    {
        private readonly Hashtable _resultData = new Hashtable(StringComparer.OrdinalIgnoreCase);

        public BriefActionResult(InShopModuleActionProcessorResult result)
        {
            Result = result.Result;
            Error = result.Error;
            if (result.SystemMessage != null)
                SystemMessage = result.SystemMessage.ToString();

            IDictionary data = result.ResultData as IDictionary;
            if (data != null)
            {
                foreach (DictionaryEntry entry in data)
                    _resultData[entry.Key] = entry.Value;
            }

            // The message code (a text-constant name) travels in the result data; keys compare
            // case-insensitively, as in the action result.
            object code = _resultData["msgcode"] ?? _resultData["SystemMessageCode"];
            if (code != null)
                SystemMessageCode = code.ToString();
        }

        public bool Result { get; private set; }
        public string SystemMessage { get; private set; }
        public string SystemMessageCode { get; private set; }
        public string Error { get; private set; }

        public Hashtable ResultData
        {
            get { return _resultData; }
        }
    }
}
