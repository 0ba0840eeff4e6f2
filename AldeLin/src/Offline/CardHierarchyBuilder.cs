/*
 * Builds a depth-limited tree of related cards around one card for offline use by the JavaScript
 * side. Build walks each item of the card and classifies its relation with GetHierarchyType. For
 * flow-field lists, flow-field cards and lookups, it loads or downloads the related cards, builds
 * them recursively with the level reduced by one, and wraps the result in a HierarchyCardItem.
 * Downloaded cards go into the shared CardCache, and the lookup helpers that are given a cache
 * check it by page and filters first. The public static helpers work without a builder instance
 * and take their filters from CollectRelatedFilters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.WebService.Exceptions;
using AldeLin.Utils;


namespace AldeLin.Offline
{
    public class CardHierarchyBuilder
    {
        private IProgressView _ProgressView;
        private Card.Card _Card;        
        private ChangeLogHierarchyItem _ParentHierarchyItem;        
        private CardCache _CardCache;
        
        public CardHierarchyBuilder(IProgressView progressView, Card.Card card, ChangeLogHierarchyItem parentHierarchyItem, CardCache cardCache)
        {
            _ProgressView = progressView;
            _Card = card;            
            _ParentHierarchyItem = parentHierarchyItem;            
            _CardCache = cardCache;
        }

        /// <summary>
        /// level counts the remaining relation steps. Level 0 returns the input card unchanged, and
        /// any higher level returns a new Card built from rebuilt items.
        /// </summary>
        public Card.Card Build(int level)
        {
            return Build(_Card, level);
        }

        /// <summary>
        /// Below level 1 the input object is returned as it is. Otherwise a new Card keeps the
        /// page, list page, key and offline id but holds the rebuilt items. For example, at level 1
        /// flow-field items stay unchanged, while lookup items are still resolved and their cards
        /// are built with level 0, that is, returned as downloaded.
        /// </summary>
        private Card.Card Build(Card.Card card, int level)
        {
            // offlineCardId is only used for the trace lines; a card without an offline id is
            // logged as new.
            string offlineCardId = card.OfflineCardId != null ? card.OfflineCardId.Value.ToString() : "new";

            Trace.LogInfo("JavaScript: hierarchy building started: {0} {1}\n", card.Page.Name, offlineCardId);

            if (level < 1)
            {
                Trace.LogInfo("JavaScript: hierarchy building finished: {0} {1}\n", card.Page.Name, offlineCardId);
                return card;
            }

            List<CardItem> cardItems = new List<CardItem>();

            foreach (CardItem cardItem in card.Items)
            {                    
                cardItems.Add(Build(card, cardItem, level));
            }

            Card.Card retCard = new Card.Card(card.Page, card.ListPage, cardItems, card.Key, card.OfflineCardId, false);

            Trace.LogInfo("JavaScript: hierarchy building finished: {0} {1}\n", card.Page.Name, offlineCardId);

            return retCard;
        }

        public static HierarchyType GetHierarchyType(CardItem item)
        {
            return GetHierarchyType(item, CardItemValueType.Modified);
        }

        /// <summary>
        /// The order of checks matters: a flow-field card relation gives FlowFieldCard, and any
        /// other flow field gives FlowFieldList. Lookups count only when the item's field is not a
        /// filter field. A missing relation or one marked SkipForJavaScript gives None, which Build
        /// leaves untouched.
        /// </summary>
        public static HierarchyType GetHierarchyType(CardItem item, CardItemValueType valueType)
        {
            Relation relation = item.GetRelation(valueType);

            if (relation == null || relation.SkipForJavaScript)
                return HierarchyType.None;

            if (Field.IsFlowField(relation) && !Field.IsFlowFieldCard(relation))
                return HierarchyType.FlowFieldList;

            if (Field.IsFlowFieldCard(relation))
                return HierarchyType.FlowFieldCard;

            if (Field.IsLookup(relation) && !item.Field.IsFilter)
            {
                if (!Field.IsLookupCard(relation))
                    return HierarchyType.Lookup;
                else
                    return HierarchyType.LookupWithCard;
            }

            return HierarchyType.None;
        }

        /// <summary>
        /// Returns the original item when nothing is resolved. Otherwise it returns a
        /// HierarchyCardItem holding the related cards, with the item's original and modified
        /// values restored on it.
        /// </summary>
        private CardItem Build(Card.Card card, CardItem item, int level)
        {
            if (level < 1)
                return item;

            HierarchyType type = GetHierarchyType(item);

            CardItem retItem = item;

            switch (type)
            {
                case HierarchyType.FlowFieldList:

                    // Flow fields are expanded only from level 2 up, so that the child cards can
                    // themselves be built at least one level deep.
                    if (level < 2)
                        return item;

                    Relation flowFieldListRelation = item.GetRelation(CardItemValueType.Modified);

                    // Only relations whose related page is offline are expanded.
                    if (flowFieldListRelation == null || !flowFieldListRelation.RelatedPage.IsOffline)
                        return item;

                    IList<Card.Card> flowFieldListCards = DownloadFlowFieldCards(card, item, CardItemValueType.Modified, _ParentHierarchyItem);

                    // Each downloaded card is built one level lower; at level 3, for example, the
                    // child cards are built with level 2.
                    flowFieldListCards = flowFieldListCards.Select(c => Build(c, level - 1)).ToList();

                    retItem = new HierarchyCardItem(item.Field, flowFieldListCards);
                    
                    break;

                case HierarchyType.FlowFieldCard:

                    if (level < 2)
                        return item;

                    Relation flowFieldRelation = item.GetRelation(CardItemValueType.Modified);

                    if (flowFieldRelation == null || !flowFieldRelation.RelatedPage.IsOffline)
                        return item;

                    Card.Card flowFieldCard = null;

                    // If the card is not found, flowFieldCard stays null and the item is still
                    // wrapped, holding a null card.
                    try
                    {
                        flowFieldCard = DownloadFlowFieldCard(card, item, CardItemValueType.Modified, _CardCache, false, false, _ProgressView);
                        flowFieldCard = Build(flowFieldCard, level - 1);
                    }
                    catch (CardNotFoundException e)
                    {
                        // card could not be downloaded but javascript could provide one -> log the exception
                        Trace.LogError(e);
                    }

                    retItem = new HierarchyCardItem(item.Field, flowFieldCard, null, type);

                    break;

                case HierarchyType.Lookup:
                case HierarchyType.LookupWithCard:

                    // Lookups check the relations of both the original and the modified value,
                    // since the two values can lead to different relations. The item is returned
                    // untouched only when neither relation leads to an offline page.
                    Relation originalRelation = item.GetRelation(CardItemValueType.Original);
                    Relation modifiedRelation = item.GetRelation(CardItemValueType.Modified);

                    if ((originalRelation == null || !originalRelation.RelatedPage.IsOffline) &&
                        (modifiedRelation == null || !modifiedRelation.RelatedPage.IsOffline))
                    {
                        return item;
                    }

                    Card.Card originalCard = null;
                    Card.Card modifiedCard = null;

                    // The original side is resolved only when there is an original value. Its
                    // hierarchy type is computed again on the original relation, because type was
                    // computed on the modified value and the two can differ.
                    if (item.ValueOriginal.HasValue && originalRelation != null && originalRelation.RelatedPage.IsOffline)
                    {
                        try
                        {
                            var relationHierarchyType = GetHierarchyType(item, CardItemValueType.Original);
                            if (relationHierarchyType == HierarchyType.LookupWithCard)
                                originalCard = DownloadLookupCard(card, item, CardItemValueType.Original, false, _CardCache, false, _ProgressView);
                            else
                                originalCard = DownloadLookupListCard(card, item, CardItemValueType.Original);
                            if (originalCard != null)
                                originalCard = Build(originalCard, level - 1);
                        }
                        catch (CardNotFoundException e)
                        {
                            // card could not be downloaded but javascript could provide one -> log the exception
                            Trace.LogError(e);
                        }
                    }    

                    if (item.ValueModified.HasValue && modifiedRelation != null && modifiedRelation.RelatedPage.IsOffline)
                    {
                        // When the modified value equals the original, the original card is
                        // reused, even if it is null or already built. Otherwise the download uses
                        // type, and unlike on the original side, a CardNotFoundException here is
                        // not caught and reaches the caller.
                        if (item.ValueModified.Equals(item.ValueOriginal))
                        {
                            modifiedCard = originalCard;  // save us the DL

                        }
                        else
                        {
                            if (type == HierarchyType.LookupWithCard)
                                modifiedCard = DownloadLookupCard(card, item, CardItemValueType.Modified, false, _CardCache, false, _ProgressView);
                            else
                                modifiedCard = DownloadLookupListCard(card, item, CardItemValueType.Modified);

                            if (modifiedCard != null)
                                modifiedCard = Build(modifiedCard, level - 1);
                        }
                    }

                    retItem = new HierarchyCardItem(item.Field, originalCard, modifiedCard, type);

                    break;
            }

            // Only a newly created hierarchy item gets the source item's original and modified
            // values copied onto it.
            if (retItem != item)
                retItem.SetRestoredValues(item.ValueOriginal, item.ValueModified);

            return retItem;
        }

        /// <summary>
        /// Same as DownloadRelatedList with useParent set to true, so the list is attached to a new
        /// child hierarchy item under parentHierarchyItem.
        /// </summary>
        public static IList<ListItem> DownloadFlowFieldList(Card.Card card, CardItem cardItem, CardItemValueType cardItemValueType, ChangeLogHierarchyItem parentHierarchyItem, IProgressView progressView)
        {
            return DownloadRelatedList(card, cardItem, cardItemValueType, parentHierarchyItem, true, progressView);
        }

        private static ChangeLogHierarchyItem CreateCardHierarchyItem(Card.Card card, CardItem cardItem, ChangeLogHierarchyItem parentHierarchyItem, CardItemValueType cardItemValueType)
        {
            return HierarchyItemHelper.CreateCardHierarchyItem(card, cardItem.GetRelation(cardItemValueType), cardItem.Field, parentHierarchyItem);
        }

        /// <summary>
        /// Loads or downloads every card of the related page that matches the relation's filters,
        /// with no code filter, under a hierarchy item created for this field. Each result is then
        /// cached with the parentHierarchyItem passed in, not with that child item.
        /// </summary>
        private IList<Card.Card> DownloadFlowFieldCards(Card.Card card, CardItem cardItem, CardItemValueType cardItemValueType, ChangeLogHierarchyItem parentHierarchyItem)
        {
            Trace.LogInfo("JavaScript: DownloadFlowFieldCards: {0}\n", cardItem.Field.Name);

            Relation relation = cardItem.GetRelation(cardItemValueType);
            IList<FilterCriteria> filters = CollectRelatedFilters(card, cardItem, cardItemValueType, null);
            ChangeLogHierarchyItem childParentHierarchyItem = CreateCardHierarchyItem(card, cardItem, parentHierarchyItem, cardItemValueType);
            IList<Card.Card> flowFieldCards = new CardDownloader().LoadOrDownloadCards(relation.RelatedPage, filters, childParentHierarchyItem, false, false);

            // some flowfields can return lookups, which we do not want, so we need to skip them to avoid infinite recursion.
            // consider those cards returned as conclusion.
            // example: In SMall business edition 98% of flow fields return lookups
            foreach (Card.Card flowFieldCard in flowFieldCards)
                _CardCache.Add(flowFieldCard, parentHierarchyItem);

            Trace.LogInfo("JavaScript: DownloadFlowFieldCards finished\n");

            return flowFieldCards;
        }

        /// <summary>
        /// These overloads forward to the eight-argument version. The first two pass
        /// fillRelatedVisibleValues as true and no cache, and the third passes callOnOpen as false.
        /// </summary>
        public static Card.Card DownloadLookupCard(Card.Card card, CardItem cardItem, CardItemValueType cardItemValueType, bool isConnectedOffline, IProgressView progressView)
        {
            return DownloadLookupCard(card, cardItem, cardItemValueType, true, null, false, isConnectedOffline, progressView);
        }

        public static Card.Card DownloadLookupCard(Card.Card card, CardItem cardItem, CardItemValueType cardItemValueType, bool callOnOpen,
                                            bool isConnectedOffline, IProgressView progressView)
        {
            return DownloadLookupCard(card, cardItem, cardItemValueType, true, null, callOnOpen, isConnectedOffline, progressView);
        }

        public static Card.Card DownloadLookupCard(Card.Card card, CardItem cardItem, CardItemValueType cardItemValueType, bool fillRelatedVisibleValues, CardCache cardCache, 
                                                    bool isConnectedOffline, IProgressView progressView)
        {
            return DownloadLookupCard(card, cardItem, cardItemValueType, fillRelatedVisibleValues, cardCache, false, isConnectedOffline, progressView);
        }

        /// <summary>
        /// Returns null when the item holds its minimum value on the chosen side. The filters add,
        /// to the predefined ones, an equal filter on the related code field set to the item's real
        /// value. With a cache, a matching card is returned without downloading. Otherwise the
        /// downloaded card is cached under those filters with no hierarchy item.
        /// </summary>
        public static Card.Card DownloadLookupCard(Card.Card card, CardItem cardItem, CardItemValueType cardItemValueType, bool fillRelatedVisibleValues, CardCache cardCache,
                                                    bool callOnOpen, bool isConnectedOffline, IProgressView progressView)
        {                                                    
            Trace.LogInfo("JavaScript: DownloadLookupCard: {0}\n", cardItem.Field.Name);

            if (cardItem.IsMinValueSet(cardItemValueType))
                return null;

            Relation relation = cardItem.GetRelation(cardItemValueType);

            IList<FilterCriteria> filters = CollectRelatedFilters(card, cardItem, cardItemValueType, cardItem.GetValue(cardItemValueType).GetReal());

            if (cardCache != null)
            {                
                Card.Card cachedCard = cardCache.Get(relation.RelatedPage.RelatedPage, filters);
                if (cachedCard != null)
                {
                    Trace.LogInfo("JavaScript: found in cache\n");
                    Trace.LogInfo("JavaScript: DownloadLookupCard finished\n");
                    return cachedCard;
                }
            }

            Card.Card lookupCard = new CardDownloader().LoadOrDownload(new CardDownloadParam(relation.RelatedPage.RelatedPage) { ProgressView = progressView, Filters = filters, CallOnOpenFunction = callOnOpen, FillRelatedVisibleValues = fillRelatedVisibleValues, IsConnectedOffline = isConnectedOffline }).Current.Card;

            if (cardCache != null)
                cardCache.Add(lookupCard, null, filters);

            Trace.LogInfo("JavaScript: not found in cache\n");
            Trace.LogInfo("JavaScript: DownloadLookupCard finished\n");

            return lookupCard;
        }

        /// <summary>
        /// Downloads a single card of the relation's related page using only the relation's
        /// filters, without asking the cache first. When a cache is given, the card passed in as
        /// card, not the downloaded one, is added to it with no hierarchy item.
        /// </summary>
        public static Card.Card DownloadFlowFieldCard(Card.Card card, CardItem cardItem, CardItemValueType cardItemValueType, CardCache cardCache,
                                               bool fillRelatedVisibleValues, bool isConnectedOffline, IProgressView progressView)
        {
            Trace.LogInfo("JavaScript: DownloadFlowFieldCard: {0}\n", cardItem.Field.Name);

            Relation relation = cardItem.GetRelation(cardItemValueType);

            IList<FilterCriteria> filters = CollectRelatedFilters(card, cardItem, cardItemValueType, null);            
            
            
            Card.Card flowFieldCard = new CardDownloader().LoadOrDownload(new CardDownloadParam(relation.RelatedPage) { ProgressView = progressView, Filters = filters, FillRelatedVisibleValues = fillRelatedVisibleValues, IsConnectedOffline = isConnectedOffline }).Current.Card;

            // some flowfields can return lookups, which we do not want, so we need to skip them to avoid infinite recursion.
            // consider those cards returned as conclusion.
            // example: In SMall business edition 98% of flow fields return lookups
            if (cardCache != null)
                cardCache.Add(card, null);

            Trace.LogInfo("JavaScript: DownloadFlowFieldCard finished\n");
            
            return flowFieldCard;
        }

        /// <summary>
        /// Downloads the related list filtered to the item's code. Returns the only row, or null
        /// when no row or more than one row matches.
        /// </summary>
        public static ListItem DownloadLookupListItem(Card.Card card, CardItem cardItem, CardItemValueType cardItemValueType, IProgressView progressView)
        {            
            Trace.LogInfo("JavaScript: DownloadLookupListItem: {0}\n", cardItem.Field.Name);

            IList<ListItem> l = DownloadRelatedList(card, cardItem, cardItemValueType, null, false, cardItem.GetValue(cardItemValueType).GetReal(), progressView);

            Trace.LogInfo("JavaScript: DownloadLookupListItem finished\n");

            if (l.Count != 1)
                return null;

            return l[0];
        }

        /// <summary>
        /// Works like the card lookup but uses the builder's own cache and the list download,
        /// keeping the first matching card. Returns null when there is no relation or no match, and
        /// only a card that was found gets cached under the filters.
        /// </summary>
        private Card.Card DownloadLookupListCard(Card.Card card, CardItem cardItem, CardItemValueType cardItemValueType)
        {
            Trace.LogInfo("JavaScript: DownloadLookupListCard: {0}\n", cardItem.Field.Name);

            Relation relation = cardItem.GetRelation(cardItemValueType);

            if (relation == null)
            {
                Trace.LogInfo("JavaScript: DownloadLookupListCard finished, no relation\n");
                return null;
            }

            IList<FilterCriteria> filters = CollectRelatedFilters(card, cardItem, cardItemValueType, cardItem.GetValue(cardItemValueType).GetReal());

            Card.Card cachedCard = _CardCache.Get(relation.RelatedPage, filters);
            if (cachedCard != null)
            {
                Trace.LogInfo("JavaScript: found in cache\n");
                Trace.LogInfo("JavaScript: DownloadLookupListCard finished\n");
                return cachedCard;
            }
            
            Card.Card lookupCard = new CardDownloader().LoadOrDownloadCards(relation.RelatedPage, filters, null, false, false).FirstOrDefault();

            if (lookupCard != null)
                _CardCache.Add(lookupCard, null, filters);

            Trace.LogInfo("JavaScript: not found in cache\n");

            Trace.LogInfo("JavaScript: DownloadLookupListCard finished\n");

            return lookupCard;           
        }

        public static IList<ListItem> DownloadRelatedList(Card.Card card, CardItem cardItem, CardItemValueType cardItemValueType, ChangeLogHierarchyItem parentHierarchyItem, bool useParent, IProgressView progressView)
        {
            return DownloadRelatedList(card, cardItem, cardItemValueType, parentHierarchyItem, useParent, null, progressView);
        }

        /// <summary>
        /// A null code means no code filter is added. useParent decides whether the list hangs
        /// under a new child hierarchy item or under none.
        /// </summary>
        public static IList<ListItem> DownloadRelatedList(Card.Card card, CardItem cardItem, CardItemValueType cardItemValueType, ChangeLogHierarchyItem parentHierarchyItem, bool useParent, string code, IProgressView progressView)
        {                    
            Relation relation = cardItem.GetRelation(cardItemValueType);

            IList<FilterCriteria> filters = CollectRelatedFilters(card, cardItem, cardItemValueType, code);

            ChangeLogHierarchyItem childParentHierarchyItem = null;
            if (useParent)
                childParentHierarchyItem = CreateCardHierarchyItem(card, cardItem, parentHierarchyItem, cardItemValueType);

            ListDownloadParam param = new ListDownloadParam(relation.RelatedPage)
            {
                ProgressView = progressView, PredefinedFilters = filters, AllField = true, ParentCardHierarchyItem = childParentHierarchyItem
            };
            IList<ListItem> l = new ListDownloader().LoadOrDownload(param);

            return l;
        }

        /// <summary>
        /// Builds the filters in three layers: predefined filters taken from the source card and
        /// its relation, then the related page's own predefined filters, then, when code is given,
        /// an equal filter on the related page's code field. The result is turned back from
        /// ListFilter.All into plain FilterCriteria, the form that CardCache stores and compares.
        /// </summary>
        public static IList<FilterCriteria> CollectRelatedFilters(Card.Card card, CardItem cardItem, CardItemValueType cardItemValueType, string code)
        {
            Relation relation = cardItem.GetRelation(cardItemValueType);

            Page relatedPage = relation.RelatedPage;

            IList<FilterCriteria> predefinedFilters = FilterHelper.GetCardPredefinedFilters(card, relation, cardItemValueType);

            ListFilter f = new ListFilter(predefinedFilters.Select(pf => new ListFilterCriteria(pf, ListFilterType.Predefined, false)).ToList(), null);

            FilterHelper.AddPagePredefinedFilters(relatedPage, f);

            if (code != null)
                f.AddConfigured(relation.RelatedPgCodeField, FieldValueFactory.CreateWithRealValue(relation.RelatedPgCodeField, code), FilterSearchType.Equal, false, false);
            
            return f.All.Cast<FilterCriteria>().ToList();
        }
    }
}
