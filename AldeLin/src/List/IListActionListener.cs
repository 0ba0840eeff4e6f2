using AldeLin.Card;
using AldeLin.ListAndCard;
using AldeLin.Model.Configuration;
using AldeLin.Pages;
using System.Collections.Generic;

namespace AldeLin.List
{
    /// <summary>
    /// Interface that implements AldeLinList action listener, to listen for menu actions
    /// </summary>
    public interface IListActionListener : IListAndCardActionListener, IMenuActionListener
    {
        void OnModifyToolBarItem(MNMenuItem item);
        bool OnListItemSelecting(Page cardPage, ListItem listItem);
        void OnPageFocusSelected(int index);

        /// <summary>
        /// Looks up the cards that sit above a change log hierarchy item for the given tag.
        /// </summary>
        IList<Card.Card> GetParentCards(string tagName, ChangeLogHierarchyItem hierarchyItem);
    }
}
