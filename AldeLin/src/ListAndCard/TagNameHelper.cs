/*
 * Builds string tags that name list and card pages from page names, key values, offline ids and
 * favorite ids. A card tag is the page name followed by "_" and each key value, or by "_" and the
 * offline id when one exists. Every "%" in a card tag becomes a space.
 */
using AldeLin.Favorite;
using System;
using System.Collections.Generic;
using System.Text;
using AldeLin.Card;
using AldeLin.List;
using AldeLin.Model;
using AldeLin.Model.Configuration;

namespace AldeLin.ListAndCard
{
    public abstract class TagNameHelper
    {
        #region Card Tags

        public static string GetCardTagNameByFilters(Page page, IList<FilterCriteria> predefinedFilters)
        {
            return GetCardTagNameByFilters(null, page, predefinedFilters);
        }

        /// <summary>
        /// Keys are appended in the order of the page's key fields, not the order of the filters. A
        /// key field with several matching filters contributes each of them. Example: page "Item"
        /// with a filter of "1000" on its only key field gives "Item_1000".
        /// </summary>
        public static string GetCardTagNameByFilters(Card.Card card, Page page, IList<FilterCriteria> predefinedFilters)
        {
            StringBuilder builder = new StringBuilder();
            // An offline id replaces every key value in the tag.
            if (card != null && card.OfflineCardId != null)
            {
                builder.AppendFormat("_{0}", card.OfflineCardId.Value);
            }
            else
            {
                foreach (Field field in page.Fields)
                {
                    if (!field.IsKeyField)
                    {
                        continue;
                    }

                    foreach (FilterCriteria filterCriteria in predefinedFilters)
                    {
                        if (filterCriteria.Field == field)
                        {
                            builder.AppendFormat("_{0}", filterCriteria.FieldValue.GetReal());
                        }
                    }
                }
            }
            builder.Replace("%", " ");
            return String.Format("{0}{1}", page.Name, builder);
        }

        /// <summary>
        /// withoutPage drops the page name, leaving only the "_"-prefixed part. Keys come from
        /// card.GetKeys even when the offline id is used instead.
        /// </summary>
        public static string GetCardTagNameByCard(Card.Card card, bool withoutPage)
        {
            IList<string> keys = card.GetKeys();
            StringBuilder builder = new StringBuilder(withoutPage ? String.Empty : card.Page.Name);
            if (card.OfflineCardId == null)
            {
                foreach (string key in keys)
                {
                    builder.AppendFormat("_{0}", key);
                }
            }
            else
            {
                builder.AppendFormat("_{0}", card.OfflineCardId.Value);
            }

            builder.Replace("%", " ");
            return builder.ToString();
        }

        public static string GetCardTagNameByCard(Card.Card card)
        {
            return GetCardTagNameByCard(card, false);
        }

        /// <summary>
        /// Gives only the "_"-prefixed part, without a page name; the overload taking a page adds
        /// the name in front.
        /// </summary>
        public static string GetCardTagNameByListItem(List.ListItem listItem)
        {
            StringBuilder builder = new StringBuilder();
            if (listItem.OfflineCardId == null)
            {
                foreach (string key in listItem.GetKeys())
                {
                    builder.AppendFormat("_{0}", key);
                }
            }
            else
            {
                builder.AppendFormat("_{0}", listItem.OfflineCardId.Value);
            }

            builder.Replace("%", " ");
            return builder.ToString();
        }

        public static string GetCardTagNameByListItem(Page page, List.ListItem listItem)
        {
            return String.Format("{0}{1}", page.Name, GetCardTagNameByListItem(listItem));
        }

        #endregion

        #region List Tags

        public static string GetListTagNameByPage(Page page)
        {
            return page.Name;
        }

        /// <summary>
        /// Nests the field name after the full card tag. Example: page "Lines", card tag "Order_7"
        /// and field "Lines" give "LinesOrder_7_Lines".
        /// </summary>
        public static string GetListTagNameByPageAndCardItem(Page page, Card.Card card, CardItem item)
        {
            return String.Format("{0}{1}_{2}", page.Name, GetCardTagNameByCard(card), item.Field.Name);
        }

        public static string GetListTagNameByFavoriteId(FavoriteId favoriteId)
        {
            return "ListFavorite_" + favoriteId.Value;
        }

        #endregion

        #region Card Favorite Tags

        public static string GetCardTagNameByFavoriteId(FavoriteId favoriteId)
        {
            return "CardFavorite_" + favoriteId.Value;
        }

        #endregion
    }
}
