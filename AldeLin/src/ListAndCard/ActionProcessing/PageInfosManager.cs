/*
 * Keeps two views of the page stack: the pages currently open, one per position, and a history
 * list per position of every page info that has occupied it. The constructor seeds both from the
 * controllers. Close, Remove and Add keep them in step as pages change, and Reset rolls each
 * position's history back according to the modification type of its first entry. Positions are
 * page indexes, so each page info's Index must match its place in the opened list for IsOpened and
 * Remove to work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Synchronization;
using AldeLin.ViewModelController;
using AldeLin.Card;

namespace AldeLin.ListAndCard.ActionProcessing
{
    public class PageInfosManager
    {
        #region Properties

        /// <summary>
        /// Current pages by position; position 0 is the root page.
        /// </summary>
        private IList<PageInfo> _OpenedPageInfos;

        /// <summary>
        /// One history list per position; the last entry is the page info most recently placed
        /// there.
        /// </summary>
        public IList<IList<PageInfo>> AllPageInfos { get; private set; }

        #endregion

        #region Constructor

        public PageInfosManager(IList<PageControllerBase> controllers)
        {
            _OpenedPageInfos = new List<PageInfo>();
            AllPageInfos = new List<IList<PageInfo>>();

            // Position 0 always gets a plain PageInfo, and synchronization controllers get a
            // SyncPageInfo. Every other controller must be a ListAndCardControllerBase.
            for (int index = 0; index < controllers.Count; index++)
            {
                PageInfo currentPageInfo;

                if (index == 0)
                {
                    currentPageInfo = new PageInfo(index, PageModificationType.NotModified);
                }
                else if (controllers[index] is SynchronizationController)
                {
                    currentPageInfo = new SyncPageInfo(index, PageModificationType.NotModified);
                }
                else
                {
                    var cardController = controllers[index] as ListAndCardControllerBase;
                    currentPageInfo = cardController.GetPageInfo(index);

                    // Runs before the current page is added, so the hierarchy walk reads only
                    // lower positions, which earlier iterations have already filled.
                    if (currentPageInfo is ListAndCardPageInfo)
                        UpdateKeyInHierarchyItem(((ListAndCardPageInfo)currentPageInfo).HierarchyItem, index);
                }

                _OpenedPageInfos.Add(currentPageInfo);
                AllPageInfos.Add(new List<PageInfo>(new[] { currentPageInfo }));
            }
        }

        /// <summary>
        /// Walks up the hierarchy chain one level per step, alongside the page positions. At each
        /// step, if the page one position lower is a card, the hierarchy item takes that card's
        /// key. Recursion stops at the first null parent.
        /// </summary>
        private void UpdateKeyInHierarchyItem(ChangeLogHierarchyItem hierarchyItem, int level)
        {
            if (hierarchyItem == null)
                return;

            if (_OpenedPageInfos[level - 1] is CardPageInfo)
            {
                var cardPageInfo = (CardPageInfo)_OpenedPageInfos[level - 1];

                // A page name that differs from the hierarchy item's page name throws rather than
                // copying the key.
                if (cardPageInfo.Page.Name != hierarchyItem.UnifiedCardId.PageName)
                    throw new Exception(String.Format("PageName mismatch! {0} <> {1}", cardPageInfo.Page.Name, hierarchyItem.UnifiedCardId.PageName));

                hierarchyItem.UnifiedCardId.Key = cardPageInfo.Card.Key;
            }

            UpdateKeyInHierarchyItem(hierarchyItem.ParentHierarchy, level - 1);
        }

        #endregion

        #region Operations

        public int GetOpenedCount()
        {
            return _OpenedPageInfos.Count;
        }

        public PageInfo GetOpened(int index)
        {
            return _OpenedPageInfos[index];
        }

        public PageInfo GetOpened(String tagName)
        {
            return _OpenedPageInfos.FirstOrDefault(pi => pi is ListAndCardPageInfo && ((ListAndCardPageInfo)pi).TagName == tagName);
        }

        public IEnumerable<ListPageInfo> GetOpenedLists()
        {
            return _OpenedPageInfos.Where(pi => pi is ListPageInfo).Cast<ListPageInfo>();
        }

        public CardPageInfo GetOpenedCard(int index)
        {
            return (CardPageInfo)GetOpened(index);
        }

        public IEnumerable<CardPageInfo> GetOpenedCards()
        {
            return _OpenedPageInfos.Where(pi => pi is CardPageInfo).Cast<CardPageInfo>();
        }

        public ListPageInfo GetOpenedList(int index)
        {
            return (ListPageInfo)GetOpened(index);
        }

        /// <summary>
        /// True only when the index is in range and the entry stored at that position compares
        /// equal with ==.
        /// </summary>
        public bool IsOpened(PageInfo pageInfo)
        {
            return _OpenedPageInfos.Count > pageInfo.Index && _OpenedPageInfos[pageInfo.Index] == pageInfo;
        }

        /// <summary>
        /// Removes pages from the end down to fromIndex and marks the latest history entry at each
        /// removed position as closed; histories keep their entries. Example: with four open pages,
        /// Close(2) removes positions 3 and 2.
        /// </summary>
        public void Close(int fromIndex)
        {
            for (int i = GetOpenedCount() - 1; i >= fromIndex; i--)
            {
                _OpenedPageInfos.RemoveAt(i);
                AllPageInfos[i].Last().SetModificationTypeToClosed();
            }
        }

        /// <summary>
        /// Removes one page and shifts later pages' indexes down by one. It then marks the latest
        /// entry at the removed position closed and moves the latest entry of each later position
        /// one slot down. Example: Remove(1) with positions 0 to 3 moves position 2's latest entry
        /// into slot 1 and position 3's into slot 2.
        /// </summary>
        public void Remove(int index)
        {
            _OpenedPageInfos.RemoveAt(index);

            for (int i = index; i < _OpenedPageInfos.Count; i++)
            {
                _OpenedPageInfos[i].DecrementIndex();
            }

            AllPageInfos[index].Last().SetModificationTypeToClosed();
            for (int i = index+1; i < AllPageInfos.Count; i++)
            {
                if (AllPageInfos[i].Count == 0)
                    continue;
                PageInfo pi = AllPageInfos[i].Last();
                AllPageInfos[i-1].Add(pi);
                AllPageInfos[i].Remove(pi);
            }
        }

        public void Add(PageInfo pageInfo, int index)
        {
            _OpenedPageInfos.Insert(index, pageInfo);
            AddToAllPageInfos(pageInfo, index);
        }

        public void Add(PageInfo pageInfo)
        {
            _OpenedPageInfos.Add(pageInfo);
            AddToAllPageInfos(pageInfo, _OpenedPageInfos.Count - 1);
        }

        /// <summary>
        /// Adds at most one new history slot, so index may be at most the current slot count.
        /// </summary>
        private void AddToAllPageInfos(PageInfo pageInfo, int index)
        {
            if (AllPageInfos.Count <= index)
            {
                AllPageInfos.Add(new List<PageInfo>());
            }

            AllPageInfos[index].Add(pageInfo);
        }

        public IList<IList<PageInfo>> GetAll()
        {
            return AllPageInfos;
        }

        public IList<PageInfo> GetAllOpened()
        {
            return _OpenedPageInfos;
        }

        /// <summary>
        /// Starts at 1, skipping the root position, and returns -1 when no list or card page has
        /// this tag.
        /// </summary>
        public int GetOpenedIndex(String tagName)
        {
            for (int i = 1; i < _OpenedPageInfos.Count; i++)
            {
                ListAndCardPageInfo pageInfo = _OpenedPageInfos[i] as ListAndCardPageInfo;
                if (pageInfo != null && pageInfo.TagName == tagName)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Runs from the last position down to 1, so RemoveAt never shifts a slot still to be
        /// visited; the root and empty slots are skipped. Modified pages are reset. Closed pages
        /// are reset, marked modified and left as the only entry. Positions whose first entry was
        /// Added are dropped.
        /// </summary>
        public void Reset()
        {
            for (int i = this.AllPageInfos.Count - 1; i > 0; i--)
            {
                IList<PageInfo> pageInfos = this.AllPageInfos[i];
                if (pageInfos.Count == 0)
                    continue;
                PageInfo firstPostion = pageInfos[0];
                if (firstPostion.ModificationType != PageModificationType.NotModified)
                {
                    if (firstPostion.ModificationType == PageModificationType.Modified)
                    {
                        if (firstPostion is ListAndCardPageInfo)
                        {
                            ListAndCardPageInfo listAndCardPageInfo = (ListAndCardPageInfo)firstPostion;
                            listAndCardPageInfo.Reset();
                        }
                    }
                    else if (firstPostion.ModificationType == PageModificationType.Closed)
                    {
                        if (firstPostion is ListAndCardPageInfo)
                        {
                            ListAndCardPageInfo listAndCardPageInfo = (ListAndCardPageInfo)firstPostion;
                            listAndCardPageInfo.Reset();
                        }

                        firstPostion.SetModificationTypeToModified();
                        pageInfos.Clear();
                        pageInfos.Add(firstPostion);
                    }
                    else if (firstPostion.ModificationType == PageModificationType.Added)
                    {
                        this.AllPageInfos.RemoveAt(i);
                    }
                }
            }
        }

        #endregion
    }
}
