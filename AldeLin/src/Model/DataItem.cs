/*
 * Holds one record as a key plus a fixed-size array of string values, optionally tagged with an
 * offline card id.
 */
using System.Linq;
using AldeLin.Card;

namespace AldeLin.Model
{
    /// <summary>
    /// Replaces a dictionary in raw data.
    /// </summary>
    public class DataItem
    {
        public string Key { get; private set; }
        
        public string[] Values { get; private set; }

        // used in offline pages
        public OfflineCardId OfflineCardId { get; set; }

        public DataItem(string key, int valueCount)
        {
            Key = key;
            // Every slot starts as an empty string rather than null, so values can be read before
            // they are assigned; a valueCount of 3 gives three empty strings.
            Values = Enumerable.Repeat( "" , valueCount ).ToArray();
        }

        public DataItem(string key, int valueCount, OfflineCardId offlineCardId)
            : this(key, valueCount)
        {
            OfflineCardId = offlineCardId;
        }
    }
}
