/*
 * Serializable snapshot of all pages, keyed by int and split into list states and card states,
 * plus a synchronization state and a selected index. XmlSerializer skips both dictionaries, which
 * travel through their proxy properties instead. On save, the proxy getter wraps the live
 * dictionary. On load, the serializer sets the proxy and the dictionary getter converts it on
 * first read. ParentHierarchyItemState copies a change log hierarchy item into plain serializable
 * fields.
 */
using System.Collections.Generic;
using AldeLin.Common.Utils;
using System.Xml.Serialization;

namespace AldeLin.State
{
    public class PagesState
    {
        private Dictionary<int, ListState> _Lists;

        private DictionaryProxy<int, ListState> _ListsProxy;

        private Dictionary<int, CardState> _Cards;

        private DictionaryProxy<int, CardState> _CardsProxy;

        [XmlIgnore]
        public Dictionary<int, ListState> Lists
        {
            get
            {
                if (_Lists == null)
                {
                    _Lists = _ListsProxy == null ? new Dictionary<int, ListState>() : _ListsProxy.ToDictionary();
                }
                return _Lists;
            }
        }

        public DictionaryProxy<int, ListState> ListsProxy
        {
            get
            {
                if (_ListsProxy == null)
                {
                    _ListsProxy = new DictionaryProxy<int, ListState>(Lists);
                }
                return _ListsProxy;
            }
            set
            {
                // Setting the proxy after Lists has been read does not change Lists, which is
                // already built and is returned as is.
                _ListsProxy = value;
            }
        }

        [XmlIgnore]
        public Dictionary<int, CardState> Cards
        {
            get
            {
                if (_Cards == null)
                {
                    _Cards = _CardsProxy == null ? new Dictionary<int, CardState>() : _CardsProxy.ToDictionary();
                }
                return _Cards;
            }
        }

        public DictionaryProxy<int, CardState> CardsProxy
        {
            get
            {
                if (_CardsProxy == null)
                {
                    _CardsProxy = new DictionaryProxy<int, CardState>(Cards);
                }
                return _CardsProxy;
            }
            set
            {
                _CardsProxy = value;
            }
        }

        public SynchronizationState SynchronizationState { get; set; }

        public int SelectedIndex { get; set; }
    }

    public class ParentHierarchyItemState
    {
        public int Id { get; set; }

        public int? CardId { get; set; }

        public string Key { get; set; }

        public string PageName { get; set; }

        public string ListPageName { get; set; }

        public string FieldName { get; set; }

        public int RelationNo { get; set; }

        public int ParentHierarchyId { get; set; }

        public ParentHierarchyItemState(Card.ChangeLogHierarchyItem hierarchy)
        {
            Id = hierarchy.Id;
            // UnifiedCardId is optional. When it is missing, CardId and Key both stay null. CardId
            // is set only when the unified id has a card id value.
            if (hierarchy.UnifiedCardId != null)
            {
                if (hierarchy.UnifiedCardId.CardId != null)
                {
                    CardId = hierarchy.UnifiedCardId.CardId.Value;
                }
                Key = hierarchy.UnifiedCardId.Key;
            }
            PageName = hierarchy.PageName;
            ListPageName = hierarchy.ListPageName;
            FieldName = hierarchy.FieldName;
            RelationNo = hierarchy.RelationNo;
            ParentHierarchyId = hierarchy.ParentHierarchyId;
        }

        /// <summary>
        /// XmlSerializer needs this constructor, and the other one requires a non-null hierarchy
        /// item.
        /// </summary>
        public ParentHierarchyItemState()
        {
        }
    }
}
