/*
 * Pushes a card's edited field values to the server, or hands them to offline logic when the
 * card's page is offline, and rebuilds the card from the server's reply. Update collects the
 * modified items and picks create or update depending on whether the card is still in delayed
 * creation. It then wraps the rebuilt card in a ModificationResult. SynchOfflineUpdate replays
 * logged offline values for a page and key, and CreateUploadInfo packs a change-log item and
 * client identifiers into an upload record.
 */
using AldeLin.Database;
using AldeLin.Offline;
using AldeLin.Synchronization;
using AldeLin.Utils;
using AldeLin.WebService.Caller;
using AldeLin.WebService.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AldeLin.Card
{
    public class CardUpdater
    {
        public ModificationResult Update(Card card, IList<Card> parentCards, ChangeLogHierarchyItem hierarchyItem, IProgressView progressView)
        {
            var modifiedFilters = GetModifiedFiltersFromCard(card);
            // With no modified items, the original card goes back in the result without any server
            // or offline call.
            if (modifiedFilters.Count<=0)
                return new ModificationResult(card,hierarchyItem);

            if (card.Page.IsOffline)
                return new OfflineLogicExecutor(progressView).Update(card, parentCards, hierarchyItem, card.IsInDelayedCreationPhase());

            Model.Data data;
            string rawData = null;
            var parameters = modifiedFilters.Select(s => s.ToCommon()).ToList();

            // A card still in delayed creation has no server record yet, so it is created with the
            // modified values; otherwise the existing record identified by card.Key is updated.
            if (card.IsInDelayedCreationPhase())
                rawData = SessionManager.Instance.SOAPCaller.CreateCard(card.Page.Name, parameters);
            else
                rawData = SessionManager.Instance.SOAPCaller.UpdateCard(card.Page.Name, card.Key, parameters);

            data = CardCreator.CreateData(card.Page, rawData);
            try
            {
                // The reply is turned into a fresh card for the same page and list page, so the
                // caller gets the server's values rather than the edited instance.
                return new ModificationResult(data.CreateCard(card.Page, card.ListPage), hierarchyItem, CardModificationType.Update);
            }
            catch (CardNotFoundException ex)
            {
                Trace.LogError(ex);
                // Rethrown with the page name and the modified filters, keeping the original inner
                // exception, so the log and the caller can see which values were being saved.
                throw new CardNotFoundException(card.Page.Name, modifiedFilters, ex.InnerException);
            }
        }

        public Card SynchOfflineUpdate(Model.Configuration.Page page, IList<Offline.ChangeLogModifiedValue> modifiedValues, string key)
        {
            // Each logged value becomes a field-name and new-value pair, and the key identifies
            // the server record to update.
            string rawData = SessionManager.Instance.SOAPCaller.UpdateCard(page.Name, key,
                modifiedValues.Select(mv => new Model.FilterCriteriaCommon(mv.FieldName, mv.NewValue)).ToList());

            Model.Data data = CardCreator.CreateData(page, rawData);
            try
            {
                // The page is passed as its own list page.
                return data.CreateCard(page, page);
            }
            catch (CardNotFoundException ex)
            {
                Trace.LogError(ex);
                throw new CardNotFoundException(page.Name, key, ex.InnerException);
            }
        }

        public UploadChangeLogInfo CreateUploadInfo(ClientInfo clientInfo, VisibleChangeLogItem changeLogItem, string key, CLStatus uploadedState)
        {
            // Type is always Update, while the status comes from the caller.
            return new UploadChangeLogInfo
            {
                DeviceId = clientInfo.DeviceId,
                QueryId = clientInfo.QueryId,
                ChangeLogId = changeLogItem.Id,
                CreationTime = changeLogItem.CreationTime,
                PageName = changeLogItem.PageName,
                Id = changeLogItem.CardId,
                Key = key,
                Type = CLType.Update,
                Status = uploadedState,
                Parameters = changeLogItem.ModifiedValuesForUpload,
                FirstLine = changeLogItem.FirstLine,
                SecondLine = changeLogItem.SecondLine,
                ErrorType = changeLogItem.ErrorType,
                ErrorMessage = changeLogItem.ErrorText
            };
        }

        private IList<Model.FilterCriteria> GetModifiedFiltersFromCard(Card card)
        {
            // Only modified items are kept, each paired as field and modified value; a card with
            // no edits yields an empty list, which Update treats as nothing to save.
            return card.Items.Where(i => i.IsModified).Select(i => new Model.FilterCriteria(i.Field, i.ValueModified)).ToList();
        }
    }
}
