/*
 * Represents one row of a list: a key, the field values behind the row, and two display lines. The
 * lines are built by filling numbered placeholders in format strings with those values and field
 * names. The row's identity comes from its OfflineCardId or, when that is null, from the values of
 * its key fields in order. GetKeys, GetFilters, the equality operators and GetHashCode all work
 * from this identity. The public constructors set Values before RefreshLines runs, because
 * formatting iterates it.
 */
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AldeLin.List
{
    /// <summary>
    /// This class represents an item in a list.
    /// </summary>
    public class ListItem
    {
        #region Properties

        /// <summary>
        /// Gets the key of the list item, which is a combination of keys of all the fields behind the item.
        /// </summary>
        /// <value>
        /// A string.
        /// </value>
        public string Key { get; private set; }

        /// <summary>
        /// Gets or sets the first lin of the list item.
        /// </summary>
        /// <value>
        /// A string.
        /// </value>
        public string FirstLine { get; set; }

        /// <summary>
        /// Gets or sets the second line of the list item.
        /// </summary>
        /// <value>
        /// A string.
        /// </value>
        public string SecondLine { get; set; }

    	/// <summary>
		/// Gets or sets the index (position) of the current list item
		/// </summary>
		public int Index { get; set; }

        /// <summary>
        /// Gets the values of all the fields behind the list item.
        /// </summary>
        /// <value>
        /// A generic <see cref="IList"/> of <see cref="ListItemField"/> elements.
        /// </value>
        public IList<ListItemField> Values { get; private set; }

        /// <summary>
        /// When set, this id replaces the key values as the identity used by GetHashCode and, for
        /// the left-hand item, by IsMatch and the == operator.
        /// </summary>
        public OfflineCardId OfflineCardId { get; set; }

        public bool IsOpen { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Key and Values are assigned before RefreshLines because formatting reads Values. A null
        /// format throws once Values has any element, since Contains is called on it.
        /// </summary>
        public ListItem(string key, IList<ListItemField> values, string firstLineFormat, string secondLineFormat)
        {
            Key = key;
            Values = values;

            RefreshLines(firstLineFormat, secondLineFormat);
        }

        public ListItem(string key, IList<ListItemField> values, string firstLineFormat, string secondLineFormat, OfflineCardId offlineCardId)
            : this(key, values, firstLineFormat, secondLineFormat)
        {
            OfflineCardId = offlineCardId;
        }

        /// <summary>
        /// Takes lines that are already formatted and stores them as they are, so Clone can keep
        /// the lines without needing the format strings.
        /// </summary>
        private ListItem(string key, IList<ListItemField> values, OfflineCardId offlineCardId, string firstLine, string secondLine)
        {
            Key = key;
            Values = values;
            FirstLine = firstLine;
            SecondLine = secondLine;

            OfflineCardId = offlineCardId;
        }

        #endregion

        /// <summary>
        /// Builds a new Values list with a new ListItemField for each field, passing null as the
        /// third argument, and reuses Key, OfflineCardId and both lines. Index and IsOpen stay at
        /// their defaults in the copy.
        /// </summary>
        public ListItem Clone()
        {
            List<ListItemField> values = new List<ListItemField>();
            foreach(ListItemField fieldValue in Values)
            {
                values.Add(new ListItemField(fieldValue.Field, fieldValue.Value, null, fieldValue.IsVisible));
            }
            return new ListItem(Key, values, OfflineCardId, FirstLine, SecondLine);
        }

        /// <summary>
        /// Refreshes the first and keys of the current <see cref="ListItem"/>.
        /// </summary>
        /// <param name="firstLineFormat">The format of the first line.</param>
        /// <param name="secondLineFormat">The format of the second line.</param>
        public void RefreshLines(string firstLineFormat, string secondLineFormat)
        {
            string firstLine;
            string secondLine;

            RefreshLines(firstLineFormat, secondLineFormat, out firstLine, out secondLine);

            FirstLine = firstLine;
            SecondLine = secondLine;
        }

        /// <summary>
        /// The field at position i fills two placeholders: "{i}" becomes its visible value and
        /// "[i]" its localized field name. Because the braces are part of the token, "{1}" never
        /// matches inside "{10}". Example: format "{0} ([1])", with Values[0] showing "Desk" and
        /// Values[1] named "Qty", gives "Desk (Qty)".
        /// </summary>
        private void RefreshLines(string firstLineFormat, string secondLineFormat, out string firstLine, out string secondLine)
        {
            StringBuilder firstLineBuilder = new StringBuilder(firstLineFormat);
            StringBuilder secondLineBuilder = new StringBuilder(secondLineFormat);
            for (int i = 0; i < Values.Count; i++)
            {
                string iFormat = string.Format("{{{0}}}", i);
                string iNameFormat = string.Format("[{0}]", i);

                ListItemField field = Values[i];
                string value = string.Empty;
                // The visible value is fetched only when some format uses "{i}". Otherwise the
                // empty string is substituted, which changes nothing because the token is absent.
                if (firstLineFormat.Contains(iFormat) || secondLineFormat.Contains(iFormat))
                {
                    value = field.GetVisibleValue(!MNPlatform.Inst.PlatformBehavior.MultilinesOnList);
                }

                firstLineBuilder.Replace(iFormat, value);
                secondLineBuilder.Replace(iFormat, value);

                firstLineBuilder.Replace(iNameFormat, field.Field.LocalizedName);
                secondLineBuilder.Replace(iNameFormat, field.Field.LocalizedName);
            }

            firstLine = firstLineBuilder.ToString();
            secondLine = secondLineBuilder.ToString();
        }

        /// <summary>
        /// Returns one criterion per key field, in Values order, each holding a new field value
        /// built from the stored string. Non-key fields are skipped, so a row without key fields
        /// yields an empty list.
        /// </summary>
        public List<FilterCriteria> GetFilters()
        {
            List<FilterCriteria> result = new List<FilterCriteria>();
            foreach (ListItemField listItemField in Values)
            {
                if (listItemField.Field.IsKeyField)
                {
                    IFieldValue fieldValue = FieldValueFactory.Create(listItemField.Field);
                    fieldValue.SetReal(listItemField.Value, false);
                    result.Add(new FilterCriteria(listItemField.Field, fieldValue));
                }
            }
            return result;
        }
        
        /// <summary>
        /// Returns key field values in Values order. IsMatch compares these position by position,
        /// and GetHashCode folds them in this same order.
        /// </summary>
        public IList<string> GetKeys()
        {
            List<string> result = new List<string>();
            foreach (ListItemField listItemField in Values)
            {
                if (listItemField.Field.IsKeyField)
                {
                    result.Add(listItemField.Value);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first field whose Name equals p by ordinal string comparison, or null when
        /// none does.
        /// </summary>
        public ListItemField GetFieldByName(string p)
        {
            foreach (ListItemField listItemField in Values)
            {
                if (listItemField.Field.Name == p)
                {
                    return listItemField;
                }
            }
            return null;
        }

        #region System.Object override

        /// <summary>
        /// Delegates to the == operator after the null, reference and type checks, so Equals
        /// follows the same offline-id or key rules.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (object.ReferenceEquals(this, obj))
                return true;
            if (!(obj is ListItem))
                return false;

            return this == (ListItem)obj;
        }

        /// <summary>
        /// Items with an offline id hash on that id; otherwise the hash is built from the key values in order.
        /// </summary>
        public override int GetHashCode()
        {
            // Example without an offline id: keys "A" and "B" give (0*31 + hash("A"))*31 +
            // hash("B"), with overflow wrapping because of unchecked. A null key adds 0.
            if (OfflineCardId != null)
                return OfflineCardId.Value;
            int hash = 0;
            foreach (string key in GetKeys())
                hash = unchecked(hash * 31 + (key != null ? key.GetHashCode() : 0));
            return hash;
        }

        #endregion

        public bool IsMatch(OfflineCardId cardId, IList<string> keys)
        {
            return IsMatch(cardId, keys, OfflineCardId, GetKeys());
        }

        /// <summary>
        /// Only A's offline id is consulted. If A has one, the result is true only when it compares
        /// equal to B's, and keys are ignored. If A has none, B's id is ignored, and the key lists
        /// must have the same length and equal strings at every position. Example: ["1","X"]
        /// against ["1","X"] matches, but ["1"] against ["1","X"] does not.
        /// </summary>
        private static bool IsMatch(OfflineCardId cardIdA, IList<string> keysForA, OfflineCardId cardIdB, IList<string> keysForB)
        {
            if (cardIdA != null)
            {
                if (cardIdA == cardIdB)
                {
                    return true;
                }
            }
            else
            {
                if (keysForA.Count != keysForB.Count)
                {
                    return false;
                }

                for (int i = 0; i < keysForB.Count; i++)
                {
                    if (keysForA[i] != keysForB[i])
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        #region Operators

        /// <summary>
        /// Two nulls are equal, and a null never equals a non-null item. Otherwise x's offline id
        /// or keys decide, through IsMatch.
        /// </summary>
        public static bool operator ==(ListItem x, ListItem y)
        {
            if ((object)x == null || (object)y == null)
                return ((object)x == null) && ((object)y == null);

            if (object.ReferenceEquals(x, y))
                return true;

            return IsMatch(x.OfflineCardId, x.GetKeys(), y.OfflineCardId, y.GetKeys());
        }

        public static bool operator !=(ListItem x, ListItem y)
        {
            return !(x == y);
        }

        #endregion
    }

    /// <summary>
    /// A row with no key and no fields. Because Values is empty, the given text passes through
    /// RefreshLines unchanged as FirstLine, and SecondLine is empty. Two such items without an
    /// offline id compare equal.
    /// </summary>
    public class EmptyListItem : ListItem 
    {
        public EmptyListItem(string firstLine) : base(String.Empty, new List<ListItemField>(), firstLine, String.Empty) { }
    }
}
