/*
 * Base for processors that upload offline changes. It holds a progress view, a flag that runs
 * callbacks inline or posts them through MNPlatform, and a cancellation object that server
 * downloads go through. Its helpers write change log status to both the database and the in-memory
 * item, and map an exception to a status, error type and text. They also convert a local status to
 * its Server counterpart once upload has finished. Finally, they propagate a new card key to later
 * change log entries that refer to the same card or parent, either by id or by the old key without
 * its version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Offline;
using AldeLin.Database;
using AldeLin.Card;
using AldeLin.Resources.Strings;
using AldeLin.WebService;
using AldeLin.WebService.Exceptions;
using AldeLin.Utils;

namespace AldeLin.Synchronization
{
    public class OfflineChangeProcessorBase : ICancelable
    {
        protected IProgressView _ProgressView;
        /// <summary>
        /// When true, BeginInvoke and BeginInvokeWithParam run the action immediately on the
        /// calling thread instead of posting it via MNPlatform.Inst.
        /// </summary>
        protected bool _IsSynchronous = false;
        protected OfflineFileHelper _OfflineFileHelper = new OfflineFileHelper();
        /// <summary>
        /// Cancel and DownloadCardByKey use this same object, so cancelling targets the downloads
        /// issued through this instance.
        /// </summary>
        protected BackgroundSyncCancellation _Cancellation = new BackgroundSyncCancellation();

        /// <summary>
        /// Initializes a new instance of the <see cref="OfflineChangeProcessorBase"/> class.
        /// </summary>
        /// <param name="progressView">The progress view.</param>
        /// <param name="isSynchronous">if set to <c>true</c> [is synchronous].</param>
        public OfflineChangeProcessorBase(IProgressView progressView, bool isSynchronous)
        {
            _ProgressView = progressView;
            _IsSynchronous = isSynchronous;
        }

        public void Cancel()
        {
            Trace.LogInfo("OfflineChangeProcessorBase:Cancel: called");
            _Cancellation.Cancel();
        }

        /// <summary>
        /// Modifies the state of the change log.
        /// </summary>
        /// <param name="changeLogItem">The change log item.</param>
        /// <param name="status">The status.</param>
        protected static void ModifyChangeLogState(VisibleChangeLogItem changeLogItem, CLStatus status)
        {
            // Writes to the database first and then to the in-memory item, so the displayed status
            // matches the stored one.
            SessionManager.Instance.DatabaseManager.ModifyChangeLogState(changeLogItem.Id, status);
            changeLogItem.Status = status;
        }

        protected static void ModifyChangeLogState(VisibleChangeLogItem changeLogItem, CLStatus status, CLErrorType errorType, string errorText, string cardKey)
        {
            SessionManager.Instance.DatabaseManager.ModifyChangeLogState(changeLogItem.Id, status, errorType, errorText, cardKey);
            changeLogItem.Status = status;
            changeLogItem.ErrorType = errorType;
            changeLogItem.ErrorText = errorText;
            // Clears the flag SpreadCardKeyToChangeLogs sets for deferred saves, since the card
            // key is written to the database together with this status.
            changeLogItem.DeferredSaveNeeded = false;
        }

        /// <summary>
        /// Handles the error status.
        /// </summary>
        /// <param name="ex">The ex.</param>
        /// <param name="card">The card.</param>
        /// <param name="currentType">Type of the current.</param>
        /// <param name="isUploaded">Indicates whether upload is in progress or it was finished and error accords only to checker page</param>
        /// <param name="status">The status.</param>
        /// <param name="errorType">Type of the error.</param>
        /// <param name="errorText">The error text.</param>
        protected static void HandleErrorStatus(Exception ex, Card.Card card, CLType currentType, bool isUploaded, out CLStatus status, out CLErrorType errorType, out string errorText)
        {
            // Defaults are the exception message, SynchErrorServer when isUploaded is true or
            // SynchError otherwise, and NotSpecified. The branches below override these in order,
            // and only the first match applies.
            errorText = ex.Message;
            status = isUploaded ? CLStatus.SynchErrorServer : CLStatus.SynchError;
            errorType = CLErrorType.NotSpecified;
            if (ex is CardModifiedException)
            {
                // A concurrent modification by another user becomes a warning, whatever isUploaded
                // is.
                status = CLStatus.SynchWarning;
                errorType = CLErrorType.OtherUserHasModified;
            }
            else if (IsDeletedException(ex, card, currentType))
            {
                // Reached only when an online reload confirmed the card is gone. The error status
                // from the defaults is kept, and only the text and type change.
                errorType = CLErrorType.Deleted;
                errorText = Strings.ERROR_CARD_HAS_DELETED_BY_OTHER_USER;
            }
            else if (ex is CardNotFoundException && ex.InnerException != null)
            {
                // A CardNotFoundException that failed the deletion check reports its inner
                // exception's message instead.
                errorText = ex.InnerException.Message;
            }
            else if (ex is CardKeyConstraintException)
            {
                errorText = Strings.ERROR_ITEM_ALREADY_EXISTS_IN_CLIENT_DB;
            }
            else if (ex is InvalidServerOrInstanceException && ((InvalidServerOrInstanceException)ex).IsBadRequest)
            {
                // Only bad-request responses get the too-big-file text, which is appended to the
                // original message.
                errorText = ex.Message + Strings.ERROR_TOO_BIG_FILE;
            }
        }

        private static bool IsDeletedException(Exception ex)
        {
            // The message fragment is configurable per login through UpMessagePartDoesNotExists,
            // with "does not exist." as the default.
            if (ex is CardNotFoundException || ex.Message.Contains(SessionManager.Instance.SettingsByLogin.LoadSetting("UpMessagePartDoesNotExists", "does not exist.")))
                return true;
            return false;
        }

        /// <summary>
        /// Confirms a suspected deletion by reloading the card online with its list page and
        /// filters. Only a CardNotFoundException from that reload returns true. Other reload errors
        /// are logged and give false, as do a null card and Creation entries.
        /// </summary>
        private static bool IsDeletedException(Exception ex, Card.Card card, CLType currentType)
        {
            if (!IsDeletedException(ex))
            {
                return false;
            }
            if (card == null)
            {
                return false;
            }
            if (currentType == CLType.Creation)
            {
                return false;
            }
            try
            {
                new CardDownloader().LoadOrDownload(new CardDownloadParam(card.Page) { ListPage = card.ListPage, Filters = card.GetFilters(), ForceOnline = true });
            }
            catch (CardNotFoundException ex1)
            {
                Trace.LogError(ex1);
                return true;
            }
            catch (System.Exception ex2)
            {
                Trace.LogError(ex2);
            }
            return false;
        }

        /// <summary>
        /// Maps each local status to its Server variant, for example SynchError to
        /// SynchErrorServer. Statuses not listed, including ones that are already Server variants,
        /// are returned unchanged.
        /// </summary>
        protected static CLStatus GetUploadedStatus(CLStatus status)
        {
            switch (status)
            {
                case CLStatus.NotSynchronized:
                    return CLStatus.NotSynchronizedServer;
                case CLStatus.Synchronized:
                    return CLStatus.SynchronizedServer;
                case CLStatus.SynchDismissed:
                    return CLStatus.SynchDismissedServer;
                case CLStatus.SynchError:
                    return CLStatus.SynchErrorServer;
                case CLStatus.SynchWarning:
                    return CLStatus.SynchWarningServer;
            }
            return status;   
        }

        /// <summary>
        /// Begins the invoke.
        /// </summary>
        /// <param name="action">The action.</param>
        protected void BeginInvoke(Action action)
        {
            if (_IsSynchronous)
            {
                action();
            }
            else
            {
                // In asynchronous mode, the action runs on whatever thread MNPlatform.Inst
                // dispatches to.
                MNPlatform.Inst.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Begins the invoke.
        /// </summary>
        /// <param name="action">The action.</param>
        protected void BeginInvokeWithParam(Action<object> action, object param)
        {
            if (_IsSynchronous)
            {
                action(param);
            }
            else
            {
                MNPlatform.Inst.BeginInvokeWithParam(action, param);
            }
        }

        /// <summary>
        /// Downloads the card by key.
        /// </summary>
        /// <param name="page">The page.</param>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        protected Card.Card DownloadCardByKey(Model.Configuration.Page page, string key)
        {
            // The download is wrapped by _Cancellation.CallSoap, the same object that Cancel
            // signals.
            return _Cancellation.CallSoap(() => new CardDownloader().Download(page, key));
        }

        /// <summary>
        /// Walks items from startIndex and, for those whose status is in statuses, replaces CardKey
        /// and ParentCardKey with newKey when they refer to unifiedCardId or start with oldKey
        /// stripped of its version. With deferredSave, items are only flagged DeferredSaveNeeded.
        /// Otherwise, database rows are updated once per kind of match found.
        /// </summary>
        protected void SpreadCardKeyToChangeLogs(UnifiedCardId unifiedCardId, string oldKey, string newKey,
            IList<VisibleChangeLogItem> changeLogItems, IList<CLStatus> statuses, bool deferredSave = false, int startIndex = 0)
        {
            bool updateIfRootCardChanged = false;
            bool updateIfParentCardChanged = false;
            bool updateIfRootCardChangedClient = false;
            bool updateIfParentCardChangedClient = false;
            string oldVersionlessKey = null;
            // With a null or empty oldKey, no prefix matching happens, and only id-based matches
            // change keys.
            if (!string.IsNullOrEmpty(oldKey))
            {
                oldVersionlessKey = Card.Card.RemoveVersionFromKey(oldKey);
            }
            for (int i = startIndex; i < changeLogItems.Count; i++)
            {
                VisibleChangeLogItem currentItem = changeLogItems[i];
                if (statuses.Any(s => s == currentItem.Status))
                {
                    UnifiedCardId currentUnifiedCardId = new UnifiedCardId(currentItem);
                    if (unifiedCardId == currentUnifiedCardId)
                    {
                        currentItem.CardKey = newKey;
                        if (deferredSave)
                        {
                            currentItem.DeferredSaveNeeded = true;
                        }
                        updateIfRootCardChangedClient = true;
                    }
                    else
                    {
                        // Key-prefix matching is tried only for items whose own id did not match.
                        if (currentItem.CardKey != null && oldVersionlessKey != null && currentItem.CardKey.StartsWith(oldVersionlessKey))
                        {
                            currentItem.CardKey = newKey;
                            if (deferredSave)
                            {
                                currentItem.DeferredSaveNeeded = true;
                            }
                            updateIfRootCardChanged = true;
                        }
                    }
                    // Items with a ParentCardId are matched on the parent only by id; only items
                    // without one fall back to prefix matching on ParentCardKey.
                    if (currentItem.ParentCardId != null)
                    {
                        // The parent page is looked up by name and its IsOffline flag is read, so
                        // ParentPageName must name a configured page.
                        UnifiedCardId parentUnifiedCardId = new UnifiedCardId(currentItem, true,
                            SessionManager.Instance.Configuration.GetPageByName(currentItem.ParentPageName).IsOffline);
                        if (unifiedCardId == parentUnifiedCardId)
                        {
                            currentItem.ParentCardKey = newKey;
                            if (deferredSave)
                            {
                                currentItem.DeferredSaveNeeded = true;
                            }
                            updateIfParentCardChangedClient = true;
                        }
                    }
                    else
                    {
                        if (currentItem.ParentCardKey != null && oldVersionlessKey != null && currentItem.ParentCardKey.StartsWith(oldVersionlessKey))
                        {
                            currentItem.ParentCardKey = newKey;
                            if (deferredSave)
                            {
                                currentItem.DeferredSaveNeeded = true;
                            }
                            updateIfParentCardChanged = true;
                        }
                    }
                }
            }
            // The flags collected over the loop trigger at most one database call per kind of
            // match. Each call selects rows by old key or by card id plus statuses, not by the
            // items visited.
            if (!deferredSave)
            {
                if (updateIfRootCardChanged)
                {
                    // The final argument is false for the entry's own key and true for the parent
                    // key, mirroring the flags collected above.
                    SessionManager.Instance.DatabaseManager.SetChangeLogsKey(oldVersionlessKey, newKey, statuses.ToArray(), false);
                }
                if (updateIfParentCardChanged)
                {
                    SessionManager.Instance.DatabaseManager.SetChangeLogsKey(oldVersionlessKey, newKey, statuses.ToArray(), true);
                }
                if (updateIfRootCardChangedClient)
                {
                    SessionManager.Instance.DatabaseManager.SetChangeLogsKey(unifiedCardId.CardId, unifiedCardId.PageName, newKey, statuses.ToArray(), false);
                }
                if (updateIfParentCardChangedClient)
                {
                    SessionManager.Instance.DatabaseManager.SetChangeLogsKey(unifiedCardId.CardId, unifiedCardId.PageName, newKey, statuses.ToArray(), true);
                }
            }
        }
    }
}
