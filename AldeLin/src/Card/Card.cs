using System.Collections.Generic;
using System.Linq;
using System.Text;
using AldeLin.Card.FieldValues;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils.ValueFormatter;

namespace AldeLin.Card
{
    /// <summary>
    /// The record shown on a card page: one CardItem per page field (in field order), the server
    /// key and, for offline pages, the local card id.
    /// </summary>
    public class Card
    {
        public Card(Page page, Page listPage, List<CardItem> items, string key, OfflineCardId offlineCardId, bool fillRelatedVisibleValues = true)
        {
            Page = page;
            ListPage = listPage;
            Items = items;
            Key = key;
            OfflineCardId = offlineCardId;
            if (fillRelatedVisibleValues)
                UpdateRelationsVisibleValues();
            else
                UpdateRelations();
        }

        public Page Page { get; private set; }
        public Page ListPage { get; private set; }
        public List<CardItem> Items { get; private set; }
        public string Key { get; private set; }
        public OfflineCardId OfflineCardId { get; private set; }

        public UnifiedCardId UnifiedCardId
        {
            get { return new UnifiedCardId(this); }
        }

        public bool KeyFilled
        {
            get { return !string.IsNullOrEmpty(Key); }
        }

        public bool AllKeysFilled
        {
            get { return Items.Where(i => i.Field.IsKeyField).All(i => i.ValueOriginal.IsFilled); }
        }

        public bool InsertAllowed
        {
            get { return Page.InsertAllowed; }
        }

        /// <summary>
        /// A new record next to this one also needs a list page that allows inserting.
        /// </summary>
        public bool InsertWithListAllowed
        {
            get { return Page.InsertAllowed && ListPage != null && ListPage.InsertAllowed; }
        }

        public bool IsUpdateInProgress
        {
            get { return Items.Any(i => i.IsUpdateInProgress); }
        }

        /// <summary>
        /// The page's first line format with {i} replaced by the visible value of field i and [i] by
        /// its caption, as for list items.
        /// </summary>
        public string FirstLine
        {
            get
            {
                string format = Page.FirstLineFormat ?? string.Empty;
                StringBuilder builder = new StringBuilder(format);
                foreach (CardItem item in Items)
                {
                    string valueTag = "{" + item.Field.Index + "}";
                    if (format.Contains(valueTag))
                        builder.Replace(valueTag, item.GetVisibleValue(true));
                    builder.Replace("[" + item.Field.Index + "]", item.Field.LocalizedName);
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// A card not yet stored anywhere: no server key and no offline card id.
        /// </summary>
        public bool IsInDelayedCreationPhase()
        {
            return !KeyFilled && OfflineCardId == null;
        }

        /// <summary>
        /// A server key is "n;" + n characters of record id, followed by the version part
        /// "m;" + m characters + ";" that changes on every modification. Only the record id part
        /// is kept; a key not in this form (or null) is returned as it is.
        /// </summary>
        public static string RemoveVersionFromKey(string key)
        {
            int separator = key == null ? -1 : key.IndexOf(';');
            int length;
            if (separator > 0 && int.TryParse(key.Substring(0, separator), out length) && length >= 0 && separator + 1 + length <= key.Length)
                return key.Substring(0, separator + 1 + length);
            return key;
        }

        public void ReplaceKey(string newKey)
        {
            Key = newKey;
        }

        public CardItem GetCardItemByField(Field field)
        {
            return GetCardItemByField(field.Name);
        }

        public CardItem GetCardItemByField(string fieldName)
        {
            return Items.FirstOrDefault(i => i.Field.Name == fieldName);
        }

        public IList<CardItem> GetModifiedItems()
        {
            return Items.Where(i => i.IsModified).ToList();
        }

        public IList<string> GetKeys()
        {
            return Items.Where(i => i.Field.IsKeyField).Select(i => i.ValueOriginal.GetReal()).ToList();
        }

        /// <summary>
        /// The stored key field values, which find this record again; the values are copies.
        /// </summary>
        public IList<FilterCriteria> GetFilters()
        {
            return Items.Where(i => i.Field.IsKeyField).Select(i => new FilterCriteria(i.Field, i.ValueOriginal.Clone())).ToList();
        }

        /// <summary>
        /// On a report card every field except function buttons is a report filter, with the
        /// entered value and search type.
        /// </summary>
        public IList<FilterCriteria> GetFiltersForReport()
        {
            return Items.Where(i => !i.Field.IsFunction).Select(i => new FilterCriteria(i.Field, i.ValueModified.Clone(), i.SearchType)).ToList();
        }

        /// <param name="onlyVisible">true checks only the fields marked as required on the page</param>
        public bool AreAllRequiredItemsFilled(bool onlyVisible)
        {
            return Items.All(i => !(onlyVisible ? i.Field.IsVisibleRequiredForInsert : i.Field.IsRequiredForInsert) || i.ValueModified.IsFilled);
        }

        public string GetTitle()
        {
            return CardTitleHelper.GetTitle(this);
        }

        /// <summary>
        /// The first relation of the field, in relation number order, whose conditions all hold for
        /// the card's original or modified values; null when none applies.
        /// </summary>
        public Relation GetRelationForField(Field field, CardItemValueType valueType, bool withDisabledRelations)
        {
            return field.GetRelations(withDisabledRelations).OrderBy(r => r.No)
                .FirstOrDefault(r => r.Conditions.All(c => IsConditionMet(c, valueType)));
        }

        /// <summary>
        /// Const conditions need the source value itself; Filter conditions accept any of the
        /// "|"-separated values, where "&lt;&gt;" negates a value and '' stands for empty.
        /// </summary>
        private bool IsConditionMet(Condition condition, CardItemValueType valueType)
        {
            CardItem source = GetCardItemByField(condition.SourceField.Name);
            string value = source == null ? string.Empty : source.GetValue(valueType).GetReal();
            if (condition.FilterType != FilterType.Filter)
                return value == condition.FilterValue;
            return condition.FilterValue.Split('|').Any(f => f.StartsWith("<>") ? f.Substring(2).Trim('\'') != value : f.Trim('\'') == value);
        }

        public void UpdateRelations()
        {
            foreach (CardItem item in Items)
            {
                item.Relation = GetRelationForField(item.Field, CardItemValueType.Modified, false);
                item.RelationOriginal = GetRelationForField(item.Field, CardItemValueType.Original, false);
            }
        }

        /// <summary>
        /// Like UpdateRelations, and also looks up and caches the shown text of lookups whose
        /// description differs from the code (a local or web service read per item).
        /// </summary>
        public void UpdateRelationsVisibleValues()
        {
            foreach (CardItem item in Items)
            {
                Relation relation = GetRelationForField(item.Field, CardItemValueType.Modified, false);
                IFieldValue relatedValue = Field.IsLookupWithDifferentVisible(relation) && item.ValueModified.HasValue
                    ? VisibleValueFormatter.GetLookupValue(item.ValueModified, relation, null)
                    : null;
                item.SetRelation(relation, GetRelationForField(item.Field, CardItemValueType.Original, false), relatedValue);
            }
        }

        public Card Clone()
        {
            return new Card(Page, ListPage, Items.Select(i => i.Clone()).ToList(), Key, OfflineCardId, false);
        }

        /// <summary>
        /// Takes over the record data of newCard in place, so holders of this instance see it.
        /// </summary>
        public void Replace(Card newCard)
        {
            Items = newCard.Items.Select(i => i.Clone()).ToList();
            Key = newCard.Key;
            OfflineCardId = newCard.OfflineCardId;
        }

        /// <summary>
        /// Marks every modified item as being sent; false when there is nothing to send.
        /// </summary>
        public bool PrepareCardForUpdating()
        {
            IList<CardItem> modifiedItems = GetModifiedItems();
            foreach (CardItem item in modifiedItems)
                item.IsUpdateInProgress = true;
            return modifiedItems.Count > 0;
        }

        /// <summary>
        /// Merges the server's answer to an update. Sent and unedited items take the server
        /// values; an item edited while the update ran keeps the edit for the next update, unless
        /// the server changed it meanwhile: then the server value wins and the field's caption is
        /// returned.
        /// </summary>
        public IList<string> FinishUpdate(Card newCard)
        {
            List<string> modifiedByOtherUsers = new List<string>();
            foreach (CardItem item in Items)
            {
                CardItem newItem = newCard.GetCardItemByField(item.Field);
                bool pendingEdit = !item.IsUpdateInProgress && item.IsModified;
                if (pendingEdit && !item.ValueOriginal.Equals(newItem.ValueOriginal))
                    modifiedByOtherUsers.Add(item.Field.LocalizedName);
                else if (pendingEdit)
                    continue;
                item.FinishUpdate(newItem);
                item.IsUpdateInProgress = false;
            }
            Key = newCard.Key;
            OfflineCardId = newCard.OfflineCardId;
            UpdateRelations();
            return modifiedByOtherUsers;
        }
    }
}
