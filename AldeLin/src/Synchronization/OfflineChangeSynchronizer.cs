/*
 * Replays changes recorded while offline against the server, and lets the user revert them.
 * SynchChangeLogItems and Restart run ThreadSync, either on the calling thread or on a background
 * worker. ThreadSync picks the change log items that are neither synchronized nor dismissed and
 * sends each, by type, to SyncUpdate, SyncCreation, SyncDeletion, SyncFunctionCall or
 * SyncUploadOrDeleteBlob. Most of these follow one pattern: load the local card or fall back to
 * the server copy, choose the key to address, call the server, then write the returned key back to
 * the local database. Progress, failures and list changes go to the UI through BeginInvoke and
 * then to the ISynchResultListener, while RevertChangeLogItems runs ThreadRevert to dismiss items
 * and the items connected to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Common;
using AldeLin.Database;
using AldeLin.List.Filter;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;

namespace AldeLin.Synchronization
{
    /// <summary>
    /// Owns the list of change log items to show and synchronize, plus the uploader used for items
    /// whose IsUploaded flag is set. The processing methods share the base class's progress view,
    /// synchronous flag and cancellation object.
    /// </summary>
    public class OfflineChangeSynchronizer : OfflineChangeProcessorBase
    {
        /// <summary>
        /// Every result notification goes here; the private On... wrappers near the end only
        /// forward to it.
        /// </summary>
        private ISynchResultListener _ResultListener;

        /// <summary>
        /// ThreadSync walks these items in list order. ThreadRevert uses them when reverting
        /// everything. SetChangeLogItems replaces the whole list.
        /// </summary>
        public List<VisibleChangeLogItem> ChangeLogItems { get; private set; }
        /// <summary>
        /// Fills in item details that were loaded lazily, before an item is synchronized or after
        /// its values are replaced on restart.
        /// </summary>
        private ChangeLogItemLoader _ChangeLogItemLoader;
        /// <summary>
        /// Server-side partner for uploaded items: it refreshes statuses, checks items out and back
        /// in, uploads modified values and reverts items.
        /// </summary>
        private OfflineChangeUploader _Uploader;

        /// <summary>
        /// Defaults to asynchronous operation, so synchronization runs through the background
        /// worker.
        /// </summary>
        public OfflineChangeSynchronizer(ISynchResultListener resultListener, IProgressView progressView, OfflineChangeUploader uploader)
            : this(resultListener, progressView, uploader, false)
        {
        }

        /// <summary>
        /// The isSynchronous value is passed to the base and read back as _IsSynchronous, which
        /// decides whether SynchChangeLogItems blocks the caller. The list starts empty, so nothing
        /// is synchronized until SetChangeLogItems supplies items.
        /// </summary>
        public OfflineChangeSynchronizer(ISynchResultListener resultListener, IProgressView progressView, OfflineChangeUploader uploader, bool isSynchronous) :
            base(progressView, isSynchronous)
        {
            _ResultListener = resultListener;
            ChangeLogItems = new List<VisibleChangeLogItem>();
            _ChangeLogItemLoader = new ChangeLogItemLoader();
            _Uploader = uploader;
        }

        public void SetChangeLogItems(IList<VisibleChangeLogItem> changeLogItems)
        {
            // The items are copied into a new list, so later changes to the caller's collection do
            // not change what is synchronized. A null argument makes the List constructor throw.
            ChangeLogItems = new List<VisibleChangeLogItem>(changeLogItems);
        }

        /// <summary>
        /// A plain synchronization with prompt-sync handling turned off.
        /// </summary>
        public void SynchChangeLogItems(bool isManual)
        {
            SynchChangeLogItems(isManual, false);
        }

        /// <summary>
        /// isManual turns on license handling and the configuration check, and turns off the early
        /// stop on warnings in ThreadSync. isPromptSync also writes the server result, or a
        /// deletion mark, into the local and backup databases.
        /// </summary>
        public void SynchChangeLogItems(bool isManual, bool isPromptSync)
        {
            // In synchronous mode the pass runs on the caller's thread with the same progress
            // view. The background completion callback is not involved in this case.
            if (_IsSynchronous)
            {
                // Null restart arguments mean a normal pass: no forced online key and no item
                // whose values are replaced.
                ThreadSync(_ProgressView, null, null, null, isManual, isPromptSync);
                return;
            }

            // ThreadSync reports results itself, so the completion callback passed here has no
            // part in the outcome.
            Utils.BackgroundWorkHelper.BackgroundWorkStarter.Start(_ProgressView,
                p =>
                {
                    ThreadSync(p, null, null, null, isManual, isPromptSync);
                },
                OnThreadFinished
                );
        }

        /// <summary>
        /// Reverts log changes and updates the UI after finished
        /// </summary>
        /// <param name="changeLogItem">The log item to revert</param>
        public void RevertChangeLogItems(ChangeLogItem changeLogItem, bool allOfTheCard, bool callRefreshAfterFinished)
        {
            // Any exception from ThreadRevert reaches OnThreadRevertFinished. That method asks for
            // a refresh only when there was no error and a refresh was requested.
            Utils.BackgroundWorkHelper.BackgroundWorkStarter.Start(_ProgressView,
                p =>
                {
                    ThreadRevert(p, changeLogItem, allOfTheCard, callRefreshAfterFinished);
                },
                ex =>
                {
                    OnThreadRevertFinished(ex, callRefreshAfterFinished);
                }
                );
        }

        /// <summary>
        /// Re-runs a manual synchronization after the user has corrected an item. The new
        /// modifiedValues replace that item's stored values. onlineKey is honored only when the
        /// item failed because another user modified the card, and it is applied to the first item
        /// of the pass.
        /// </summary>
        public void Restart(ChangeLogItem changeLogItem, IList<ChangeLogModifiedValue> modifiedValues, string onlineKey)
        {
            Utils.BackgroundWorkHelper.BackgroundWorkStarter.Start(_ProgressView,
                p =>
                {
                    // Example: an item with ErrorType OtherUserHasModified and onlineKey "K1"
                    // makes the first item use "K1". Any other error type, or an empty key, passes
                    // null, and the key is then chosen normally.
                    ThreadSync(p, !string.IsNullOrEmpty(onlineKey) && changeLogItem.ErrorType == CLErrorType.OtherUserHasModified ? onlineKey : null, changeLogItem, modifiedValues, true, false);
                },
                exc =>
                {
                    OnThreadFinished(exc);
                });
        }


        /// <summary>
        /// Completion callback for the synchronization worker. Success and failure are both
        /// reported from inside ThreadSync through BeginInvoke.
        /// </summary>
        private void OnThreadFinished(Exception ex)
        {
        }

        /// <summary>
        /// ThreadRevert raises the list-changed event itself when no refresh was requested, and
        /// rethrows errors when one was requested. So only a successful revert with a refresh
        /// request is acted on here.
        /// </summary>
        private void OnThreadRevertFinished(Exception ex, bool callRefreshAfterFinished)
        {
            if (ex == null)
            {
                if (callRefreshAfterFinished)
                {
                    OnChangeLogItemsChanged(true, callRefreshAfterFinished);
                }
            }
        }

        /// <summary>
        /// Syncronizes one changelog item from the server
        /// </summary>
        private void SyncUpdate(VisibleChangeLogItem changeLogItem, string onlineKey, Dictionary<string, Dictionary<string, bool>> shortKeysByPage, out Card.Card resCard, out string resKey)
        {
            // Page metadata is used for both the server call and the local key bookkeeping.
            Page page = SessionManager.Instance.Configuration.GetPageByName(changeLogItem.PageName);

            Card.Card clientCard, serverCard;
            // clientCard is set when the card is still stored locally. If it is not, serverCard is
            // downloaded by the item's stored key.
            LoadCards(changeLogItem, page, out clientCard, out serverCard);

            // Out parameters are passed by reference, so setting resCard early matters. If a later
            // step throws, ThreadSync's error handler already holds the best known card for
            // ModifyChangeLogStateToError and the upload.
            SetResultCard(clientCard, serverCard, out resCard);

            // This applies only to items that failed with OtherUserHasModified and have no key
            // forced by Restart. serverCard may be replaced by the server's latest copy, so the
            // result card is set again afterwards.
            onlineKey = DownloadOnlineKeyIfOtherUserHasModified(changeLogItem, page, clientCard, ref serverCard, onlineKey);

            SetResultCard(clientCard, serverCard, out resCard);
            // Throws CardNotFoundException when a local card has neither its own key nor an online
            // key, meaning it is not tied to any server record.
            CheckKey(clientCard, onlineKey);
            // The key actually used for the server call; see GetCurrentKey for the order of
            // preference.
            string currentKey = GetCurrentKey(onlineKey, changeLogItem, serverCard, clientCard);

            // Sends only the values flagged for upload. The returned card replaces serverCard and
            // carries the key the server now uses.
            serverCard = new CardUpdater().SynchOfflineUpdate(page, changeLogItem.ModifiedValuesForUpload, currentKey);

            // Rewrites local references from the item's stored key to the server's key, along with
            // the card's filters. The same shortKeysByPage dictionary is passed for every item in
            // one pass.
            SessionManager.Instance.DatabaseManager.UpdateKeysToCard(page, changeLogItem.CardId, serverCard.Key, changeLogItem.CardKey, serverCard.GetFilters(), SessionManager.Instance.Configuration.Pages,
                shortKeysByPage);
            
            resCard = serverCard;
            resKey = serverCard.Key;
        }

        /// <summary>
        /// Syncs one changelog item for deletion from the server
        /// </summary>
        private void SyncDeletion(VisibleChangeLogItem changeLogItem, string onlineKey, out Card.Card resCard, out string resKey)
        {
            // Uses the same card, key and check sequence as SyncUpdate, then deletes the record by
            // the chosen key.
            Page page = SessionManager.Instance.Configuration.GetPageByName(changeLogItem.PageName);
            Card.Card clientCard, serverCard;
            LoadCards(changeLogItem, page, out clientCard, out serverCard);
            SetResultCard(clientCard, serverCard, out resCard);
            onlineKey = DownloadOnlineKeyIfOtherUserHasModified(changeLogItem, page, clientCard, ref serverCard, onlineKey);            
            SetResultCard(clientCard, serverCard, out resCard);
            CheckKey(clientCard, onlineKey);
            string currentKey = GetCurrentKey(onlineKey, changeLogItem, serverCard, clientCard);
            new CardDeleter().SyncOfflineDeletion(page, currentKey);
            // Gives the user's cancellation a chance to stop the pass before this item is marked
            // synchronized.
            _Cancellation.Check();

            // A deleted card has no result card or key, so ModifyChangeLogStateToSynchronized
            // receives a null key and prompt sync takes its deletion branch.
            resCard = null;
            resKey = null;
        }


        /// <summary>
        /// Syncs one changelog item for creation from the server
        /// </summary>
        private void SyncCreation(VisibleChangeLogItem changeLogItem, List<VisibleChangeLogItem> currentChangeLogItems, int index, Dictionary<string, Dictionary<string, bool>> shortKeysByPage, out Card.Card resCard, out string resKey)
        {
            // Every value flagged for upload becomes a creation filter mapping the field name to
            // the new value. The server creates the record from these filters.
            List<FilterCriteriaCommon> filters = new List<FilterCriteriaCommon>();
            foreach (ChangeLogModifiedValue clmv in changeLogItem.ModifiedValuesForUpload)
                filters.Add(new FilterCriteriaCommon(clmv.FieldName, clmv.NewValue));

            // When the item's ParentHierarchy has its own ParentHierarchy with a UnifiedCardId,
            // the record is created under a related parent card. That relation's predefined
            // equality filters then override or extend the user's values.
            if (changeLogItem.ParentHierarchy != null && changeLogItem.ParentHierarchy.ParentHierarchy != null && changeLogItem.ParentHierarchy.ParentHierarchy.UnifiedCardId != null)
            {
                ParentInfo parentInfo = new ParentInfo(changeLogItem.ParentHierarchy.ParentHierarchy);
                Page parentPage = SessionManager.Instance.Configuration.GetPageByName(parentInfo.UnifiedCardId.PageName);
                // RelationNo picks which of the parent field's relations links to this page.
                Relation relation = parentPage.GetFieldByName(parentInfo.FieldName).Relations[parentInfo.RelationNo];

                Card.Card parent;

                // For an offline parent page, the local card is loaded only to get its filters.
                // The parent is then fetched with ForceOnline, so server values rather than local
                // ones drive the predefined filters.
                if (parentPage.IsOffline)
                {
                    Card.Card card = new CardDownloader().Load(new CardLoadParam(parentInfo.UnifiedCardId.PageName, parentInfo.UnifiedCardId.CardId)).Current.Card;

                    parent = new CardDownloader().
                        LoadOrDownload(new CardDownloadParam(parentPage) 
                                            {
                                            ListPage = parentPage.RelatedPage, 
                                            Filters = card.GetFilters(), 
                                            ForceOnline = true
                                            }).Current.Card;
                }
                else
                {
                    // A parent on an online-only page is downloaded directly by its key.
                    parent = DownloadCardByKey(parentPage.RelatedPage, parentInfo.UnifiedCardId.Key);
                }
                // Only equality filters can become field values, so other search types are
                // dropped.
                IEnumerable<FilterCriteria> pFilters = FilterHelper.GetCardPredefinedFiltersForCreation(parent, relation).Where(f => f.SearchType == FilterSearchType.Equal);

                // First pass: when the user supplied a field that the relation predefines, the
                // parent's value wins. Example: a user value Customer = "A" and a relation filter
                // Customer = "B" give Customer = "B".
                foreach (FilterCriteriaCommon fc in filters)
                {
                    foreach (FilterCriteria f in pFilters)
                    {
                        if (fc.FieldName == f.Field.Name)
                        {
                            fc.Value = f.FieldValue.GetReal();
                            break;
                        }
                    }
                }

                // Second pass: predefined fields the user did not supply are appended, so the new
                // record is still linked to its parent. isNotFound becomes true when a filter with
                // the same field name already exists, and only fields with no such match are
                // added.
                foreach (FilterCriteria f in pFilters)
                {
                    bool isNotFound = false;
                    foreach (FilterCriteriaCommon fc in filters)
                    {
                        if (fc.FieldName == f.Field.Name)
                        {
                            isNotFound = true;
                        }
                    }

                    if (!isNotFound)
                        filters.Add(f.ToCommon());
                }
            }

            Page page = SessionManager.Instance.Configuration.GetPageByName(changeLogItem.PageName);

            //remove empty text and code filters, because the code or text may be not in sync really
            for (int i = filters.Count - 1; i >= 0; i--)
            {
                // Walking the indexes from the end lets RemoveAt drop entries without skipping the
                // one that follows.
                FilterCriteriaCommon f = filters[i];
                Field field = page.GetFieldByName(f.FieldName);
                if (field.IsText || field.IsCode)
                {
                    if (string.IsNullOrEmpty(f.Value))
                        filters.RemoveAt(i);
                }
            }

            // The server returns the created card, including the key it assigned.
            Card.Card serverCard = new CardCreator().SynchOfflineCreation(page, filters);

            // Later items in this pass that still hold the card's temporary offline value get the
            // server-assigned value before they are synchronized themselves.
            ReplaceTemporaryOfflineKey(currentChangeLogItems, index, page.GetTemporaryOfflineKey(changeLogItem.CardId.Value), serverCard);

            IList<FilterCriteria> filterCriterias = serverCard.GetFilters();
            // No previous key is passed, because a card created offline had no server key yet.
            SessionManager.Instance.DatabaseManager.UpdateKeysToCard(page, changeLogItem.CardId, serverCard.Key, null, filterCriterias, SessionManager.Instance.Configuration.Pages, shortKeysByPage);

            resCard = serverCard;
            resKey = serverCard.Key;

            List<ChangeLogModifiedValue> insertValues = new List<ChangeLogModifiedValue>();
            List<ChangeLogModifiedValue> updateValues = new List<ChangeLogModifiedValue>();

            // Each key filter of the created card is mirrored in the item's modified values, so
            // the log shows the final key values. Existing values that differ are updated; missing
            // ones are added and marked as not needing upload.
            foreach (FilterCriteria keyCriteria in filterCriterias)
            {

                // Matches on field name and takes the first match if there are several.
                ChangeLogModifiedValue primaryKey = changeLogItem.ModifiedValues.Where(clmv => clmv.FieldName == keyCriteria.Field.Name).FirstOrDefault();
                string realValue = keyCriteria.FieldValue.GetReal();
                string visibleValue = keyCriteria.FieldValue.GetVisible(true, false);

                if (primaryKey != null)
                {
                    if (primaryKey.NewValue != realValue)
                    {
                        primaryKey.NewValue = realValue;
                        primaryKey.NewVisibleValue = visibleValue;
                        updateValues.Add(primaryKey);
                    }
                }
                else
                {
                    insertValues.Add(new ChangeLogModifiedValue() { ChangeLogItemId = changeLogItem.Id, FieldName = keyCriteria.Field.Name, FieldCaption = keyCriteria.Field.LocalizedName, NewValue = realValue, NewVisibleValue = visibleValue, IsUploadNeeded = false });
                }
            }

            // New rows are inserted and changed rows are updated, so the stored item matches the
            // in-memory ModifiedValues changed above.
            SessionManager.Instance.DatabaseManager.InsertChangeLogModifiedValues(changeLogItem.Id, insertValues, changeLogItem.ModifiedValues.Count);
            SessionManager.Instance.DatabaseManager.UpdateChangeLogModifiedValues(changeLogItem.Id, updateValues);
        }

        /// <summary>
        /// Syncs one changelog item for function call (even for deletion) from the server
        /// </summary>
        private string SyncFunctionCall(VisibleChangeLogItem changeLogItem, string onlineKey, Dictionary<string, Dictionary<string, bool>> shortKeysByPage, out Card.Card resCard, out string resKey)
        {
            // Download current version of the card
            Page page = SessionManager.Instance.Configuration.GetPageByName(changeLogItem.PageName);

            Card.Card clientCard, serverCard;
            LoadCards(changeLogItem, page, out clientCard, out serverCard);
            SetResultCard(clientCard, serverCard, out resCard);
            onlineKey = DownloadOnlineKeyIfOtherUserHasModified(changeLogItem, page, clientCard, ref serverCard, onlineKey);
            SetResultCard(clientCard, serverCard, out resCard);

            CheckKey(clientCard, onlineKey);

            // Load parameters
            IList<FilterCriteriaCommon> parameters = new List<FilterCriteriaCommon>();
            Field field = null;
            // For FunctionCall items, the first modified value names the function field and the
            // remaining values are its input parameters, in order. Example: values [Approve,
            // Comment=ok, Level=2] call the field Approve with two parameters. OnOpen and OnClose
            // use the page's configured function names and take no parameters.
            if (changeLogItem.Type == CLType.FunctionCall)
            {
                // A FunctionCall item must have at least one modified value, otherwise indexing at
                // zero throws.
                ChangeLogModifiedValue mv = changeLogItem.ModifiedValues[0];
                field = page.GetFieldByName(mv.FieldName);

                if (changeLogItem.ModifiedValues.Count > 1)
                {
                    // Process input parameters
                    for (int i = 1; i < changeLogItem.ModifiedValues.Count; i++)
                    {
                        ChangeLogModifiedValue clmv = changeLogItem.ModifiedValues[i];
                        parameters.Add(new FilterCriteriaCommon(clmv.FieldName, clmv.NewValue));
                    }
                }
            }

            string currentKey = GetCurrentKey(onlineKey, changeLogItem, serverCard, clientCard);

            // Call the function
            string functionCallReturnValue = null;
            if (changeLogItem.Type == CLType.FunctionCall)
            {
                // Only this branch produces a return value. ThreadSync passes it to
                // OnSynchProgress for the listener.
                new FunctionExecuter().Execute(page.Name, field, currentKey, parameters, out functionCallReturnValue);
            }
            else if (changeLogItem.Type == CLType.OnOpen)
            {
                new FunctionExecuter().Execute(page.Name, page.OnOpenFunctionName, currentKey);
            }
            else if (changeLogItem.Type == CLType.OnClose)
            {
                new FunctionExecuter().Execute(page.Name, page.OnCloseFunctionName, currentKey);
            }

            // Download the changed version of the card and store key and url
            serverCard = DownloadAndSaveKey(changeLogItem, page, clientCard, shortKeysByPage);
            // DownloadAndSaveKey returns null on failure. The item still counts as synchronized
            // and keeps its stored key.
            resCard = serverCard;
            resKey = serverCard == null ? changeLogItem.CardKey : serverCard.Key;

            return functionCallReturnValue;
        }


        private void SyncUploadOrDeleteBlob(VisibleChangeLogItem changeLogItem, string onlineKey, Dictionary<string, Dictionary<string, bool>> shortKeysByPage, out Card.Card resCard, out string resKey)
        {
            // BlobDeletion removes the field's file on the server. Any other type routed here
            // imports the file stored locally for the item.
            bool deleting = changeLogItem.Type == CLType.BlobDeletion;

            Page page = SessionManager.Instance.Configuration.GetPageByName(changeLogItem.PageName);

            Card.Card clientCard, serverCard;
            LoadCards(changeLogItem, page, out clientCard, out serverCard);
            SetResultCard(clientCard, serverCard, out resCard);
            onlineKey = DownloadOnlineKeyIfOtherUserHasModified(changeLogItem, page, clientCard, ref serverCard, onlineKey);
            SetResultCard(clientCard, serverCard, out resCard);

            CheckKey(clientCard, onlineKey);

            // The first modified value names the file field, so the item must have at least one
            // value.
            ChangeLogModifiedValue mv = changeLogItem.ModifiedValues[0];
            Field field = page.GetFieldByName(mv.FieldName);

            string filePath = null;
            string fileName = null;
            if (!deleting)
            {
                // The offline file is found by the item id. Its name comes from the cacheable file
                // downloader when that has one, otherwise from the file path.
                filePath = _OfflineFileHelper.GetFilePath(changeLogItem.Id);
                SessionManager.Instance.CacheableFileDownloader.
                    GetFilePathAndName(null, page, changeLogItem.CardId, field, out fileName);
                if (fileName == null)
                    fileName = MNPlatform.Inst.SystemFileHelper.GetFileName(filePath);
            }

            string currentKey = GetCurrentKey(onlineKey, changeLogItem, serverCard, clientCard);

            // Path and file name stay null when deleting; only the mode differs.
            new FunctionExecuter().
                ExecuteBlob(page.Name, field, currentKey, deleting ? FunctionExecuter.BlobFunctionMode.DEL : FunctionExecuter.BlobFunctionMode.IMP,
                filePath, fileName, null);

            // After an image upload, the offline copy moves into the online cache for the card.
            // The local card is used when it exists, otherwise the server card.
            if (field.IsCacheableImage && !deleting)
            {
                SessionManager.Instance.CacheableFileDownloader.MoveOfflineFileToOnline(clientCard ?? serverCard, field, changeLogItem.Id);
            }

            // Download the changed version of the card and store key and url
            serverCard = DownloadAndSaveKey(changeLogItem, page, clientCard, shortKeysByPage);
            // A failed refresh yields a null card, and the item's stored key is kept.
            resCard = serverCard;
            resKey = serverCard == null ? changeLogItem.CardKey : serverCard.Key;
        }

        /// <summary>
        /// Re-reads the card from the server using the local card's key, or the item's stored key
        /// when there is no local card. Local references are then rewritten from that key to the
        /// server's key. Any failure is logged and returns null, so this refresh never fails an
        /// item whose server call already succeeded.
        /// </summary>
        private Card.Card DownloadAndSaveKey(VisibleChangeLogItem changeLogItem, Page page, Card.Card clientCard, Dictionary<string, Dictionary<string, bool>> shortKeysByPage)
        {
            try
            {
                string filterKey = clientCard == null ? changeLogItem.CardKey : clientCard.Key;
                Card.Card serverCard = DownloadCardByKey(page, filterKey);
                SessionManager.Instance.DatabaseManager.UpdateKeysToCard(page, changeLogItem.CardId, serverCard.Key, filterKey, serverCard.GetFilters(), SessionManager.Instance.Configuration.Pages, shortKeysByPage);
                return serverCard;
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                return null;
            }
        }

        /// <summary>
        /// A null card passes, because LoadCards only leaves the local card null after downloading
        /// the server copy. The check throws only when a local card has neither its own key nor an
        /// online key.
        /// </summary>
        private void CheckKey(Card.Card card, string onlineKey)
        {
            if (card == null)
                return;
            
            if (!string.IsNullOrEmpty(onlineKey) || !string.IsNullOrEmpty(card.Key))
                return;

            throw new CardNotFoundException(card.Page.Name, card.GetFilters(), null);
        }

        /// <summary>
        /// Preference order: a non-empty onlineKey, then the key of the card passed as serverCard,
        /// then clientCard, then the key recorded on the item. Example: empty onlineKey, null
        /// serverCard and a clientCard keyed "C7" give "C7".
        /// </summary>
        private static string GetCurrentKey(string onlineKey, VisibleChangeLogItem changeLogItem, Card.Card clientCard, Card.Card serverCard)
        {
            if (!string.IsNullOrEmpty(onlineKey))
                return onlineKey;
            if (serverCard != null)
                return serverCard.Key;
            if (clientCard != null)
                return clientCard.Key;
            return changeLogItem.CardKey;
        }

        /// <summary>
        /// CardNotFoundException on the local load means the card is not stored locally, so the
        /// server copy is fetched by the item's stored key. If that also fails, the message is
        /// rethrown as a generic Exception, which ThreadSync's per-item handler receives.
        /// </summary>
        private void LoadCards(VisibleChangeLogItem changeLogItem, Page page, out Card.Card clientCard, out Card.Card serverCard)
        {
            try
            {
                clientCard = new CardDownloader().Load(
                    new CardLoadParam(changeLogItem.PageName, changeLogItem.CardId)).Current.Card;
                serverCard = null;
            }
            catch (CardNotFoundException exc)
            {
                Trace.LogError(exc);
            
                clientCard = null;

                try
                {
                    serverCard = DownloadCardByKey(page, changeLogItem.CardKey);
                }
                catch (CardNotFoundException exc2)
                {
                    throw new Exception(exc2.Message);
                }
            }
        
        }

        private void ThreadSync(IProgressView progressView, string restartOnlineKey, ChangeLogItem restartedChangeLogItem, IList<ChangeLogModifiedValue> modifiedValues, bool isManual, bool isPromptSync)
        {
            // User idle detection stays off for the whole pass and is switched back on in the
            // finally block, whatever the outcome.
            progressView.ProgressMessage = Strings.OFFLINE_SYNC_MESSAGE_PROGRESS;
            MNPlatform.Inst.SetUserIdleDetectionMode(false);

            // Declared outside the try so the outer handler can still save deferred key changes
            // for items already collected.
            List<VisibleChangeLogItem> changeLogItemsToSync = new List<VisibleChangeLogItem>();
            // Shared by every item of this pass and passed to each UpdateKeysToCard call.
            Dictionary<string, Dictionary<string, bool>> shortKeysByPage = new Dictionary<string,Dictionary<string,bool>>();
                
            try
            {
                // Manual runs handle license state before doing anything else.
                if (isManual)
                    new ConfigurationDownloader(_ProgressView, SessionManager.Instance.LoginConfiguration, SessionManager.Instance.O365AuthResult).LicenseHandling(false);

                // Server statuses are refreshed at most once, at the first uploaded item met. The
                // last uploaded item is remembered so it can be checked back in after processing.
                bool updatesChecked = false;
                bool changesSinceLastCheckout = false;
                ChangeLogItem lastUploadedChangeLogItem = null;
                Dictionary<Guid, int> groupId2FirstChangeLogItemId = new Dictionary<Guid, int>();

                // check out changes sinch last check-in
                foreach (VisibleChangeLogItem changeLogItem in ChangeLogItems)
                {
                    if (changeLogItem.IsUploaded)
                    {
                        lastUploadedChangeLogItem = changeLogItem;
                        if (!updatesChecked)
                        {
                            // Runs inside the loop, so the pending check below sees refreshed
                            // statuses for this item and for every later one.
                            changesSinceLastCheckout = _Uploader.RefreshStatusesSync(ChangeLogItems);
                            updatesChecked = true;
                        }
                    }

                    // Pending means neither synchronized nor dismissed, so failed and warned items
                    // are tried again.
                    if (!changeLogItem.IsStatusSynchronized && !changeLogItem.IsStatusDismissed)
                    {
                        changeLogItemsToSync.Add(changeLogItem);
                        if (isPromptSync)
                        {
                            //we need this because Change Log Spreading -> see one possible change right after synch
                            if (changeLogItem.GroupId.HasValue)
                                groupId2FirstChangeLogItemId[changeLogItem.GroupId.Value] = changeLogItem.Id;
                        }
                    }
                }

                // The list is refreshed on the UI thread without a full reload when the server
                // reported status changes.
                if (changesSinceLastCheckout)
                {
                    BeginInvoke(() => OnChangeLogItemsChanged(false, false));
                }

                // Automatic runs stop at the first pending item with a warning and report it as a
                // card modification, leaving the decision to the user. Manual runs carry on.
                if (!isManual)
                {
                    VisibleChangeLogItem warningChangeLogItem = changeLogItemsToSync.FirstOrDefault(cli => cli.IsStatusWarning);
                    if (warningChangeLogItem != null)
                    {
                        BeginInvoke(() => OnSynchFailed(warningChangeLogItem, new CardModifiedException()));
                        return;
                    }
                }
                _Cancellation.Check();

                // Metadata is updated only for manual runs that actually have something to
                // synchronize.
                if (isManual && changeLogItemsToSync.Count > 0)
                {
                    // Update metadata
                    new ConfigurationDownloader(_ProgressView, SessionManager.Instance.LoginConfiguration, SessionManager.Instance.O365AuthResult).CheckConfiguration();
                }

                bool somethingSynched = false;

                // synch each change log item
                ChangeLogItem lastCheckedOutChangeLogItem = null;
                // Items are processed strictly in order. The first per-item failure ends the pass,
                // so later items wait for another run.
                for (int index = 0; index < changeLogItemsToSync.Count; index++)
                {
                    _Cancellation.Check();

                    VisibleChangeLogItem changeLogItem = changeLogItemsToSync[index];
                    // Details are filled only once per item, and the Filled flag records it.
                    if (!changeLogItem.Filled)
                    {
                        _ChangeLogItemLoader.FillVisibleChangeLogItem(changeLogItem, false);
                        changeLogItem.Filled = true;
                    }

                    // Uploaded items are checked out on the server before processing, passing the
                    // one checked out previously. They are checked back in after upload, or on
                    // failure.
                    bool uploadNeeded = changeLogItem.IsUploaded;
                    if (uploadNeeded)
                    {
                        _Uploader.CheckoutChangeLogItem(changeLogItem, lastCheckedOutChangeLogItem);
                        lastCheckedOutChangeLogItem = changeLogItem;
                    }

                    string onlineKey = null;
                    // A forced online key from Restart applies only to the first item of the pass.
                    if (index == 0)
                        onlineKey = restartOnlineKey;

                    // For the restarted item, the user's corrected values are saved, copied into
                    // the matching in-memory values by field name, and the item is filled again.
                    if (restartedChangeLogItem != null && changeLogItem.Id == restartedChangeLogItem.Id)
                    {
                        SessionManager.Instance.DatabaseManager.UpdateChangeLogModifiedValues(changeLogItem.Id, modifiedValues);
                        foreach (ChangeLogModifiedValue mvOld in changeLogItem.ModifiedValues)
                            foreach (ChangeLogModifiedValue mvNew in modifiedValues)
                            {
                                if (mvOld.FieldName == mvNew.FieldName)
                                {
                                    mvOld.NewValue = mvNew.NewValue;
                                    mvOld.NewVisibleValue = mvNew.NewVisibleValue;
                                    break;
                                }
                            }
                        _ChangeLogItemLoader.FillVisibleChangeLogItem(changeLogItem, true);
                    }

                    // Declared outside the try so the error handler can use whatever card the Sync
                    // method set before it failed.
                    Card.Card serverCard = null;
                    string functionCallReturnValue = null;

                    try
                    {
                        // Captured before the Sync methods run, because key spreading needs the
                        // key the card had before this item.
                        string oldCardKey = changeLogItem.CardKey;
                        string key = null;

                        if (changeLogItem.Type == CLType.Update)
                        {
                            SyncUpdate(changeLogItem, onlineKey, shortKeysByPage, out serverCard, out key);
                        }
                        else if (changeLogItem.Type == CLType.Creation)
                        {
                            SyncCreation(changeLogItem, changeLogItemsToSync, index, shortKeysByPage, out serverCard, out key);
                        }
                        else if (changeLogItem.Type == CLType.Deletion)
                        {
                            SyncDeletion(changeLogItem, onlineKey, out serverCard, out key);
                        }
                        else if (changeLogItem.Type == CLType.FunctionCall ||
                        changeLogItem.Type == CLType.OnOpen ||
                        changeLogItem.Type == CLType.OnClose)
                        {
                            functionCallReturnValue = SyncFunctionCall(changeLogItem, onlineKey, shortKeysByPage, out serverCard, out key);
                        }
                        else if (changeLogItem.Type == CLType.BlobUpload ||
                            changeLogItem.Type == CLType.BlobDeletion)
                        {
                            SyncUploadOrDeleteBlob(changeLogItem, onlineKey, shortKeysByPage, out serverCard, out key);
                        }

                        // Marks the item synchronized, using the server variant when it is
                        // uploaded, and records the key the server returned.
                        ModifyChangeLogStateToSynchronized(changeLogItem, key);

                        // When the server card has a key, items after this one that refer to the
                        // same card by the old key and are still pending or failed take the new
                        // key. Deletions are excluded because the card no longer exists.
                        if (serverCard != null && serverCard.KeyFilled
                            && !(changeLogItem.Type == CLType.Deletion))
                        {
                            SpreadCardKeyToChangeLogs(new UnifiedCardId(changeLogItem), oldCardKey, serverCard.Key, changeLogItemsToSync,
                                new List<CLStatus>
                            {
                                CLStatus.SynchError, CLStatus.SynchErrorServer,
                                CLStatus.SynchWarning, CLStatus.SynchWarningServer,
                                CLStatus.NotSynchronized, CLStatus.NotSynchronizedServer
                            }, true, index + 1);
                        }


                        // Prompt sync writes the outcome into both the local and backup databases
                        // at once. Deleted cards are marked for deletion; a created card is
                        // created in the backup, and any other result updates it.
                        if (isPromptSync)
                        {
                            if (changeLogItem.Type == CLType.Deletion)
                            {
                                Page currentPage = SessionManager.Instance.Configuration.GetPageByName(changeLogItem.PageName);
                                SessionManager.Instance.DatabaseManager.MarkCardForDelete(currentPage, changeLogItem.CardId);
                                SessionManager.Instance.BackupDatabaseManager.MarkCardForDelete(currentPage, changeLogItem.CardId);
                            }
                            else if (serverCard != null)
                            {
                                SessionManager.Instance.DatabaseManager.UpdateCard(serverCard, changeLogItem);
                                if (changeLogItem.Type == CLType.Creation)
                                    SessionManager.Instance.BackupDatabaseManager.CreateCard(serverCard, changeLogItem);
                                else
                                    SessionManager.Instance.BackupDatabaseManager.UpdateCard(serverCard, changeLogItem);
                            }
                        }



                        // An upload error is logged without failing the item, which already
                        // succeeded on the server. The last uploaded item is checked back in here.
                        if (uploadNeeded)
                        {
                            try
                            {
                                // On a restart, the first item's upload also receives the field
                                // names the user edited.
                                _Uploader.UploadChangeLogModifiedValues(changeLogItem, serverCard, true,
                                    index == 0 && modifiedValues != null ? modifiedValues.Select(mv => mv.FieldName) : null);
                            }
                            catch (Exception exc)
                            {
                                Trace.LogError(exc);
                            }
                            if (changeLogItem == lastUploadedChangeLogItem)
                            {
                                _Uploader.CheckoutChangeLogItem(null, changeLogItem);
                            }
                        }
                    }
                    catch (CancelledException)
                    {
                        throw;
                    }
                    catch (HtmlException)
                    {
                        throw;
                    }
                    catch (Exception exc)
                    {
                        // A lost connection also ends the whole pass instead of being recorded on
                        // this item.
                        if (WebService.Caller.AldeLinServiceCaller.IsDisconnectedException(exc))
                            throw;

                        Trace.LogError(exc);

                        // The previous status, error type and error text are saved so the upload
                        // below is told whether the error state changed.
                        CLStatus status = changeLogItem.Status;
                        CLErrorType errorType = changeLogItem.ErrorType;
                        string errorText = changeLogItem.ErrorText;

                        ModifyChangeLogStateToError(changeLogItem, serverCard, exc);

                        if (uploadNeeded)
                        {
                            try
                            {
                                _Uploader.UploadChangeLogModifiedValues(changeLogItem, serverCard,
                                    (status != changeLogItem.Status) || (errorType != changeLogItem.ErrorType) || (errorText != changeLogItem.ErrorText),
                                    index == 0 && modifiedValues != null ? modifiedValues.Select(mv => mv.FieldName) : null);
                            }
                            catch (Exception exce)
                            {
                                Trace.LogError(exce);
                            }
                            try
                            {
                                _Uploader.CheckoutChangeLogItem(null, changeLogItem);
                            }
                            catch (Exception exce)
                            {
                                Trace.LogError(exce);
                            }
                        }

                        // Keys changed in memory for earlier items are saved before the failure is
                        // reported.
                        ProcessDeferredSaveChangeLogs(changeLogItemsToSync);
                        BeginInvoke(() =>
                        {
                            OnSynchFailed(changeLogItem, exc);
                        });

                        return;
                    }

                    somethingSynched = true;

                    // The index is passed as a parameter so the UI-thread callback gets this
                    // iteration's value.
                    BeginInvokeWithParam(progressIndex =>
                    {
                        try
                        {
                            OnSynchProgress(_ProgressView, changeLogItem, functionCallReturnValue, (int)progressIndex, changeLogItemsToSync.Count);
                        }
                        catch (Exception exc)
                        {
                            Trace.LogError(exc);
                        }
                    },
                    index);
                }

                // Deferred key changes are saved before the listener hears that the pass finished.
                ProcessDeferredSaveChangeLogs(changeLogItemsToSync);
                BeginInvoke(() =>
                {
                    try
                    {
                        OnSynchFinished(somethingSynched);
                    }
                    catch (Exception exc)
                    {
                        Trace.LogError(exc);
                    }
                });
            }
            catch (Exception exc)
            {
                Trace.LogError(exc);
                ProcessDeferredSaveChangeLogs(changeLogItemsToSync);
                BeginInvoke(() =>
                {
                    OnSynchFailedUnknown(exc);
                });
            }
            finally
            {
                MNPlatform.Inst.SetUserIdleDetectionMode(true);
            }
        }

        /// <summary>
        /// Saves the key and parent key of items flagged DeferredSaveNeeded during the pass. It
        /// runs on success and on every failure path.
        /// </summary>
        private static void ProcessDeferredSaveChangeLogs(List<VisibleChangeLogItem> changeLogItemsToSync)
        {
            foreach (VisibleChangeLogItem cli in changeLogItemsToSync.Where(cli => cli.DeferredSaveNeeded))
            {
                SessionManager.Instance.DatabaseManager.SetChangeLogKeyAndParentKey(cli.Id, cli.CardKey, cli.ParentCardKey);
            }
        }
        
        /// <summary>
        /// Pages with a temporary offline key hold a placeholder value in one field until the
        /// server assigns the real one. After a creation, every later item whose modified value
        /// equals the placeholder gets the real value. Local cards whose original value was the
        /// placeholder are updated as well. Example: placeholder "T1" becomes server value "K9" in
        /// a later update item's value.
        /// </summary>
        private static void ReplaceTemporaryOfflineKey(List<VisibleChangeLogItem> currentChangeLogItems, int index, string tempOfflineKey, Card.Card serverCard)
        {
            if (!serverCard.Page.HasTemporaryOfflineKey)
                return;

            // First throws if the server card has no filter for the temporary key field.
            string value = serverCard.GetFilters().
                First(f => f.Field.Name == serverCard.Page.TemporaryOfflineKeyFieldName).FieldValue.GetReal();
            // Nothing to replace when the server kept the placeholder value.
            if (tempOfflineKey == value)
                return;
            
            for (int i = index + 1; i < currentChangeLogItems.Count; i++)
            {
                VisibleChangeLogItem cli = currentChangeLogItems[i];

                Card.Card card = null;
                bool isValueChanged = false;
                List<ChangeLogModifiedValue> changedValues = new List<ChangeLogModifiedValue>();

                foreach (ChangeLogModifiedValue clmv in cli.ModifiedValues)
                {
                    if (clmv.NewValue == tempOfflineKey)
                    {
                        // The item's local card is loaded at most once, and only when one of its
                        // values matches.
                        if (card == null)
                            card = new CardDownloader().Load(
                                new CardLoadParam(cli.PageName, cli.CardId)).Current.Card;

                        CardItem ci = card.GetCardItemByField(clmv.FieldName);
                        clmv.NewValue = value;
                        // A clone of the modified value gets the new value, so the visible text is
                        // formatted for the field without changing the card item.
                        Card.FieldValues.IFieldValue fv = ci.ValueModified.Clone();
                        fv.SetReal(value, false);
                        clmv.NewVisibleValue = ci.GetVisibleValue(fv, true);

                        // Only fields whose original value was the placeholder need the stored
                        // card changed.
                        if (ci.ValueOriginal.GetReal() == tempOfflineKey)
                        {
                            isValueChanged = true;
                            changedValues.Add(new ChangeLogModifiedValue() { FieldName = ci.Field.Name, NewValue = value });
                        }
                    }
                }

                // All modified values of each later item are written back, including those that
                // did not match.
                SessionManager.Instance.DatabaseManager.UpdateChangeLogModifiedValues(cli.Id, cli.ModifiedValues);

                if (isValueChanged)
                    SessionManager.Instance.DatabaseManager.UpdateCard(card.Page, card.OfflineCardId, changedValues);
            }
        }

        /// <summary>
        /// With no item given, every item marked IsForRevert is dismissed, using the server variant
        /// when uploaded. With an item given, that item and its connected items are dismissed one
        /// by one.
        /// </summary>
        private void ThreadRevert(IProgressView progressView, ChangeLogItem changeLogItem, bool allOfTheCard, bool callRefreshAfterFinished)
        {
            progressView.ProgressMessage = Strings.OFFLINE_SYNC_MESSAGE_PROGRESS;
            MNPlatform.Inst.SetUserIdleDetectionMode(false);
            try
            {
                if (changeLogItem == null)
                {
                    // Server-side revert of everything happens only with offline admin enabled and
                    // at least one revertible uploaded item.
                    bool anyUploaded = ChangeLogItems.Any(cli => cli.IsForRevert && cli.IsUploaded);

                    if (SessionManager.Instance.GeneralSetting.OfflineAdminEnabled)
                    {
                        if (anyUploaded)
                            _Uploader.RevertAllChangeLogItems();
                    }

                    // The database is updated in one call, and the loop below brings the in-memory
                    // statuses into line with it.
                    SessionManager.Instance.DatabaseManager.ModifyChangesLogStateToDismissed();
                    foreach (VisibleChangeLogItem changeLogItem1 in ChangeLogItems)
                    {
                        if (changeLogItem1.IsForRevert)
                        {
                            if (changeLogItem1.IsUploaded)
                                changeLogItem1.Status = CLStatus.SynchDismissedServer;
                            else
                                changeLogItem1.Status = CLStatus.SynchDismissed;
                        }
                    }
                }
                else
                {
                    List<ChangeLogItem> changeLogItemsForRevert = new List<ChangeLogItem>();
                    // Items that do not need upload are loaded too, so connected items missing
                    // from ChangeLogItems are still found.
                    IList<VisibleChangeLogItem> notUploadedChangeLogItems = new ChangeLogItemLoader().LoadChangeLogItemsWithoutModifiedValues(UploadNeededType.NotUploadNeeded);
                    IEnumerable<VisibleChangeLogItem> allChangeLogItems = ChangeLogItems.Union(notUploadedChangeLogItems);

                    changeLogItemsForRevert.Add(changeLogItem);
                    changeLogItemsForRevert.AddRange(CollectConnectedChangeLogItemsForRevert(changeLogItem, allOfTheCard, allChangeLogItems));

                    // Only the selected item is reverted on the server, with allOfTheCard passed
                    // along.
                    if (SessionManager.Instance.GeneralSetting.OfflineAdminEnabled && changeLogItem.IsUploaded)
                        _Uploader.RevertChangeLogItem(changeLogItem, allOfTheCard);

                    foreach (ChangeLogItem cli in changeLogItemsForRevert)
                        RevertChangeLogItem(cli);
                }
            }
            catch (Exception exc)
            {
                // Errors are reported as unknown failures. When a refresh was requested they are
                // rethrown, so OnThreadRevertFinished skips the refresh.
                Trace.LogError(exc);
                MNPlatform.Inst.BeginInvoke(() =>
                {
                    OnSynchFailedUnknown(exc);
                });

                if (callRefreshAfterFinished)
                    throw exc;
            }
            finally
            {
                MNPlatform.Inst.SetUserIdleDetectionMode(true);
                // Without a refresh request, the list-changed event is raised even after an error.
                if (!callRefreshAfterFinished)
                {
                    MNPlatform.Inst.BeginInvoke(() =>
                    {
                        OnChangeLogItemsChanged(true, callRefreshAfterFinished);
                    });
                }
            }
        }

        /// <summary>
        /// Only creations, and updates when allOfTheCard is set, pull in other items: every other
        /// revertible item on the same page and card. Creations also pull in, recursively, items
        /// whose ParentHierarchy.ParentHierarchy points to the card. Example: reverting the
        /// creation of card 5 also reverts later updates to card 5.
        /// </summary>
        private static IList<ChangeLogItem> CollectConnectedChangeLogItemsForRevert(ChangeLogItem changeLogItem, bool allOfTheCard, IEnumerable<VisibleChangeLogItem> changeLogItems)
        {
            List<ChangeLogItem> collectedItems = new List<ChangeLogItem>();

            if ((!(changeLogItem.Type == CLType.Creation))
            && !(changeLogItem.Type == CLType.Update && allOfTheCard))
                return collectedItems;

            foreach (VisibleChangeLogItem cli in changeLogItems)
            {
                if (cli.Id == changeLogItem.Id)
                    continue;

                if (!cli.IsForRevert)
                    continue;

                // CardId.Value throws when either card id is null.
                if (cli.CardId.Value == changeLogItem.CardId.Value
                    && cli.PageName == changeLogItem.PageName)
                {
                    // Removing before adding keeps each item in the list only once, at its latest
                    // position.
                    collectedItems.Remove(cli);
                    collectedItems.Add(cli);

                    continue;
                }
            }

            if (changeLogItem.Type == CLType.Creation)
                AddChildrenForRevert(changeLogItem, collectedItems, changeLogItems);

            return collectedItems;
        }

        private static void RevertChangeLogItem(ChangeLogItem changeLogItem)
        {
            CLStatus status = changeLogItem.IsUploaded ? CLStatus.SynchDismissedServer : CLStatus.SynchDismissed;

            SessionManager.Instance.DatabaseManager.ModifyChangeLogState(changeLogItem.Id, status);

            changeLogItem.Status = status;
        }

        /// <summary>
        /// Recurses into every matching child, even one not marked IsForRevert, so revertible
        /// descendants below it are still collected. Children are matched only when ListPageName is
        /// null.
        /// </summary>
        private static void AddChildrenForRevert(ChangeLogItem changeLogItem, IList<ChangeLogItem> collectedItems, IEnumerable<VisibleChangeLogItem> changeLogItems)
        {
            foreach (VisibleChangeLogItem cli in changeLogItems)
            {
                if (cli.Id == changeLogItem.Id)
                    continue;

                if (collectedItems.Contains(cli))
                    continue;

                if (cli.ParentHierarchy == null
                    || cli.ParentHierarchy.ParentHierarchy == null
                    || cli.ParentHierarchy.ParentHierarchy.ListPageName != null
                    || cli.ParentHierarchy.ParentHierarchy.UnifiedCardId != new UnifiedCardId(changeLogItem))
                    continue;

                if (cli.IsForRevert)
                {
                    collectedItems.Remove(cli);
                    collectedItems.Add(cli);
                }

                AddChildrenForRevert(cli, collectedItems, changeLogItems);
            }
        }

        /// <summary>
        /// Dismisses the items connected to changeLogItem, but not the item itself, and never with
        /// allOfTheCard. Returns each affected card id once.
        /// </summary>
        public static IList<UnifiedCardId> RevertConnectedChangeLogItems(IEnumerable<VisibleChangeLogItem> changeLogItems, ChangeLogItem changeLogItem)
        {
            List<UnifiedCardId> revertedCards = new List<UnifiedCardId>();

            foreach (ChangeLogItem cli in CollectConnectedChangeLogItemsForRevert(changeLogItem, false, changeLogItems))
            {
                RevertChangeLogItem(cli);

                UnifiedCardId uci = new UnifiedCardId(cli);
                if (!revertedCards.Contains(uci))
                    revertedCards.Add(uci);
            }

            return revertedCards;
        }

        /// <summary>
        /// The counter is shown for every item except the last. Example: index 2 of 5 shows "3 /
        /// 5".
        /// </summary>
        private void OnSynchProgress(IProgressView progressView, VisibleChangeLogItem changeLogItem, string functionCallReturnValue, int index, int count)
        {
            bool lastItem = (index == count - 1);
            if (!lastItem)
                progressView.ProgressMessage = string.Format("{0}\n{1} / {2}", Strings.OFFLINE_SYNC_MESSAGE_PROGRESS, index + 1, count);

            _ResultListener.OnSynchProgress(changeLogItem, functionCallReturnValue, index, count);
        }

        /// <summary>
        /// The listener receives true when nothing was synchronized.
        /// </summary>
        private void OnSynchFinished(bool synched)
        {
            _ResultListener.OnSynchFinished(!synched);
        }

        private void OnSynchFailed(VisibleChangeLogItem changeLogItem, Exception ex)
        {
            _ResultListener.OnSynchFailed(changeLogItem, ex);
        }

        private void OnSynchFailedUnknown(Exception ex)
        {
            _ResultListener.OnSynchFailedUnknown(ex);
        }

        private void OnChangeLogItemsChanged(bool refresh, bool callRefreshAfterFinished)
        {
            _ResultListener.OnChangeLogItemsChanged(refresh, callRefreshAfterFinished);
        }

        private void OnCancelled()
        {
            _ResultListener.OnSynchCancelled();
        }

        /// <summary>
        /// Example: ErrorType OtherUserHasModified, no forced key and a local card keyed "A". The
        /// server card is downloaded by "A", replaces serverCard, and its key is returned. An
        /// existing serverCard is used without downloading again.
        /// </summary>
        private string DownloadOnlineKeyIfOtherUserHasModified(VisibleChangeLogItem changeLogItem, Page page, Card.Card clientCard, ref Card.Card serverCard, string onlineKey)
        {
            if (!string.IsNullOrEmpty(onlineKey) || changeLogItem.ErrorType != CLErrorType.OtherUserHasModified)
                return onlineKey;

            if (serverCard != null)
                return serverCard.Key;

            serverCard = DownloadCardByKey(page, clientCard == null ? changeLogItem.CardKey : clientCard.Key);
            return serverCard.Key;
        }

        /// <summary>
        /// Success clears the error type and sets empty error text.
        /// </summary>
        private static void ModifyChangeLogStateToSynchronized(VisibleChangeLogItem changeLogItem, string cardKey)
        {
            ModifyChangeLogState(changeLogItem, changeLogItem.IsUploaded ? CLStatus.SynchronizedServer : CLStatus.Synchronized, CLErrorType.NoError, string.Empty, cardKey);
        }

        /// <summary>
        /// HandleErrorStatus maps the exception to a status, error type and text. Uploaded items
        /// get the server variant of that status, and the item keeps its current key.
        /// </summary>
        protected static void ModifyChangeLogStateToError(VisibleChangeLogItem changeLogItem, Card.Card card, Exception ex)
        {
            CLStatus status;
            CLErrorType errorType;
            string errorText;

            HandleErrorStatus(ex, card, changeLogItem.Type, changeLogItem.IsUploaded, out status, out errorType, out errorText);
            if (changeLogItem.IsUploaded)
                status = GetUploadedStatus(status);

            ModifyChangeLogState(changeLogItem, status, errorType, errorText, changeLogItem.CardKey);
        }

        #region Other methods

        /// <summary>
        /// Prefers the server card over the local one, and gives null when neither exists.
        /// </summary>
        private static void SetResultCard(Card.Card clientCard, Card.Card serverCard, out Card.Card resCard)
        {
            if (serverCard != null)
            {
                resCard = serverCard;
            }
            else if (clientCard != null)
            {
                resCard = clientCard;
            }
            else
                resCard = null;
        }

        /// <summary>
        /// Clears the listener, which every notification wrapper above uses.
        /// </summary>
        public void UnregisterListener()
        {
            _ResultListener = null;
        }

        #endregion
    }
}
