using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Model.Configuration;
using AldeLin.Resources.Strings;
using AldeLin.WebService.Exceptions;

namespace AldeLin.Model
{
    public class Data
    {
        /// <summary>
        /// Each call wraps the list in a new read-only view, so callers cannot add or remove items
        /// past AddItem or CreateItem.
        /// </summary>
        public IList<DataItem> Items { get { return new ReadOnlyCollection<DataItem>(_Items); } }

        private List<DataItem> _Items = new List<DataItem>();
        
        public Data() 
        {
        }

        public void AddItem(DataItem item)
        {
            _Items.Add(item);
        }

        public void CreateItem(string key, int numberOfFields)
        {
            _Items.Add(new DataItem(key, numberOfFields));
        }

        /// <summary>
        /// Returns the first item whose value at this index equals key, or null. An index beyond an
        /// item's values throws.
        /// </summary>
        public DataItem GetDataItemByKey(string key, int index)
        {
            foreach (DataItem item in _Items)
            {
                if (item.Values[index] == key)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates a card from the first (and supposedly only) item in the data structure. If data structure
        /// contains 0 items CardNotFoundException is thrown. If data structure contains more than one Exception is thrown.
        /// </summary>
        /// <param name="page"></param>
        /// <param name="listPage"></param>
        /// <returns></returns>
        public Card.Card CreateCard(Page page, Page listPage) {
            return CreateCard(page, listPage, null, false);
        }

        /// <summary>
        /// Creates multiple cards from the list. Uses the configuration information given in page.
        /// </summary>
        /// <param name="page">Page information that is used to create card.</param>
        /// <returns></returns>
        public IList<Card.Card> CreateCards(Page page)
        {
            return CreateCards(page, true);
        }

        /// <summary>
        /// Creates multiple cards from the list. Uses the configuration information given in the page parameter.
        /// </summary>
        /// <param name="page">Page information that is used to create each Card.</param>
        /// <param name="fillRelatedVisibleValues">True: fill related visible values (requires lookup web service call)</param>
        /// <returns>List of cards.</returns>
        public IList<Card.Card> CreateCards(Page page, bool fillRelatedVisibleValues)
        {
            // Each item becomes its own card with no list page and no defaults; unlike the
            // single-card overloads, this does not check the count.
            return Items.Select(item => CreateCard(item, page, null, null, false, fillRelatedVisibleValues)).ToList();
        }

        /// <summary>
        /// Creates a card from the first (and supposedly only) item in the data structure. If data structure
        /// contains 0 items CardNotFoundException is thrown. If data structure contains more than one Exception is thrown.
        /// </summary>
        /// <param name="page">Page for creating the card</param>
        /// <param name="listPage">List page; Required if one of the visible fields is JSON enabled</param>
        /// <param name="defaultValues">Dictionary keyed by fied name with default values for card items</param>
        /// <param name="setDefaultToModified"></param>
        /// <returns></returns>
        public Card.Card CreateCard(Page page, Page listPage, IDictionary<string, string> defaultValues, bool setDefaultToModified)
        {
            return CreateCard(page, listPage, defaultValues, setDefaultToModified, true);
        }

        /// <summary>
        /// Creates a card from the first (and supposedly only) item in the data structure. If data structure
        /// contains 0 items CardNotFoundException is thrown. If data structure contains more than one Exception is thrown.
        /// </summary>
        /// <param name="page">Page for creating the card</param>
        /// <param name="listPage">List page; Required if one of the visible fields is JSON enabled</param>
        /// <param name="defaultValues">Dictionary keyed by fied name with default values for card items</param>
        /// <param name="setDefaultToModified"></param>
        /// <param name="fillRelatedVisibleValues">True: fill related visible values (requires lookup web service call)</param>
        /// <returns></returns>
        public Card.Card CreateCard(Page page, Page listPage, IDictionary<string, string> defaultValues, bool setDefaultToModified, bool fillRelatedVisibleValues)
        {
            // An empty result means the card is missing; more than one is an error, so the caller
            // never gets an arbitrary row.
            if (Items.Count == 0)
            {
                throw new CardNotFoundException();
            }
            if (Items.Count > 1)
            {
                throw new Exception(Strings.ERROR_MORE_THAN_1_CARD_IN_GETCARD);
            }
            return CreateCard(Items[0], page, listPage, defaultValues, setDefaultToModified, fillRelatedVisibleValues);
        }

        /// <summary>
        /// Creates a card from the DataItem structure.
        /// </summary>
        /// <param name="dataItem">Item that is be transformed into card</param>
        /// <param name="page">Page information that is used to do transformation.</param>
        /// <param name="listPage">List page; Required if one of the visible fields is JSON enabled</param>
        /// <param name="defaultValues">Dictionary keyed by field name with default values for card items</param>
        /// <param name="setDefaultToModified"></param>
        /// <param name="fillRelatedVisibleValues">True: fill related visible values (requires lookup web service call)</param>
        /// <returns></returns>
        public Card.Card CreateCard(DataItem dataItem, Page page, Page listPage = null, IDictionary<string, string> defaultValues = null, bool setDefaultToModified = false, bool fillRelatedVisibleValues = true)
        {
            try {
                var cardItems = new List<CardItem>();
                // Walks only as many positions as both the values and the page fields have. Values
                // are matched to fields by position, so the data must follow the page's field
                // order.
                for (var count = 0; count < Math.Min(dataItem.Values.Length, page.Fields.Count); count++)
                {
                    var str = dataItem.Values[count];
                    String defValue = null;
                    var fieldName = page.Fields[count].Name;
                    // The last-modified field gets no card item, so the card can hold fewer items
                    // than there are values.
                    if (!page.IsLastModifiedField(page.Fields[count]))
                    {
                        if (defaultValues != null && defaultValues.ContainsKey(fieldName))
                        {
                            defValue = defaultValues[fieldName];
                        }
                        var field = page.GetFieldByName(fieldName);

                        IFieldValue realValue = FieldValueFactory.Create(field); 
                        // The stored value wins unless a default exists and setDefaultToModified
                        // is false; in that case the default becomes the real value.
                        if (defValue == null || (defValue != null && setDefaultToModified != false))
                        {
                            realValue.SetReal(str, false);
                        }
                        else 
                        {
                            realValue.SetReal(defValue, false);
                        }

                        var ci = new CardItem(realValue, field);

                        if (defValue != null)
                        {
                            // With setDefaultToModified, the stored value stays the real value and
                            // the default is put in as edited text, so the card shows it as a
                            // change.
                            if (setDefaultToModified)
                            {
                                ci.SetTextReal(defValue);
                            }
                        }

                        cardItems.Add(ci);
                    }
                }
                return new Card.Card(page, listPage, cardItems, dataItem.Key, dataItem.OfflineCardId, fillRelatedVisibleValues);
            }
            catch (Exception e)
            {
                throw new Exception(
                    String.Format("{0}\n\n{1}",
                        Strings.ERROR_CONFIGURATION_MISMATCH,
                        e.Message),
                    e);
            }
        }

    }
}
