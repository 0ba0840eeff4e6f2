/*
 * Groups an ordered list of AldeLinKey entries under a number with a settable selection flag, and
 * shows the keys' localized names as one comma-separated string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AldeLin.Model.Sort
{
    public class OrderKey
    {
        public int No { get; private set; }
        public List<AldeLinKey> Keys { get; private set; }
        
        public bool Selected { get; set; }
        
        /// <summary>
        /// Joins the localized names with ", ", for example "Description, Last Modified Time". No
        /// keys give an empty string.
        /// </summary>
        public string Text
        {
            get
            {
                var sb = new StringBuilder();
                foreach (var key in Keys)
                {
                    if (sb.Length > 0)
                        sb.Append(", ");

                    sb.Append(key.FieldLocalizedName);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Keeps the caller's list itself rather than a copy, so later changes to that list show up
        /// in Keys and Text; a null list makes Text throw.
        /// </summary>
        public OrderKey(int no, List<AldeLinKey> keys)
        {
            No = no;
            Keys = keys;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
