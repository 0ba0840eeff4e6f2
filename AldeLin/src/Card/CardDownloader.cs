/*
 * Turns stored or downloaded record data into Card objects and wraps single cards in a
 * ModificationResult. The downloading mode picks the source. Offline reads the local database,
 * Online asks the web service, and ConnectedOffline does both. In ConnectedOffline mode the card
 * is read locally first, then downloaded, then written into both the backup and the main database
 * under the database lock. All single-card paths end in HandleLoadedOrDownloadedCard or
 * CallOnOpenOffline. There the on-open logic may replace the plain result. CardDownloadParam and
 * CardLoadParam carry the options for the two entry points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Database;
using AldeLin.List;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;
using AldeLin.WebService.Parser;
using Page = AldeLin.Model.Configuration.Page;

namespace AldeLin.Card
{
    public class CardDownloader : DataDownloader
    {
        /// <summary>
        /// Resolves the page before reading. An explicit Page wins, otherwise PageName is looked up
        /// in the session configuration, and having neither throws. The card is read by id from
        /// param.DbManager when one is set, otherwise from the session's database manager.
        /// </summary>
        public ModificationResult Load(CardLoadParam param)
        {
            Page page;
            if (param.Page == null)
            {
                if (string.IsNullOrEmpty(param.PageName))
                    throw new Exception("No page definied");

                page = SessionManager.Instance.Configuration.GetPageByName(param.PageName);
            }
            else
                page = param.Page;

            IDatabaseManager databaseManager = param.DbManager ?? SessionManager.Instance.DatabaseManager;

            //Load the card from the database
            Data data =
                databaseManager.GetCard(page, param.CardId, param.NotDeletedOnly);

            Card card;
            try
            {
                card = data.CreateCard(page, page, null, false, param.FillRelatedVisibleValues);
            }
            catch (CardNotFoundException e)
            {
                // Rethrown with the page name and card id so the error names the missing card;
                // only the inner exception of the caught error is kept.
                throw new CardNotFoundException(page.Name, param.CardId, e.InnerException);
            }

            // When on-open logic is requested, its result can stand in for the plain
            // ModificationResult.
            if (param.CallOnOpenFunction)
                return CallOnOpenOffline(card, param.ParentCards,param.ParentHierarchy, param.ProgressView);
            return new ModificationResult(card,param.ParentHierarchy);
        }

        /// <summary>
        /// Reads only the local database with the given filters, and logs any card-not-found error
        /// before rethrowing it with the filters attached.
        /// </summary>
        public Card Load(Page page, IList<FilterCriteria> filters)
        {
            Data data = LoadData(page, filters, null, true, null, new List<ListItem>());

            try
            {
                return data.CreateCard(page, page);
            }
            catch (CardNotFoundException e)
            {
                Trace.LogError(e);
                throw new CardNotFoundException(page.Name, filters, e.InnerException);
            }
        }

        public ModificationResult LoadOrDownload(CardDownloadParam param)
        {
            Page page = param.Page; IList<FilterCriteria> filters = param.Filters;
            // The mode comes from the page together with the ForceOnline and IsConnectedOffline
            // flags, and it decides which of the two blocks below run.
            DownloadingMode downloadingMode = GetDownloadingMode(page, param.ForceOnline, param.IsConnectedOffline);
            Data offlineData = null;

            if (downloadingMode == DownloadingMode.Offline || downloadingMode == DownloadingMode.ConnectedOffline)
            {
                // A card id takes precedence over the filters for the local read.
                if (param.CardId != null)
                    offlineData =
                        SessionManager.Instance.DatabaseManager.GetCard(page, param.CardId, param.NotDeletedOnly);
                else
                {
                    offlineData = LoadData(page, filters, null, true, null, new List<ListItem>());
                }
            }

            Data onlineData = null;
            if (downloadingMode == DownloadingMode.Online || downloadingMode == DownloadingMode.ConnectedOffline)
            {
                // When the local read found exactly the requested card, each filter's value is
                // overwritten with that card's field value. The download then targets the same
                // record. This changes the FieldValue objects inside param.Filters in place.
                if (offlineData != null && offlineData.Items.Count == 1 && offlineData.Items[0].OfflineCardId == param.CardId)
                {
                    //Set the values to the download params to get the same card as the offline
                    foreach (FilterCriteria fc in param.Filters)
                        fc.FieldValue.SetReal(offlineData.Items[0].Values[fc.Field.Index], false);
                }
                onlineData = DownloadData(page, filters, null);

                // The server-side on-open function runs against the first downloaded item's key.
                // The data is then downloaded again so the result shows what the function changed.
                if (param.Page.OnOpenFunctionName != null && param.CallOnOpenFunction && onlineData.Items.Count > 0)
                {
                    new FunctionExecuter().Execute(param.Page.Name, param.Page.OnOpenFunctionName, onlineData.Items[0].Key);
                    onlineData = DownloadData(page, filters, null);
                }

                if (downloadingMode == DownloadingMode.ConnectedOffline)
                {
                    Card card = null;
                    DataItem dataItem = null;
                    // Zero or one local match is accepted; more than one is an error, because the
                    // local copy could not be matched to a single record.
                    if (offlineData.Items.Count == 0 || offlineData.Items.Count == 1)
                    {
                        card = onlineData.CreateCard(page, param.ListPage, null,false, false);
                        dataItem = onlineData.Items[0];
                    }
                    else
                    {
                        throw new Exception(Strings.ERROR_MORE_THAN_1_CARD_IN_GETCARD);
                    }

                    //Insert the card to the offline and back up database
                    SessionManager.Instance.DatabaseManager.AcquireLock(false);
                    try
                    {
                        //If the offline data doesn't contains any items then we need a new offline CardId
                        if (offlineData.Items.Count == 0)
                        {                            
                            // A new id is taken from the backup database and reused for the main
                            // database, so both store the card under the same id.
                            dataItem.OfflineCardId = SessionManager.Instance.BackupDatabaseManager.GetNextCardId(page);

                            //If there is a unique key conflict, then we should insert and update instead.
                            bool hasUniqueKeyConstraintClash = false;
                            try
                            {
                                SessionManager.Instance.BackupDatabaseManager.InsertDataItem(dataItem, dataItem.OfflineCardId, page,true);
                            }
                            catch (CardKeyConstraintException exception)
                            {
                                // Only a clash with exactly one existing card is recovered. That
                                // card's id is adopted, the card is updated instead of inserted,
                                // and any delete mark is removed. A clash with several cards is
                                // rethrown.
                                if (exception.CardIds.Count > 1)
                                    throw;
                                Trace.LogError(exception);
                                hasUniqueKeyConstraintClash = true;
                                dataItem.OfflineCardId = exception.CardIds[0];
                                SessionManager.Instance.BackupDatabaseManager.UpdateDataItem(dataItem, dataItem.OfflineCardId, page);
                                SessionManager.Instance.BackupDatabaseManager.UnmarkCardForDelete(page, dataItem.OfflineCardId);
                            }

                            //We want to avoid inserting the card into both databases in case of a unique key constraint clash, otherwise we would get
                            //the card twice
                            try
                            {
                                // After a clash in the backup database the main database is
                                // updated rather than inserted into, so the card is not stored
                                // twice.
                                if (hasUniqueKeyConstraintClash)
                                {
                                    SessionManager.Instance.DatabaseManager.UpdateDataItem(dataItem, dataItem.OfflineCardId, page);
                                    SessionManager.Instance.DatabaseManager.UnmarkCardForDelete(page, dataItem.OfflineCardId);
                                }
                                else
                                {
                                    SessionManager.Instance.DatabaseManager.InsertDataItem(dataItem, dataItem.OfflineCardId, page, true);
                                }
                            }
                            catch (CardKeyConstraintException exception)
                            {
                                // A main-database clash is tolerated only when it names a single
                                // card and, if the backup also clashed, the same id. The card is
                                // then updated and unmarked for delete like above.
                                if (exception.CardIds.Count > 1 || (hasUniqueKeyConstraintClash && dataItem.OfflineCardId != exception.CardIds[0]))
                                    throw;
                                Trace.LogError(exception);
                                dataItem.OfflineCardId = exception.CardIds[0];
                                SessionManager.Instance.DatabaseManager.UpdateDataItem(dataItem, dataItem.OfflineCardId, page);
                                SessionManager.Instance.DatabaseManager.UnmarkCardForDelete(page, dataItem.OfflineCardId);
                            }
                        }
                        else if (offlineData.Items.Count == 1)
                        {
                            // A card that already exists locally keeps its id, and both databases
                            // are overwritten with the downloaded values.
                            dataItem.OfflineCardId = offlineData.Items[0].OfflineCardId;
                            SessionManager.Instance.BackupDatabaseManager.UpdateCard(card, dataItem.OfflineCardId);
                            SessionManager.Instance.DatabaseManager.UpdateCard(card, dataItem.OfflineCardId);
                        }
                    }
                    finally
                    {
                        SessionManager.Instance.DatabaseManager.ReleaseLock(false);
                    }
                }
            }

            // Downloaded data is preferred; in Offline mode onlineData stays null, so the local
            // data is used.
            return HandleLoadedOrDownloadedCard(onlineData ?? offlineData, downloadingMode, param);
        }

        /// <summary>
        /// Converts the key to a record id through the SOAP caller and the parser, reads that
        /// record, and builds a card with no list page.
        /// </summary>
        public Card Download(Page page, string key)
        {
            RecordIdParser parser = new RecordIdParser();
            string recordId = parser.Parse(SessionManager.Instance.SOAPCaller.GetRecordIdFromKey(page, key));

            var readResult = SessionManager.Instance.SOAPCaller.ReadByRecordId(page, recordId);
            Data data = CardCreator.CreateData(page, readResult);
            return data.CreateCard(page, null);
        }

        private ModificationResult HandleLoadedOrDownloadedCard(Data data, DownloadingMode downloadingMode, CardDownloadParam param)
        {
            Card card;
            try
            {
                // Modified values become a field-name-to-new-value map; a duplicate field name
                // makes ToDictionary throw.
                card = data.CreateCard(param.Page, param.ListPage, (param.ModifiedValues==null) ? null : param.ModifiedValues.ToDictionary(mv=>mv.FieldName,mv=>mv.NewValue),param.SetDefaultToModified, param.FillRelatedVisibleValues );            
            }
            catch (CardNotFoundException e)
            {
                Trace.LogError(e);
                throw new CardNotFoundException(param.Page.Name, param.Filters, e.InnerException);
            }

            // Cacheable files are fetched only for data that came from the server, when the page
            // has cacheable blob fields and the caller asked for them.
            if(downloadingMode == DownloadingMode.Online || downloadingMode == DownloadingMode.ConnectedOffline)
                if (param.Page.GetCacheableBlobFields().Count > 0 && param.DownloadCacheableImages)
                    SessionManager.Instance.CacheableFileDownloader.DownloadCardFiles(param.ProgressView, card);
            // In Offline mode with the on-open flag, this call runs first, and then the
            // HandleOnOpen call below also runs.
            if (downloadingMode == DownloadingMode.Offline)
            {
                if (param.CallOnOpenFunction)
                    new OfflineLogicExecutor(param.ProgressView).CallOnOpenFunction(card, param.ParentCards,param.ParentHierarchy);
            }

            if (downloadingMode == DownloadingMode.Offline || downloadingMode == DownloadingMode.ConnectedOffline)
            {
                if (param.CallOnOpenFunction)
                {
                    return CallOnOpenOffline(card, param.ParentCards, param.ParentHierarchy, param.ProgressView);
                }
            }
            return new ModificationResult(card,param.ParentHierarchy);
        }

        /// <summary>
        /// Downloads without filters and handles the result as Online, with images, on-open flag
        /// and related visible values switched on.
        /// </summary>
        public ModificationResult DownloadReport(IProgressView progressView, Page page, Page listPage, ChangeLogHierarchyItem parentHierarchy)
        {
            Data data = DownloadData(page, null);

            return HandleLoadedOrDownloadedCard(data, DownloadingMode.Online, new CardDownloadParam(page){
                ProgressView = progressView,
                ListPage = listPage,
                DownloadCacheableImages = true,
                CallOnOpenFunction = true,
                FillRelatedVisibleValues=true,
                ParentHierarchy = parentHierarchy,
            });
        }

        public IList<Card> LoadOrDownloadCards(Page page, IList<FilterCriteria> filters,
            ChangeLogHierarchyItem parentCardHierarchyItem, bool forceOnline, bool fillRelatedVisibleValue)
        {
            Data data;
            // The local database is used for offline pages unless online is forced. Only the local
            // read receives the parent hierarchy item.
            if (!forceOnline && page.IsOffline)
            {
                data = LoadData(page, filters, null, true, parentCardHierarchyItem, new List<ListItem>());
            }
            else
            {
                data = DownloadData(page, filters, null);
            }

            return data.CreateCards(page, fillRelatedVisibleValue);
        }

        public IList<Card> LoadCards(Page page, IList<FilterCriteria> filterCrits)
        {
            Data data = LoadData(page, filterCrits, null, true, null, new List<ListItem>());

            return data.CreateCards(page);
        }

        /// <summary>
        /// A null result from HandleOnOpen means nothing was triggered, so the plain card result is
        /// built instead.
        /// </summary>
        private ModificationResult CallOnOpenOffline(Card card, IList<Card> parentCards, ChangeLogHierarchyItem parentHierarchyItem, IProgressView progressView)
        {
            ModificationResult trigger = new OfflineLogicExecutor(progressView).HandleOnOpen(card, parentCards,parentHierarchyItem);
            if (trigger == null)
            {
                return new ModificationResult(card, parentHierarchyItem);
            }
            return trigger;
        }
    }

    /// <summary>
    /// FillRelatedVisibleValues starts true and every other flag starts false. Page can be set only
    /// through the constructor.
    /// </summary>
    public class CardDownloadParam
    {
        public CardDownloadParam(Page page)
        {
            FillRelatedVisibleValues = true;
            Page = page;
        }

        public IProgressView ProgressView { get; set; }
        public Page Page { get; private set; }
        public Page ListPage { get; set; }
        public OfflineCardId CardId { get; set; }
        public IList<FilterCriteria> Filters { get; set; }
        public IList<ChangeLogModifiedValue> ModifiedValues { get; set; }
        public bool SetDefaultToModified { get; set; }

        public bool ForceOnline { get; set; }
        public bool DownloadCacheableImages { get; set; }
        public bool CallOnOpenFunction { get; set; }
        public bool FillRelatedVisibleValues { get; set; }
        public IList<Card> ParentCards { get; set; }
        public ChangeLogHierarchyItem ParentHierarchy { get; set; }
        public bool NotDeletedOnly { get; set; }
        public bool IsConnectedOffline { get; set; }
    }

    public class CardLoadParam
    {
        /// <summary>
        /// Shared by both public constructors, which each set exactly one of Page or PageName; Load
        /// prefers Page.
        /// </summary>
        protected CardLoadParam(OfflineCardId cardId)
        {
            FillRelatedVisibleValues = true;
            CardId = cardId;
        }

        public CardLoadParam(Page page, OfflineCardId cardId)
            : this(cardId)
        {
            Page = page;
        }

        public CardLoadParam(string pageName, OfflineCardId cardId)
            : this(cardId)
        {
            PageName = pageName;
        }

        public IProgressView ProgressView { get; set; }
        public Page Page { get; private set; }
        public string PageName { get; private set; }
        public OfflineCardId CardId { get; private set; }
        public bool CallOnOpenFunction { get; set; }
        public bool FillRelatedVisibleValues { get; set; }
        public bool NotDeletedOnly { get; set; }

        public IList<Card> ParentCards { get; set; }
        public ChangeLogHierarchyItem ParentHierarchy { get; set; }
        public IDatabaseManager DbManager { get; set; }
    }
}
