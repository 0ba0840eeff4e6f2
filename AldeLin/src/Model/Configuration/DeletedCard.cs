/*
 * Identifies a deleted card by a key, an object id and a list of keys.
 */
using System.Collections.Generic;

namespace AldeLin.Model.Configuration
{
    public class DeletedCard
    {
        public string Key { get; set; }
        public string ObjectId { get; set; }
        public IList<string> Keys { get; set; }
    }
}
