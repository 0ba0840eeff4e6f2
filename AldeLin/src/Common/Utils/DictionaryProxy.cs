/*
 * Wraps a dictionary in a form that XmlSerializer can write and read as a list of key/value
 * entries, then turns that list back into a Dictionary. The wrapped dictionary is not serialized
 * itself; on writing, the entry list is rebuilt from it, and on reading it starts empty and is
 * filled through the getter.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Linq;

namespace AldeLin.Common.Utils
{
    public class DictionaryProxy<K,V>
    {
        public DictionaryProxy(IDictionary<K,V> original)
        {
            this.Original = original;
        }

        public DictionaryProxy()
        {
        }

        [XmlIgnore]
        public IDictionary<K,V> Original { get; set; }
        
        private Collection<KeyAndValue> _list;
        
        /// <summary>
        /// Two modes: when Original is set, the list is cleared and rebuilt from it on every read,
        /// so earlier edits to the list are lost; when Original is null, the stored list is
        /// returned as is, which lets XmlSerializer add deserialized entries to it.
        /// </summary>
        [XmlElement]
        public Collection<KeyAndValue> KeysAndValues
        {
            get 
            { 
                if (_list == null)
                    _list = new Collection<KeyAndValue>();
                
                if (Original == null)
                    return _list;
                
                _list.Clear();
                foreach (var kv in Original)
                    _list.Add(new KeyAndValue {Key = kv.Key, Value = kv.Value});

                return _list;
            }
        }
       

        /// <summary>
        /// Enumerable.ToDictionary throws on duplicate or null keys in the entry list.
        /// </summary>
        public Dictionary<K,V> ToDictionary()
        {
            return KeysAndValues.ToDictionary(key => key.Key, value => value.Value);
        }


        public class KeyAndValue
        {
            public K Key { get; set; }
            public V Value { get; set; }
        }
    }
}
