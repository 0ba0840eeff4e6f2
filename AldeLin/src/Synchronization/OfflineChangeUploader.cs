/*
 * Uploads offline change log items to the server and later reconciles their server-side statuses
 * into the local database. UploadChangeLogItems runs ThreadUpload either on the calling thread or
 * through BackgroundWorkStarter. ThreadUpload builds one UploadChangeLogInfo per item marked for
 * upload and sends them in batched requests through UploadChunk, which marks the sent items as
 * uploaded and reports progress. RefreshStatusesSync pages through the server statuses with a
 * bookmark key. It updates statuses, error texts, card keys and modified values, spreads new keys
 * to related cards and change logs, and advances the per-login "ChangeLogLastModified" setting,
 * which later refreshes use as a time filter. Listener callbacks are queued through BeginInvoke,
 * and the upload and refresh paths share _UploadListener, _ProgressView and _Cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card;
using AldeLin.Database;
using AldeLin.Model;
using AldeLin.Offline;
using AldeLin.Utils.BackgroundWorkHelper;
using AldeLin.Resources.Strings;
using AldeLin.WebService;
using AldeLin.WebService.Caller;
using AldeLin.WebService.Exceptions;
using AldeLin.WebService.Parser;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using AldeLin.List;
using AldeLin.Card.FieldValues;
using System.IO;

namespace AldeLin.Synchronization
{
  /// <summary>
  /// Builds on OfflineChangeProcessorBase, which supplies _IsSynchronous, _ProgressView,
  /// _Cancellation, _OfflineFileHelper, BeginInvoke, ModifyChangeLogState, GetUploadedStatus and
  /// SpreadCardKeyToChangeLogs as used here.
  /// </summary>
  public class OfflineChangeUploader : OfflineChangeProcessorBase
  {
    /// <summary>
    /// Serves three purposes: the maximum number of items per upload request, the page size for
    /// status downloads, and the number of change log state writes per transaction in
    /// RefreshStatusesSync. A status page holding at least this many items makes the refresh loop
    /// request another page.
    /// </summary>
    private const int STATUS_DOWNLOAD_CHUNK_SIZE = 100;
    /// <summary>
    /// Receives all upload, progress and refresh callbacks. UnregisterListener sets it to null.
    /// </summary>
    private IUploadResultListener _UploadListener;

    /// <summary>
    /// Uses the background-thread mode by default.
    /// </summary>
    public OfflineChangeUploader (IUploadResultListener uploadListener, IProgressView progressView) :
      this (uploadListener, progressView, isSynchronous: false) { }

    public OfflineChangeUploader (IUploadResultListener uploadListener, IProgressView progressView, bool isSynchronous) :
      base (progressView, isSynchronous)
    {
      _UploadListener = uploadListener;
    }

    /// <summary>
    /// In synchronous mode the whole upload runs before this returns. Otherwise it runs through
    /// BackgroundWorkStarter with OnThreadFinished as the completion callback. In both modes
    /// ThreadUpload reports its outcome to the listener.
    /// </summary>
    public void UploadChangeLogItems (System.Collections.Generic.IList<VisibleChangeLogItem> changeLogItems, bool refreshPossible)
    {
      if (_IsSynchronous)
        ThreadUpload (_ProgressView, changeLogItems, refreshPossible);
      else
        BackgroundWorkStarter.Start (_ProgressView,
          progressView => ThreadUpload (progressView, changeLogItems, refreshPossible),
          ex => OnThreadFinished (ex)); 
    }

    /// <summary>
    /// The server identifies the item by the device id, the item id and the creation time, the same
    /// pair that RefreshStatusesSync uses for matching. allOfTheCard is passed through unchanged.
    /// The SOAP caller is used directly here, not through _Cancellation.
    /// </summary>
    public void RevertChangeLogItem (ChangeLogItem changeLogItem, bool allOfTheCard)
    {
      var clientInfo = CreateClientInfo ();
      SessionManager.Instance.SOAPCaller.RevertChangeLogItem (clientInfo.DeviceId, changeLogItem.Id, changeLogItem.CreationTime, allOfTheCard);
    }

    public void RevertAllChangeLogItems ()
    {
      var clientInfo = CreateClientInfo ();
      SessionManager.Instance.SOAPCaller.RevertAllChangeLogItems (clientInfo.DeviceId);
    }

    /// <summary>
    /// Returns at once when neither a state upload nor a value upload is requested, so a null or
    /// empty modifiedFieldNames with stateUploadNeeded false sends nothing. Otherwise it downloads
    /// the server copy of the item and overwrites the server's value objects for the named fields
    /// with the local original and new values, keeping the server-side identity of those objects.
    /// It then sends them together with the local status, error and display lines through
    /// _Cancellation.
    /// </summary>
    public void UploadChangeLogModifiedValues (VisibleChangeLogItem changeLogItem, AldeLin.Card.Card card, bool stateUploadNeeded, System.Collections.Generic.IEnumerable<string> modifiedFieldNames)
    {
      bool onlyValueUploadNeeded = modifiedFieldNames != null && modifiedFieldNames.Count () > 0;
      if (!stateUploadNeeded && !onlyValueUploadNeeded)
        return;

      // Modified value lines are requested only when values will be uploaded. Otherwise only the
      // header line is downloaded.
      ChangeLogItemUploaded changeLogItemServer = DownloadChangeLogItem (changeLogItem, onlyValueUploadNeeded);
      var modifiedValuesToUpload = new System.Collections.Generic.List<ChangeLogModifiedValue> ();
      if (onlyValueUploadNeeded)
      {
        foreach (ChangeLogModifiedValueUploaded modifiedValueServer in changeLogItemServer.ModifiedValues)
        {
          if (modifiedFieldNames.Contains (modifiedValueServer.FieldName))
          {
            // First throws if no local modified value carries the field name reported by the
            // server.
            ChangeLogModifiedValue modifiedValue = changeLogItem.ModifiedValues.First (mv => mv.FieldName == modifiedValueServer.FieldName);
            modifiedValueServer.OriginalValue = modifiedValue.OriginalValue;
            modifiedValueServer.OriginalVisibleValue = modifiedValue.OriginalVisibleValue;
            modifiedValueServer.NewValue = modifiedValue.NewValue;
            modifiedValueServer.NewVisibleValue = modifiedValue.NewVisibleValue;
            modifiedValuesToUpload.Add (modifiedValueServer);
          }
        }
      }

      // A card key is sent only with a state upload, and only when the local card has a key that
      // differs from the server's. In every other case null is passed.
      string cardKey = null;
      if (stateUploadNeeded && card != null && card.Key != null && card.Key != changeLogItemServer.CardKey)
        cardKey = card.Key;
      // A temporary offline key value is sent only for creation items already marked
      // SynchronizedServer on a page that has a temporary offline key field. The value is the real
      // form of that field's modified value on the card.
      string temporaryOfflineKeyNewValue = null;
      if (changeLogItem.Status == CLStatus.SynchronizedServer && 
          changeLogItem.Type == CLType.Creation &&
          card.Page.HasTemporaryOfflineKey)
        temporaryOfflineKeyNewValue = card.GetCardItemByField(card.Page.TemporaryOfflineKeyFieldName).ValueModified.GetReal();
      _Cancellation.CallSoap (() => SessionManager.Instance.SOAPCaller.UpdateChangeLogItem (changeLogItemServer.Key, cardKey, changeLogItem.Status,
        changeLogItem.ErrorType, changeLogItem.ErrorText, changeLogItem.FirstLine, changeLogItem.SecondLine, modifiedValuesToUpload,
          temporaryOfflineKeyNewValue, stateUploadNeeded));
    }

    /// <summary>
    /// Always runs on a background worker. ThreadRefreshStatuses returns its outcome as a
    /// RefreshResult, and OnRefreshStatusFinished forwards that result to the listener.
    /// </summary>
    public void RefreshStatuses (System.Collections.Generic.IList<VisibleChangeLogItem> changeLogItems)
    {
      BackgroundWorkStarter.StartWithRet (_ProgressView, p => ThreadRefreshStatuses (p, changeLogItems),
        (ex, res) => OnRefreshStatusFinished (ex, res));
    }

    /// <summary>
    /// Turns off user idle detection for the duration of the upload, and the finally block turns it
    /// back on. A first pass over the list counts the items to send, then a second pass builds and
    /// sends them in chunks.
    /// </summary>
    private void ThreadUpload (IProgressView progressView, System.Collections.Generic.IList<VisibleChangeLogItem> changeLogItems, bool refreshPossible)
    {
      progressView.ProgressMessage = Strings.OFFLINE_UPLOAD_MESSAGE_PROGRESS;
      MNPlatform.Inst.SetUserIdleDetectionMode (false);
      try
      {
        ClientInfo clientInfo = CreateClientInfo ();
        bool successful = false;
        int countShouldBeSent = 0;
        int countSent = 0;
        int uploadCandFirstIndex = -1;
        // First pass: counts the items marked for upload, remembers where the first one sits, and
        // counts the items already uploaded. Example: with [uploaded, forUpload, forUpload] the
        // counts are countShouldBeSent = 2, uploadCandFirstIndex = 1 and countSent = 1.
        for (int ind = 0; ind < changeLogItems.Count; ind++)
        {
          VisibleChangeLogItem changeLogItem = changeLogItems[ind];
          if (changeLogItem.IsForUpload)
          {
            if (uploadCandFirstIndex == -1)
              uploadCandFirstIndex = ind;
            countShouldBeSent++;
          }
          else if (changeLogItem.IsUploaded)
            countSent++;
        }

        // Sends an initial progress report with index -1. OnProgress does not treat this as the
        // last item, because count is positive here, so the message shows "0 / N", for example "0
        // / 3".
        if (countShouldBeSent > 0)
          OnProgress (_ProgressView, changeLogItems[uploadCandFirstIndex], -1, countShouldBeSent);

        // Save the latest server modified time for using it during the download of modified cards
        if (countSent == 0 && string.IsNullOrEmpty (SessionManager.Instance.SettingsByLogin.LoadSetting ("ChangeLogLastModified")))
        {
          // The database-wide ServerTime seeds the per-login value only when no item is already
          // uploaded and no value is stored yet. An empty ServerTime leaves the setting unset.
          string serverTime = SessionManager.Instance.DatabaseManager.LoadSetting ("ServerTime");
          if (!string.IsNullOrEmpty (serverTime))
            SessionManager.Instance.SettingsByLogin.SaveSetting ("ChangeLogLastModified", serverTime);
        }

        // Cancellation is checked once before the first request is sent.
        _Cancellation.Check ();

        var changeLogInfosOfChunk = new System.Collections.Generic.List<UploadChangeLogInfo> ();
        int countOfSentItems = 0;
        // Second pass: builds the upload info for each item marked for upload and adds it to the
        // current chunk.
        for (int ind = 0; ind < changeLogItems.Count; ind++)
        {
          VisibleChangeLogItem changeLogItem = changeLogItems[ind];
          if (changeLogItem.IsForUpload)
          {
            // The builder is chosen by change log type. FunctionCall, OnOpen and OnClose share the
            // function-call builder, and BlobUpload and BlobDeletion share the blob builder.
            UploadChangeLogInfo ucli = null;
            if (changeLogItem.Type == CLType.Update)
              ucli = CreateUpdateUploadInfo (changeLogItem, clientInfo);
            else if (changeLogItem.Type == CLType.Creation)
              ucli = CreateCreationUploadInfo (changeLogItem, clientInfo);
            else if (changeLogItem.Type == CLType.Deletion)
              ucli = CreateDeletionUploadInfo (changeLogItem, clientInfo);
            else if (changeLogItem.Type == CLType.FunctionCall || changeLogItem.Type == CLType.OnOpen || changeLogItem.Type == CLType.OnClose)
              ucli = CreateFunctionCallUploadInfo (changeLogItem, clientInfo);
            else if (changeLogItem.Type == CLType.BlobUpload || changeLogItem.Type == CLType.BlobDeletion)
              ucli = CreateUploadOrDeleteBlobUploadInfo (changeLogItem, clientInfo);
            // Stores the item's position in changeLogItems so UploadChunk can find the matching
            // VisibleChangeLogItem to update and report.
            ucli.Index = ind;

            // A pending chunk is flushed before a blob upload is added, so the blob item never
            // shares a request with earlier items. On failure the upload stops, as the listener
            // has already been told.
            if (changeLogItem.Type == CLType.BlobUpload && changeLogInfosOfChunk.Count > 0 &&
                !UploadChunk (changeLogItems, refreshPossible, changeLogInfosOfChunk, countShouldBeSent, ref successful, ref countOfSentItems))
              return;

            changeLogInfosOfChunk.Add (ucli);

            // A chunk is sent when it reaches 100 entries, at the last entry of the whole list, or
            // right after a blob upload is added, so a blob upload always travels alone. Example:
            // 250 ordinary items, all marked for upload, go out as requests of 100, 100 and 50.
            if (changeLogInfosOfChunk.Count >= STATUS_DOWNLOAD_CHUNK_SIZE || ind == changeLogItems.Count - 1 || changeLogItem.Type == CLType.BlobUpload)
            {
              bool uploadSuccessful = UploadChunk (changeLogItems, refreshPossible, changeLogInfosOfChunk, countShouldBeSent, ref successful, ref countOfSentItems);
              if (!uploadSuccessful)
                return;
            }
          }
        }

        // Sends what remains when the last entries of the list were not marked for upload, so the
        // flush inside the loop never fired for them.
        if (changeLogInfosOfChunk.Count > 0 &&
            !UploadChunk (changeLogItems, refreshPossible, changeLogInfosOfChunk, countShouldBeSent, ref successful, ref countOfSentItems))
          return;

        // successful is true only if at least one chunk reached the server, and it stays false
        // when nothing was marked for upload.
        OnUploadFinished (successful, refreshPossible);
      }
      catch (Exception ex)
      {
        // Catches any exception not handled inside UploadChunk, such as one raised while building
        // upload info, and reports it as an unknown failure.
        Trace.LogError (ex);
        OnUploadFailedUnknown (ex);
      }
      finally
      {
        // Runs on every exit, including the early returns after a failed chunk.
        MNPlatform.Inst.SetUserIdleDetectionMode (true);
      }
    }

    /// <summary>
    /// Returns false after reporting the failure against the chunk's first item, and the caller
    /// then stops the upload. In that case the chunk list is not cleared. On success each item gets
    /// its uploaded status, the running count grows, and progress is reported for the chunk's last
    /// item. Example: with count 250, the second chunk yields index 199 and the message "200 /
    /// 250".
    /// </summary>
    private bool UploadChunk (System.Collections.Generic.IList<VisibleChangeLogItem> changeLogItems, bool refreshPossible, 
      System.Collections.Generic.List<UploadChangeLogInfo> changeLogInfosOfChunk, int count, ref bool somethingUploaded, ref int countOfSentItems)
    {
      try
      {
        _Cancellation.CallSoap (() => SessionManager.Instance.SOAPCaller.UploadChangeLogsToAdmin (changeLogInfosOfChunk));
        _Cancellation.Check ();
        // Set only after both the request and the cancellation check succeed.
        somethingUploaded = true;
      }
      catch (Exception ex)
      {
        OnUploadFailed (changeLogItems[changeLogInfosOfChunk.First ().Index], ex, refreshPossible);
        return false;
      }

      foreach (UploadChangeLogInfo ucli in changeLogInfosOfChunk)
      {
        var changeLogItem = changeLogItems[ucli.Index];
        ModifyChangeLogState (changeLogItem, GetUploadedStatus (changeLogItem.Status));
      }
      countOfSentItems += changeLogInfosOfChunk.Count;
      OnProgress (_ProgressView, changeLogItems[changeLogInfosOfChunk.Last ().Index], countOfSentItems - 1, count);
      // Emptied so the caller can reuse the same list for the next chunk.
      changeLogInfosOfChunk.Clear ();
      return true;
    }

    /// <summary>
    /// Runs through BeginInvoke, and any exception thrown by the listener is logged instead of
    /// being passed on. For the last item (index == count - 1) the progress text is left unchanged,
    /// but the listener is still called.
    /// </summary>
    private void OnProgress (IProgressView progressView, VisibleChangeLogItem changeLogItem, int index, int count)
    {
      BeginInvoke (() =>
        {
          try
          {
            bool lastChangelogItem = index == count - 1;
            if (!lastChangelogItem)
              progressView.ProgressMessage = string.Format ("{0}\n{1} / {2}", Strings.OFFLINE_UPLOAD_MESSAGE_PROGRESS, index + 1, count);
            _UploadListener.OnUploadProgress (changeLogItem, index, count);
          }
          catch (Exception ex)
          {
            Trace.LogError (ex);
          }
        });
    }

    /// <summary>
    /// Queues the unknown-failure callback through BeginInvoke, using the exception that
    /// ThreadUpload caught.
    /// </summary>
    private void OnUploadFailedUnknown (Exception ex)
    {
      BeginInvoke (() => _UploadListener.OnUploadFailedUnknown (ex));
    }

    /// <summary>
    /// Queues a per-item failure callback through BeginInvoke, carrying the first item of the
    /// failed chunk.
    /// </summary>
    private void OnUploadFailed (VisibleChangeLogItem changeLogItem, Exception ex, bool refreshPossible)
    {
      BeginInvoke (() => _UploadListener.OnUploadFailed (changeLogItem, ex, refreshPossible));
    }

    /// <summary>
    /// Queues the completion callback through BeginInvoke. It reports whether any chunk was sent.
    /// </summary>
    private void OnUploadFinished (bool somethingUploaded, bool refreshPossible)
    {
      BeginInvoke (() => _UploadListener.OnUploadFinished (somethingUploaded, refreshPossible));
    }

    /// <summary>
    /// Completion callback for the background upload. It takes no action, because ThreadUpload
    /// already reports every outcome to the listener.
    /// </summary>
    private void OnThreadFinished (Exception ex)
    {
    }

    /// <summary>
    /// Parent info is built only when the item's ParentHierarchy has a ParentHierarchy of its own.
    /// The parent key comes from the item first. If that key is null and the parent is an offline
    /// card, the parent card is loaded by page name and card id to read its key. If the card is not
    /// found, the error is logged and the key stays null.
    /// </summary>
    private UploadChangeLogInfo CreateCreationUploadInfo (VisibleChangeLogItem changeLogItem, ClientInfo clientInfo)
    {
      ParentInfo parentInfo = null;
      if (changeLogItem.ParentHierarchy != null && changeLogItem.ParentHierarchy.ParentHierarchy != null)
      {
        parentInfo = new ParentInfo (changeLogItem.ParentHierarchy.ParentHierarchy);
        parentInfo.UnifiedCardId.Key = changeLogItem.ParentCardKey;
        // If it is null, then we have to try to download the Key to the parent card
        if (parentInfo.UnifiedCardId.Key == null && parentInfo.UnifiedCardId.IsOffline)
        {
          try
          {
            Card.Card parentCard = new CardDownloader ().Load (
              new CardLoadParam (parentInfo.UnifiedCardId.PageName, parentInfo.UnifiedCardId.CardId)).Current.Card;
            parentInfo.UnifiedCardId.Key = parentCard.Key;
          }
          catch (CardNotFoundException ex)
          {
            Trace.LogError (ex);
          }
        }
      }

      return new CardCreator ().CreateUploadInfo (clientInfo, changeLogItem, 
        GetUploadedStatus (changeLogItem.Status), parentInfo);
    }

    /// <summary>
    /// Update items are resolved to a card key through GetKey and mapped to their uploaded status.
    /// </summary>
    private UploadChangeLogInfo CreateUpdateUploadInfo (VisibleChangeLogItem changeLogItem, ClientInfo clientInfo)
    {
      return new CardUpdater ().CreateUploadInfo (clientInfo, changeLogItem, GetKey (changeLogItem),
       GetUploadedStatus (changeLogItem.Status));
    }

    /// <summary>
    /// Deletion items use the same key and status resolution as updates.
    /// </summary>
    private UploadChangeLogInfo CreateDeletionUploadInfo (VisibleChangeLogItem changeLogItem, ClientInfo clientInfo)
    {
      return new CardDeleter ().CreateUploadInfo (clientInfo, changeLogItem, GetKey (changeLogItem),
        GetUploadedStatus (changeLogItem.Status));
    }

    /// <summary>
    /// Function calls, OnOpen and OnClose items also send the item's modified values as function
    /// parameters.
    /// </summary>
    private UploadChangeLogInfo CreateFunctionCallUploadInfo (VisibleChangeLogItem changeLogItem, ClientInfo clientInfo)
    {
      return new FunctionExecuter ().CreateFunctionUploadInfo (clientInfo, changeLogItem, GetKey (changeLogItem),
        GetUploadedStatus (changeLogItem.Status), changeLogItem.ModifiedValues);
    }

    /// <summary>
    /// The field comes from the first modified value, so an item with no modified values throws
    /// here. For an upload, the local file is found by change log id and the server file name comes
    /// from CacheableFileDownloader, falling back to the local file's name when that yields null.
    /// For a deletion, both path and name stay null.
    /// </summary>
    private UploadChangeLogInfo CreateUploadOrDeleteBlobUploadInfo (VisibleChangeLogItem changeLogItem, ClientInfo clientInfo)
    {
      bool blobDeletion = changeLogItem.Type == CLType.BlobDeletion;
      Page page = SessionManager.Instance.Configuration.GetPageByName (changeLogItem.PageName);
      ChangeLogModifiedValue modifiedValue = changeLogItem.ModifiedValues[0];
      Field field = page.GetFieldByName (modifiedValue.FieldName);
      string localFilePath = null;
      string fileNameOnServer = null;
      if (!blobDeletion)
      {
        localFilePath = _OfflineFileHelper.GetFilePath (changeLogItem.Id);
        SessionManager.Instance.CacheableFileDownloader.GetFilePathAndName ((Card.Card)null, page, 
          changeLogItem.CardId, field, out fileNameOnServer);
        if (fileNameOnServer == null)
          fileNameOnServer = MNPlatform.Inst.SystemFileHelper.GetFileName (localFilePath);
      }
      return new FunctionExecuter ().CreateUploadOrDeleteBlobUploadInfo (clientInfo, changeLogItem, GetKey (changeLogItem), GetUploadedStatus (
        changeLogItem.Status), field, blobDeletion, localFilePath, fileNameOnServer);
    }

    /// <summary>
    /// If the card cannot be found, the error is logged and the stored CardKey is returned as it
    /// stands, possibly null or empty.
    /// </summary>
    private static string GetKey (VisibleChangeLogItem changeLogItem)
    {
      try
      {
        // First change log for the record, we download the card record by cardId
        if (!string.IsNullOrEmpty (changeLogItem.CardKey))
          return changeLogItem.CardKey;
        else
          return new CardDownloader ().Load (
           new CardLoadParam (changeLogItem.PageName, changeLogItem.CardId)).Current.Card.Key;
      }
      catch (CardNotFoundException ex)
      {
        Trace.LogError (ex);
        return changeLogItem.CardKey;
      }
    }

    /// <summary>
    /// Exceptions are returned inside the result instead of thrown, so OnRefreshStatusFinished
    /// receives them. RefreshNeeded stays false whenever RefreshStatusesSync throws.
    /// </summary>
    private RefreshResult ThreadRefreshStatuses (IProgressView progressView, System.Collections.Generic.IList<VisibleChangeLogItem> changeLogItems)
    {
      progressView.ProgressMessage = Strings.OFFLINE_STATUS_REFRESH_PROGRESS_MESSAGE;
      bool refreshNeeded = false;
      try
      {
        refreshNeeded = RefreshStatusesSync (changeLogItems);
        return new RefreshResult { RefreshNeeded = refreshNeeded };
      }
      catch (Exception ex)
      {
        Trace.LogError (ex);
        return new RefreshResult { RefreshNeeded = refreshNeeded, Exception = ex };
      }
    }

    /// <summary>
    /// Returns true when any uploaded item's status, error, card key or parent key changed. It
    /// returns false at once when no item is uploaded, which also guarantees a non-empty list for
    /// the Min call in the filter builder.
    /// </summary>
    public bool RefreshStatusesSync (System.Collections.Generic.IList<VisibleChangeLogItem> changeLogItems)
    {
      var logsToRefresh = changeLogItems.Where (cli => cli.IsUploaded).ToList();
      if (logsToRefresh.Count () == 0)
        return false; // For simpler code in call we return false here.
      
      Trace.LogDebug ("OfflineChangeUploader::RefreshStatusesSync started");

      // We need to download all of the possible candidates (uploaded, error, not synchronized)
      var filters = CreateDownloadChangeLogItemStatusesFilter (changeLogItems);
      
      // We have to get the non-uploaded change logs for the isClosed modification in the OfflineFormMapper
      // In OfflineFormMapper the call IsCardClosed on a closable card has to download the current closed field value, otherwise offline closing never works
      var nonUploadedChangeLogs = new ChangeLogItemLoader ().LoadChangeLogItems (UploadNeededType.NotUploadNeeded);
      
      // Combines the passed items with the non-uploaded ones so that RevertConnectedChangeLogItems
      // can see every related change log.
      var changeLogsToCheckConnectedStatus = changeLogItems.Union (nonUploadedChangeLogs);
      
      // Caches loaded cards by UnifiedCardId across all pages. A null entry records a card that
      // was not found, so the load is not repeated.
      var cardsToModify = new System.Collections.Generic.Dictionary<UnifiedCardId, Card.Card> ();
      // Maps a key without its version to the card id and full key that will be spread in a later
      // phase. A later entry for the same unversioned key overwrites an earlier one.
      var cardKeysToSpread = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.KeyValuePair<UnifiedCardId, string>> ();
      var changeLogsToModify = new System.Collections.Generic.List<ChangeLogItem> ();

      // Shared across all UpdateKeysToCard calls in this refresh.
      var standaloneHeaderFilterFields = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, bool>> ();
      
      bool somethingChanged = false;
      // Collects the latest server modification time seen. It stays at MinValue when no status
      // carries a time.
      DateTime maxLastModTime = DateTime.MinValue;
      string bookmarkKey = null;
      int chunkNum = 0;
      // Each pass processes one page of statuses. The loop ends on an empty page or when the page
      // was shorter than the chunk size and left a null bookmark.
      while (true)
      {
        chunkNum++;
        var changeLogItemStatuses = DownloadChangeLogItemStatuses (filters, ref bookmarkKey);
        Trace.LogDebug ("OfflineChangeUploader::RefreshStatusesSync processing chunk " + chunkNum + " started");
        
        if (changeLogItemStatuses.Count () == 0)
          break;
        
        bool somethingChangedInChangeLog = false;
        foreach (var changeLogItem in logsToRefresh)
        {
          // Matching needs both Id and CreationTime. Server entries without a local uploaded
          // counterpart are ignored.
          var changeLogItemStatus = changeLogItemStatuses.FirstOrDefault (st => st.Id == changeLogItem.Id && st.CreationTime == changeLogItem.CreationTime);
          if (changeLogItemStatus != null)
          {
            // Reset for each matched item so that the change flag reflects that item alone.
            somethingChangedInChangeLog = false;
            bool isOwnedByOthers = false;
            // The following fields can change: Status,ErrorType,ErrorText. The change can affect all change logs of the card
            if (changeLogItem.Status != changeLogItemStatus.Status)
            {
              somethingChangedInChangeLog = true;
              // A status of SynchDismissedServer sets isOwnedByOthers, which drives the
              // revert-and-delete step for creations.
              if (changeLogItemStatus.Status == CLStatus.SynchDismissedServer)
                isOwnedByOthers = true;
              changeLogItem.Status = changeLogItemStatus.Status;
            }
            // Error text is compared only for error and warning statuses. ErrorType is copied only
            // when the text differs.
            if (changeLogItemStatus.Status == CLStatus.SynchErrorServer ||
                changeLogItemStatus.Status == CLStatus.SynchWarningServer)
            {
              if (changeLogItem.ErrorText != changeLogItemStatus.ErrorText)
              {
                somethingChangedInChangeLog = true;
                changeLogItem.ErrorText = changeLogItemStatus.ErrorText;
                changeLogItem.ErrorType = changeLogItemStatus.ErrorType;
              }
            }

            var unifiedId = new UnifiedCardId (changeLogItem);
            Card.Card cardOfChangeLog = null;
            bool cardIsInCache = cardsToModify.TryGetValue (unifiedId, out cardOfChangeLog);
            if (!cardIsInCache)
            {
              try
              {
                cardOfChangeLog = new CardDownloader ().Load (
                  new CardLoadParam (changeLogItem.PageName, changeLogItem.CardId)).Current.Card;
                cardsToModify [unifiedId] = cardOfChangeLog;
              }
              catch (CardNotFoundException ex)
              {
                Trace.LogError(ex);
                
                // If it is a card which is not existing on the server, we put in the cache with null
                cardsToModify [unifiedId] = null;
              }
            }

            // Mark the card for delete if the upload failed with owned by others
            if (isOwnedByOthers && changeLogItem.Type == CLType.Creation)
            {
              // A dismissed creation reverts every connected change log, and each card returned by
              // the revert is marked for deletion in the local database.
              var cardsToMarkForDelete = OfflineChangeSynchronizer.RevertConnectedChangeLogItems (changeLogsToCheckConnectedStatus, changeLogItem);
              foreach (UnifiedCardId cardIdToMarkForDelete in cardsToMarkForDelete)
                SessionManager.Instance.DatabaseManager.MarkCardForDelete (
                  SessionManager.Instance.Configuration.GetPageByName (cardIdToMarkForDelete.PageName), cardIdToMarkForDelete.CardId);
            }

            // The cached card's key takes precedence over the item's stored key. null and empty
            // are treated as equal, so null versus "" is not counted as a change.
            string oldKey = cardOfChangeLog == null ? changeLogItem.CardKey : cardOfChangeLog.Key;
            if ((oldKey ?? string.Empty) != (changeLogItemStatus.CardKey ?? string.Empty))
            {
              somethingChangedInChangeLog = true;
              // Change the card key accordingly
              if (!string.IsNullOrEmpty(changeLogItemStatus.CardKey))
              {
                try
                {
                  if (cardOfChangeLog != null)
                  {
                    var pageOfForm = SessionManager.Instance.Configuration.GetPageByName (changeLogItem.PageName);
                    // Modify standalone header + detail changelog only in case of creation
                    if (changeLogItem.Type == CLType.Creation)
                    {
                      // For creations, the card's filters take their values from the server's
                      // modified values. If any filter field is missing from those values, the
                      // card is downloaded by its new key and the downloaded card's filters are
                      // used instead.
                      var standaloneHeaderFilters = cardOfChangeLog.GetFilters();
                      bool valuesParsed = true;
                      foreach (var cardFilter in standaloneHeaderFilters)
                      {
                        var mod = changeLogItemStatus.ModifiedValues.Where(mv => mv.FieldName == cardFilter.Field.Name).FirstOrDefault();
                        if (mod == null)
                        {
                          valuesParsed = false;
                          break;
                        }
                        cardFilter.FieldValue.SetReal (mod.NewValue, false);
                      }

                      if (!valuesParsed)
                      {
                        var cardOfChangeLogFromServer = DownloadCardByKey (pageOfForm, changeLogItemStatus.CardKey);
                        SessionManager.Instance.DatabaseManager.UpdateKeysToCard (pageOfForm, changeLogItem.CardId, changeLogItemStatus.CardKey, oldKey,
                          cardOfChangeLogFromServer.GetFilters(), SessionManager.Instance.Configuration.Pages, standaloneHeaderFilterFields);
                      }
                      else
                        SessionManager.Instance.DatabaseManager.UpdateKeysToCard (pageOfForm, changeLogItem.CardId, changeLogItemStatus.CardKey, oldKey,
                          standaloneHeaderFilters, SessionManager.Instance.Configuration.Pages, standaloneHeaderFilterFields);
                    }
                  }

                  // This set should be under the standalone header filter update equation because of the same cardOfChangeLog reference
                  if (cardOfChangeLog != null)
                    cardOfChangeLog.ReplaceKey (changeLogItemStatus.CardKey);

                  // Keys are compared without their version part. If the old key was waiting to be
                  // spread under a different unversioned key, it is spread at once and removed
                  // before the new key is registered.
                  string keyWithoutVersion = Card.Card.RemoveVersionFromKey (changeLogItemStatus.CardKey);
                  if (!string.IsNullOrEmpty (oldKey))
                  {
                    string oldKeyWithoutVersion = Card.Card.RemoveVersionFromKey (oldKey);
                    // In case of CLType.BlobUpload in standalone header case, the oldKey can be equal with the  new key
                    if (oldKeyWithoutVersion != keyWithoutVersion)
                    {
                      if (cardKeysToSpread.ContainsKey (oldKeyWithoutVersion))
                      {
                        var cardIdAndKeyPair = cardKeysToSpread[oldKeyWithoutVersion];
                        SpreadCardKeyToCardsAndChangeLogItems (cardIdAndKeyPair.Key, cardIdAndKeyPair.Value, oldKeyWithoutVersion, changeLogItems);
                        cardKeysToSpread.Remove (oldKeyWithoutVersion);
                      }
                    }
                  }
                  cardKeysToSpread[keyWithoutVersion] = new System.Collections.Generic.KeyValuePair<UnifiedCardId, string> (unifiedId, changeLogItemStatus.CardKey);
                }
                catch (CardNotFoundException)
                {
                }
              }
            }
            // A parent key change registers the new parent key for spreading. The card id is kept
            // only when the old entry had the same unversioned key; otherwise it is null, and only
            // change logs receive the key.
            if (!string.IsNullOrEmpty(changeLogItem.ParentCardKey) && !string.IsNullOrEmpty(changeLogItemStatus.ParentCardKey)
              && changeLogItem.ParentCardKey != changeLogItemStatus.ParentCardKey)
            {
              somethingChangedInChangeLog = true;
              string keyWithoutVersion = Card.Card.RemoveVersionFromKey (changeLogItemStatus.ParentCardKey);
              string oldKeyWithoutVersion = Card.Card.RemoveVersionFromKey (changeLogItem.ParentCardKey);
              System.Collections.Generic.KeyValuePair<UnifiedCardId, string> cardIdAndKeyPair = default(System.Collections.Generic.KeyValuePair<UnifiedCardId, string>);
              bool oldKeyInCardKeysToSpread = cardKeysToSpread.TryGetValue (oldKeyWithoutVersion, out cardIdAndKeyPair);
              if (oldKeyWithoutVersion != keyWithoutVersion)
              {
                if (oldKeyInCardKeysToSpread)
                {
                  SpreadCardKeyToCardsAndChangeLogItems (cardIdAndKeyPair.Key, cardIdAndKeyPair.Value, oldKeyWithoutVersion, changeLogItems);
                  cardKeysToSpread.Remove (oldKeyWithoutVersion);
                  oldKeyInCardKeysToSpread = false;
                }
              }
              cardKeysToSpread[keyWithoutVersion] = new System.Collections.Generic.KeyValuePair<UnifiedCardId, string>(oldKeyInCardKeysToSpread ?
                cardIdAndKeyPair.Key : null, changeLogItemStatus.ParentCardKey);
            }
            // Only the id, status, error and card key are recorded, and they are written in
            // batches after the loop.
            if (somethingChangedInChangeLog)
            {
              somethingChanged = true;
              changeLogsToModify.Add (new ChangeLogItem {
                Id = changeLogItemStatus.Id, Status = changeLogItemStatus.Status, ErrorType = changeLogItemStatus.ErrorType,
                ErrorText = changeLogItemStatus.ErrorText, CardKey = changeLogItemStatus.CardKey
              });
            }

            // Here LastModifiedTime should not be null, but lets be safe and check if it has value, or we can check it
            // if it has lower then minvalue
            if (changeLogItemStatus.LastModifiedTime != null && changeLogItemStatus.LastModifiedTime > maxLastModTime)
              maxLastModTime = changeLogItemStatus.LastModifiedTime.Value;

            // Non-blob items take over the server's modified values. Differing local values are
            // updated, and values missing locally are inserted with IsUploadNeeded false. The
            // insert call receives the local value count from before the insertion.
            if (changeLogItem.Type != CLType.BlobUpload)
            {
              var modifiedValuesToInsert = new List<ChangeLogModifiedValue> ();
              var modifiedValuesToUpdate = new List<ChangeLogModifiedValue> ();
              foreach (ChangeLogModifiedValueUploaded modValueServer in changeLogItemStatus.ModifiedValues)
              {
                var modValueLocal = changeLogItem.ModifiedValues.Where (clmv => clmv.FieldName == modValueServer.FieldName).FirstOrDefault();
                string newRealValue = modValueServer.NewValue;
                string newVisibleValue = modValueServer.NewVisibleValue;
                if (modValueLocal != null)
                {
                  if (modValueLocal.NewValue != newRealValue)
                  {
                    modValueLocal.NewValue = newRealValue;
                    modValueLocal.NewVisibleValue = newVisibleValue;
                    modifiedValuesToUpdate.Add (modValueLocal);
                  }
                }
                else
                {
                  modifiedValuesToInsert.Add (new ChangeLogModifiedValue {
                    ChangeLogItemId = changeLogItem.Id,
                    FieldName = modValueServer.FieldName,
                    FieldCaption = modValueServer.FieldCaption,
                    NewValue = newRealValue,
                    NewVisibleValue = newVisibleValue,
                    IsUploadNeeded = false
                  });
                }
              }

              SessionManager.Instance.DatabaseManager.InsertChangeLogModifiedValues (changeLogItem.Id, modifiedValuesToInsert,
                changeLogItem.ModifiedValues.Count ());
              SessionManager.Instance.DatabaseManager.UpdateChangeLogModifiedValues (changeLogItem.Id, modifiedValuesToUpdate);
            }
          }
        }

        Trace.LogDebug ("OfflineChangeUploader::RefreshStatusesSync processing chunk " + chunkNum + " finished");
        
        if (bookmarkKey == null)
          break;
      }

      // Pending keys are spread in transactions of up to 10 entries. Example: 23 entries produce
      // transactions of 10, 10 and 3.
      int CHUNK_SIZE = 10;
      for (int i = 0; i < cardKeysToSpread.Count (); i += CHUNK_SIZE)
      {
        SessionManager.Instance.DatabaseManager.RunInTransaction (() =>
        {
          for (int j = i; j < i + CHUNK_SIZE && j < cardKeysToSpread.Count (); j++)
          {
            var cardKeyToSpread = cardKeysToSpread.ToList () [j];
            SpreadCardKeyToCardsAndChangeLogItems (cardKeyToSpread.Value.Key, cardKeyToSpread.Value.Value, cardKeyToSpread.Key, changeLogItems);
          }
        });
      }
      // Change log state writes are grouped into transactions of up to 100 entries.
      CHUNK_SIZE = STATUS_DOWNLOAD_CHUNK_SIZE;
      for (int i = 0; i < changeLogsToModify.Count (); i += CHUNK_SIZE)
      {
        SessionManager.Instance.DatabaseManager.RunInTransaction (() =>
        {
          for (int j = i; j < i + CHUNK_SIZE && j < changeLogsToModify.Count (); j++)
          {
            var changeLogToModify = changeLogsToModify [j];
            SessionManager.Instance.DatabaseManager.ModifyChangeLogState (changeLogToModify.Id, changeLogToModify.Status, 
              changeLogToModify.ErrorType, changeLogToModify.ErrorText, changeLogToModify.CardKey);
          }
        });
      }

      // The largest server modification time seen is saved for the next refresh filter. When no
      // time was seen, ServerTime is saved only if no value is stored yet.
      string lastChangeLogModified = SessionManager.Instance.SettingsByLogin.LoadSetting ("ChangeLogLastModified");
      string valueForSave = null;
      if (maxLastModTime == DateTime.MinValue)
      {
        // This is case of all change logs were in state of dismissed - deleted on the server
        if (string.IsNullOrEmpty (lastChangeLogModified))
          valueForSave = SessionManager.Instance.DatabaseManager.LoadSetting ("ServerTime");
      }
      else
        valueForSave = DateTimeFieldValue.DateToRealValue (maxLastModTime);
      if (!string.IsNullOrEmpty (valueForSave))
        SessionManager.Instance.SettingsByLogin.SaveSetting ("ChangeLogLastModified", valueForSave);

      Trace.LogDebug ("OfflineChangeUploader::RefreshStatusesSync finished");
      return somethingChanged;
    }

    /// <summary>
    /// The card's own key is updated only when its id is known. The key is then spread to change
    /// logs whose local status is SynchError, SynchWarning or NotSynchronized.
    /// </summary>
    private void SpreadCardKeyToCardsAndChangeLogItems (UnifiedCardId cardIdFull, string key, string keyWithoutVersion, 
      System.Collections.Generic.IList<VisibleChangeLogItem> changeLogItems)
    {
      if (cardIdFull != null)
      {
        var page = SessionManager.Instance.Configuration.GetPageByName (cardIdFull.PageName);
        SessionManager.Instance.DatabaseManager.UpdateKeyToCard (page, cardIdFull.CardId, 
          key, keyWithoutVersion, SessionManager.Instance.Configuration.Pages);
      }
      SpreadCardKeyToChangeLogs (cardIdFull, keyWithoutVersion, key, changeLogItems, new System.Collections.Generic.List<CLStatus> () {
        CLStatus.SynchError, CLStatus.SynchWarning, CLStatus.NotSynchronized
      });
    }

    /// <summary>
    /// Requests one page of up to 100 statuses starting after bookmarkKey. A full page sets the
    /// bookmark to the last item's key, and a shorter page sets it to null. Example: 100 items lead
    /// to another request, while 40 items end the loop.
    /// </summary>
    private static System.Collections.Generic.IList<ChangeLogItemUploaded> DownloadChangeLogItemStatuses (System.Collections.Generic.List<FilterCriteriaCommon> filters, 
      ref string bookmarkKey)
    {
      System.Collections.Generic.IList<ChangeLogItemUploaded> changeLogItems;
      using (var stream = SessionManager.Instance.SOAPCaller.GetChangeLogItems (filters, STATUS_DOWNLOAD_CHUNK_SIZE, bookmarkKey))
        changeLogItems = ChangeLogItemParser.ParseStatuses (stream);

      if (changeLogItems.Count() >= STATUS_DOWNLOAD_CHUNK_SIZE)
        bookmarkKey = changeLogItems.Last ().Key;
      else
        bookmarkKey = null;
      
      return changeLogItems;
    }

    /// <summary>
    /// Restricts the download to this device, to items modified after the stored time (when one is
    /// stored), to header lines, and to creation times at or after the earliest one in the list.
    /// </summary>
    private static System.Collections.Generic.List<FilterCriteriaCommon> CreateDownloadChangeLogItemStatusesFilter (System.Collections.Generic.IList<VisibleChangeLogItem> changeLogItems)
    {
      ClientInfo clientInfo = CreateClientInfo ();
      var filters = new System.Collections.Generic.List<FilterCriteriaCommon> ();
      // The device id is wrapped in single quotes inside the filter value.
      filters.Add (new FilterCriteriaCommon ("Device_ID", String.Format ("'{0}'", clientInfo.DeviceId)));

      // Filter on change logs modified time
      string lastChangeLogModified = SessionManager.Instance.SettingsByLogin.LoadSetting ("ChangeLogLastModified");
      if (!string.IsNullOrEmpty (lastChangeLogModified))
        filters.Add (new FilterCriteriaCommon ("Last_Modified_DateTime", 
          ">" + DateTimeFieldValue.RealValueToServerFilter (lastChangeLogModified)));

      // Needed to be able to distinct a CLStatus.SynchronizedClientfor a Creation type of change log from the corresponding CLStatus.SynchronizedClientfor a Update type
      // In this case we can't tell for sure what changelogtype we are dealing with
      filters.Add (new FilterCriteriaCommon ("Line_No", "0"));

      // We have to download change logs with <= the minimum value of the local change log time. We might got additional records, from which some of the
      // local items do not have corrsponding downloaded on, but that is not a problem, not found downloaded items are simply skipped.
      // This approach is needed because of a synchronization order failure issue:
      //  - creation
      //  - update
      //  - creation for another card
      // It might be uploaded so (eg. if the creation of the second card is failed), that at the first upload synchronize of the two creation only the first one´s status is downloaded. Because later we upload a change in betwenn the two creations.
      // And in that case the LastModifiedTime of the downloaded one is higher, but there will be an update log with the corrsponding card created later, so it is needed to be involved also
      DateTime minCreationTime = changeLogItems.Min (cli => cli.CreationTime);
      AddCreationTimeFilter (minCreationTime, FilterSearchType.GreaterOrEqual, filters);
      return filters;
    }

    /// <summary>
    /// Identifies a single item by device, exact creation time and entry id. When modified values
    /// are not wanted, only the header line (Line_No 0) is requested. The filters are built inside
    /// the call passed to _Cancellation.
    /// </summary>
    private ChangeLogItemUploaded DownloadChangeLogItem (ChangeLogItem changeLogItem, bool modifiedValuesAlso)
    {
      ClientInfo clientInfo = CreateClientInfo ();

      using (System.IO.StreamReader streamReader =
        _Cancellation.CallSoap (() => {
        var filters = new System.Collections.Generic.List<FilterCriteriaCommon> ();
        
        filters.Add (new FilterCriteriaCommon ("Device_ID", String.Format ("'{0}'", clientInfo.DeviceId)));
        AddCreationTimeFilter (changeLogItem.CreationTime, FilterSearchType.Equal, filters);
        filters.Add (new FilterCriteriaCommon ("Entry_ID", changeLogItem.Id.ToString ()));
        if (!modifiedValuesAlso)
          filters.Add (new FilterCriteriaCommon ("Line_No", "0"));

          return SessionManager.Instance.SOAPCaller.GetChangeLogItems (filters, STATUS_DOWNLOAD_CHUNK_SIZE, null);
        }))
      {
        return ChangeLogItemParser.Parse (streamReader);
      }
    }

    /// <summary>
    /// Adds a Created_DateTime2 filter whose value comes from DataDownloader.GetServerFilter, using
    /// the given comparison type.
    /// </summary>
    private static void AddCreationTimeFilter (System.DateTime time, FilterSearchType filterType, 
      System.Collections.Generic.List<FilterCriteriaCommon> filters)
    {
      filters.Add (new FilterCriteriaCommon ("Created_DateTime2", DataDownloader.GetServerFilter (false, false, false, FieldType.DateTime, 
        new DateTimeFieldValue (time), filterType, true, false, true)));
    }

    /// <summary>
    /// Passes the exception stored in the result to the listener, not the ex parameter.
    /// </summary>
    private void OnRefreshStatusFinished (Exception ex, RefreshResult res)
    {
      _UploadListener.OnStatusRefreshFinished (res.Exception, res.RefreshNeeded);
    }

    /// <summary>
    /// A missing check-out or check-in item is sent as a null id and a null creation time.
    /// </summary>
    public void CheckoutChangeLogItem (ChangeLogItem checkOutChangeLog, ChangeLogItem checkInChangeLog)
    {
      ClientInfo clientInfo = CreateClientInfo ();
      _Cancellation.CallSoap (() => SessionManager.Instance.SOAPCaller.CheckoutChangeLogItem (clientInfo.DeviceId, 
        checkOutChangeLog == null ? (int?)null : checkOutChangeLog.Id, checkOutChangeLog == null ? (DateTime?)null : checkOutChangeLog.CreationTime, 
        checkInChangeLog == null ? (int?)null : checkInChangeLog.Id, checkInChangeLog == null ? (DateTime?)null : checkInChangeLog.CreationTime));
    }

    /// <summary>
    /// Built fresh on each call from the device id and the query id stored in the database
    /// settings.
    /// </summary>
    private static ClientInfo CreateClientInfo ()
    {
      var clientInfo = new ClientInfo ();
      clientInfo.DeviceId = DeviceHelper.GetDeviceId ();
      clientInfo.QueryId = SessionManager.Instance.DatabaseManager.LoadSetting(MNPlatform.Inst.PlatformBehavior.SETTINGS_QUERY_ID);
      return clientInfo;
    }

    /// <summary>
    /// Clears the listener.
    /// </summary>
    public void UnregisterListener ()
    {
      _UploadListener = null;
    }

    /// <summary>
    /// Carries the refresh outcome from the worker thread to OnRefreshStatusFinished.
    /// </summary>
    private class RefreshResult
    {
      public Exception Exception { get; set; }
      public bool RefreshNeeded { get; set; }
    }
  }
}
