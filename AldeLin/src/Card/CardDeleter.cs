/*
 * Deletes cards, either through OfflineLogicExecutor for offline pages or with a SOAP DeleteCard
 * call keyed by page name and card key. It also builds the upload record for a deletion.
 */
using System.Collections.Generic;
using AldeLin.Database;
using AldeLin.Offline;
using AldeLin.Synchronization;
using AldeLin.WebService;
using AldeLin.WebService.Caller;
using AldeLin.WebService.Parser;

namespace AldeLin.Card
{
    public class CardDeleter
    {
        public ModificationResult Delete(
            Card card,
            IList<Card> parentCards,
            ChangeLogHierarchyItem hierarchyItem,
            IProgressView progressView)
        {
            // A card still in delayed creation is not deleted. Callers get null instead of a
            // ModificationResult and must handle it.
            if (card.IsInDelayedCreationPhase())
            {
                return null;
            }
            if (card.Page.IsOffline)
            {
                var connectedOfflineDeletionMgt = new OfflineLogicExecutor(progressView);
                return connectedOfflineDeletionMgt.Delete(card, parentCards, hierarchyItem);
            }
            // The parsed reply is discarded. The result only reports the deletion and does not
            // reflect any server data.
            var result = SessionManager.Instance.SOAPCaller.DeleteCard(card.Page.Name, card.Key);
            //trying on reading the return value
            FunctionResultParser.Parse(result);

            return new ModificationResult(card, hierarchyItem, CardModificationType.Deletion);
        }

        /// <summary>
        /// The same server call used when replaying offline deletions, with no result object.
        /// </summary>
        public void SyncOfflineDeletion(Model.Configuration.Page page, string key)
        {
            var result = SessionManager.Instance.SOAPCaller.DeleteCard(page.Name, key);
            //trying on reading the return value
            FunctionResultParser.Parse(result);            
        }

        /// <summary>
        /// Unlike a creation record, this carries the key and has no parameters or parent fields.
        /// </summary>
        public UploadChangeLogInfo CreateUploadInfo(ClientInfo clientInfo, VisibleChangeLogItem changeLogItem, string key, CLStatus uploadedState)
        {
            return new UploadChangeLogInfo
                   {
                       DeviceId = clientInfo.DeviceId,
                       QueryId = clientInfo.QueryId,
                       ChangeLogId = changeLogItem.Id,
                       CreationTime = changeLogItem.CreationTime,
                       PageName = changeLogItem.PageName,
                       Id = changeLogItem.CardId,
                       Key = key,
                       Type = CLType.Deletion,
                       Status = uploadedState,
                       FirstLine = changeLogItem.FirstLine,
                       SecondLine = changeLogItem.SecondLine,
                       ErrorType = changeLogItem.ErrorType,
                       ErrorMessage = changeLogItem.ErrorText
                   };
        }
    }
}
