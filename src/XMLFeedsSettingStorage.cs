/*
 * Serves one setting, identified by section, subsection and property name, from an
 * XMLFeedsSettingStorageProvider, which does all the reading, list item creation and list
 * configuration. The constructor asks the provider once whether the setting is a list and which
 * property calculator applies, and both stay fixed afterwards. SetValue refuses every write. List
 * settings are edited instead through an UpdatableList, whose delete, adding and update events are
 * routed back to the provider and to the changed FeedInfo items.
 */
using System;
using System.Collections.Generic;
using Quaretix.InShop.Modules.Settings;

namespace Quaretix.InShop.ShopManager
{
    /// <summary>
    /// Storage pro XmlFeeds
    /// </summary>
    class XMLFeedsSettingStorage : ISettingStorage
    {
        private string _sectionName = null;

        public string SectionName
        {
            get { return _sectionName; }
        }

        private string _subSectionName = null;
        public string SubSectionName
        {
            get { return _subSectionName; }
        }

        private string _propertyName = null;

        public string PropertyName
        {
            get { return _propertyName; }
        }

        private bool _isListProperty = false;

        public bool IsListProperty
        {
            get { return _isListProperty; }
        }

        private ObjectScheme _objectScheme;

        /// <summary>
        /// Zde se instancuje kalkulátor, pokud je zde typ kalkulátoru
        /// </summary>
        public IPropertyCalculator PropertyCalculator { get; set; }

        /// <summary>
        /// Zde si osobní storage provider v rámci konstruktoru může instancovat a připojit kalkulátor vlastností
        /// </summary>
        /// <param name="storageProvider"></param>
        /// <param name="section"></param>
        /// <param name="subSection"></param>
        /// <param name="property"></param>
        /// <param name="scheme"></param>
        public XMLFeedsSettingStorage(XMLFeedsSettingStorageProvider storageProvider, string section, string subSection, string property, ObjectScheme scheme)
        {
            _sectionName = section;
            _subSectionName = subSection;
            _propertyName = property;
            _provider = storageProvider;

            _objectScheme = scheme;
            // Decided once here; GetUpdatableList and CreateNewListItem return null for a setting
            // that is not a list.
            _isListProperty = _provider.GetIsListProperty(section, subSection, property);

            // Whatever the provider returns is kept for the lifetime of this storage, including
            // null.
            PropertyCalculator = _provider.GetPropertyCalculator(section, subSection, property);
        }


        public object GetDefaultValue(object defaultValue)
        {
            // The caller's default is returned unchanged.
            return defaultValue;
        }

        public object GetValue()
        {
            // Nothing is cached: each call asks the provider again with the stored path and object
            // scheme.
            return _provider.GetSettingValue(_sectionName, _subSectionName, _propertyName, _objectScheme);
        }

        public string GetValueType(string defaultType)
        {
            return defaultType;
        }

        public bool SetValue(object value)
        {
            // Refuses the write by returning false without storing anything.
            return false;
        }

        /// <summary>
        /// Implementace vytvoření nového prvku pro listu - ve specifickém storage provideru
        /// </summary>
        /// <param name="settingPath"></param>
        /// <returns></returns>
        public object CreateNewListItem(string settingPath, object parentObject)
        {
            if (_isListProperty)
                return _provider.CreateNewListItem(this.SectionName, this.SubSectionName, this.PropertyName, settingPath, parentObject);
            else return null;
        }

        private XMLFeedsSettingStorageProvider _provider = null;

        /// <summary>
        /// V této metodě se připojují handlery pro implementaci specifických
        /// operací na různých updatable listech
        /// </summary>
        /// <returns></returns>
        public IUpdatableList GetUpdatableList()
        {
            if (_isListProperty)
            {
                // The list settings are requested with an empty path.
                UpdatableList.ListSetting ls = _provider.GetListSetting(_sectionName, _subSectionName, _propertyName, string.Empty);

                // The current value becomes the list contents only if it is enumerable; otherwise
                // null is passed.
                UpdatableList updList = new UpdatableList(this.GetValue() as System.Collections.IEnumerable, ls);

                // Each call builds a new UpdatableList with its own subscriptions, so edits made
                // on it reach the provider through these handlers.
                updList.OnItemDeleted += new EventHandler<ItemEventArgs>(UpdatableFeedInfoList_OnItemDeleted);
                updList.OnItemAdding += new EventHandler<ItemEventArgs>(UpdatableFeedInfoList_OnItemAdding);
                updList.OnItemUpdated += new EventHandler<ItemEventArgs>(UpdatableFeedInfoList_OnItemUpdated);
                return updList;
            }
            else return null;
        }


        void UpdatableFeedInfoList_OnItemDeleted(object sender, ItemEventArgs e)
        {
            _provider.OnListItemDeleted(this, e);
        }

        void UpdatableFeedInfoList_OnItemAdding(object sender, ItemEventArgs e)
        {
            Object parentObject = e.ParentObject;
            // The provider creates the new item for the event's object path and parent, and it is
            // handed back to the list through e.Item.
            e.Item = this.CreateNewListItem(e.ObjectPath, parentObject);
        }

        void UpdatableList_OnItemAdded(object sender, ItemEventArgs e)
        {
        }

        void UpdatableFeedInfoList_OnItemUpdated(object sender, ItemEventArgs e)
        {
            (_provider as XMLFeedsSettingStorageProvider).MarkAsChanged();

            // The provider is marked changed before the item is inspected, so any update marks it,
            // even when the item is not a FeedInfo.
            object item = e.Item;

            XMLFeedsSettingStorageProvider.FeedInfo feedInfo = item as XMLFeedsSettingStorageProvider.FeedInfo;

            // Items may arrive wrapped in a ListItemHolder; the wrapped FeedInfo is taken out so
            // that its own changed flag gets set.
            if (item is ListItemHolder<XMLFeedsSettingStorageProvider.FeedInfo>)
                feedInfo = ((ListItemHolder<XMLFeedsSettingStorageProvider.FeedInfo>)item).Item as XMLFeedsSettingStorageProvider.FeedInfo;

            if (feedInfo != null)
            {
                feedInfo.MarkAsChanged();
            }
        }
    }
}
