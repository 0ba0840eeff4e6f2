/*
 * Callbacks for card events, extending the list-and-card and menu listeners with flow-field list
 * selection, sync-repair close, page focus selection and card opening, plus a lookup of parent
 * cards by tag name and change-log hierarchy item. A second interface carries the sync-repair
 * actions: restart with modified values and an online key, revert, or upload.
 */
using AldeLin.ListAndCard;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Pages;
using System.Collections.Generic;

namespace AldeLin.Card
{
    public interface ICardActionListener : IListAndCardActionListener, IMenuActionListener
    {
        bool OnFlowFieldListSelecting(Page listPage, Card card, CardItem item);

        void OnSyncRepairClose();
        void OnPageFocusSelected(int index);

        bool OnCardOpening(string relatedTagName);

        IList<Card> GetParentCards(string tagName, ChangeLogHierarchyItem hierarchyItem);
    }

    public interface ISyncRepairActionListener
    {
        void OnRestart(ChangeLogItem changeLogItem, IList<ChangeLogModifiedValue> modifiedValues, string onlineKey);
        void OnRevert(ChangeLogItem changeLogItem);
        void OnUpload();
    }
}
