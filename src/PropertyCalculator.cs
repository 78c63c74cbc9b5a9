using System;
using System.Linq;
using Quaretix.InShop.Modules.Settings;

namespace Quaretix.InShop.ShopManager
{
    /// <summary>
    /// Kalkulátor vlastností pro SettingsManager objekt. Slouží pro výpočty vlastností, jejichž hodnota se u N objektů nebere ze storage providera, ale musí se vypočítat.
    /// namísto property s hodnotou se tedy na objektu zaregistruje tento provider, který si instancuje v tovární metodě třída zajištující tento kalkulátor a využije například metodu CalculateObjectProperty
    /// </summary>
    class PropertyCalculator : IPropertyCalculator
    {
        private XMLFeedsSettingStorageProvider _provider = null;
        private string _langCode;

        public PropertyCalculator(string section, string subSection, string property, XMLFeedsSettingStorageProvider provider)
        {
            _provider = provider;
            // Czech is the language code used whenever the provider has no client setting.
            _langCode = "CS";
            if (_provider.ClientSetting != null)
                _langCode = _provider.ClientSetting.LangCode;
        }

        public object CalculateObjectProperty(object Item, string path, string property)
        {
            // Only FeedInfo items get a value; any other item type, or any property other than
            // "fordomains", yields null.
            if (Item is XMLFeedsSettingStorageProvider.FeedInfo)
            {
                XMLFeedsSettingStorageProvider.FeedInfo it = (XMLFeedsSettingStorageProvider.FeedInfo)Item;

                // The property name is matched case-insensitively, so "ForDomains" and
                // "FORDOMAINS" both land here.
                switch (property.ToLower())
                {
                    case "fordomains":
                        // A lone "*" means every domain and is shown as a word, not split as a
                        // list.
                        if (it.Domain == "*") return "všechny";
                        string result;
                        string[] doms = it.Domain.Split(';');
                        // At most five domains are listed; e.g. 8 entries show the first 5 and "
                        // (+3 dalších)".
                        if (doms.Length > 5)
                        {
                            var taken = doms.Take(5).ToList();
                            result = string.Join(", ", taken) + string.Format(" (+{0} dalších)", doms.Length - taken.Count);
                        } else result = String.Join(", ", doms);

                        return result;
                 }

            }

            return null;
        }
    }
}
