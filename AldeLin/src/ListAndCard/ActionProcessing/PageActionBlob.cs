/*
 * Deletes, downloads and uploads the binary content of a field on an opened card. Each action has
 * an Init step that asks the user or picks a source, and a work step that runs under a progress
 * message. The work steps branch on whether the card's page is offline. Offline pages use the
 * local database, the change log and cached files, while online pages call
 * FunctionExecuter.ExecuteBlob in DEL, EXP or IMP mode. Nothing is shown directly: toast, display,
 * save and stage items are appended to Result.Items, and delete and upload end by refreshing the
 * card.
 */
using System.Collections.Generic;
using AldeLin.Card;
using AldeLin.Card.FieldValues;
using AldeLin.Utils;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.ViewModelController;
using AldeLin.Offline;
using System;
using System.IO;
using System.Linq;
using AldeLin.Database;
using AldeLin.Resources.Strings;
using AldeLin.WebService.Exceptions;
using AldeLin.Favorite;

namespace AldeLin.ListAndCard.ActionProcessing
{
    internal class PageActionBlob : PageActionBase
    {
        public PageActionBlob(PageActionParams actionParams)
            : base(actionParams)
        {
        }

        public PageActionBlob(IList<PageControllerBase> controllers, IProgressView progressView) : base(controllers, progressView)
        {
        }

        #region Deletion

        /// <summary>
        /// Runs deleteAction at once when the caller passes a yes answer or the stored "don't ask"
        /// setting for this page and field is true. Otherwise it shows a question with a checkbox
        /// and runs deleteAction only on yes.
        /// </summary>
        public void DeletionInit(int cardPageIndex, CardItem cardItem, bool? yesAnswered, Action deleteAction)
        {
            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);

            if (yesAnswered.HasValue && yesAnswered.Value)
            {
                deleteAction.Invoke();
                return;
            }

            // The settings key is made from the DeleteBlob id, the card's page and the field, so a
            // stored answer belongs to that combination.
            var rememberId = DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.DeleteBlob, cardPageInfo.Page, cardItem.Field);
            var oldValue = SessionManager.Instance.SettingsByLogin.LoadSettingBool(rememberId);
            if (oldValue)
            {
                deleteAction.Invoke();
                return;
            }

            MNPlatform.Inst.MessageBoxHelper.ShowQuestionWithCheckbox(
                Strings.WARNING_TITLE,
                Strings.DELETE_QUESTION,
                Strings.QUESTION_DIALOG_DONT_ASK,
                false,
                (yes, isChecked) =>
                {
                    // Answering no deletes nothing and stores nothing, even if the checkbox was
                    // ticked.
                    if (!yes)
                    {
                        return;
                    }

                    // The answer is remembered only when the user says yes and ticks the box.
                    if (isChecked)
                    {
                        SessionManager.Instance.SettingsByLogin.SaveSetting(rememberId, true);
                    }

                    deleteAction.Invoke();
                });
        }

        /// <summary>
        /// Offline cards first drop a pending change log entry for this field, then delete the blob
        /// in the local database. Online cards confirm the online call and run the DEL blob
        /// function. HandleError always throws, so the result items and the refresh below run only
        /// when no exception occurred.
        /// </summary>
        public void Delete(int cardPageIndex, CardItem cardItem, string caption)
        {
            _ProgressView.ProgressMessage = Strings.CALL_BLOB_FUNCTION_DELETION_IN_PROGRESS;

            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);

            try
            {
                if (cardPageInfo.Card.Page.IsOffline)
                {
                    // Clears an earlier, not yet uploaded change log entry for this field;
                    // DeleteOldOfflineBlobChangeLogItem decides which entry is removed.
                    DeleteOldOfflineBlobChangeLogItem(cardPageInfo.Card, cardItem);

                    SessionManager.Instance.DatabaseManager.DeleteBlob(cardPageInfo.Card.Page,
                                                                       cardItem.Field,
                                                                       caption,
                                                                       cardPageInfo.Card.OfflineCardId,
                                                                       cardPageInfo.HierarchyItem,
                                                                       cardPageInfo.Card.Key);
                }
                else
                {
                    CheckOnlineCall(DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallDeleteBlob, cardPageInfo.Page, cardItem.Field));

                    var functionExecuter = new FunctionExecuter();
                    functionExecuter.ExecuteBlob(cardPageInfo.Card.Page.Name,
                        cardItem.Field,
                        cardPageInfo.Card.Key,
                        FunctionExecuter.BlobFunctionMode.DEL,
                        null,
                        null,
                        null);
                }
            }
            catch (Exception ex)
            {
                HandleError(ex, FunctionExecuter.BlobFunctionMode.DEL);
            }

            Result.Items.Add(new DeletedFileResultItem(cardPageInfo, cardItem.Field));
            // The toast text is the localized message followed directly by the item caption, with
            // no separator added here.
            Result.Items.Add(new ToastResultItem(cardPageInfo, Strings.FUNCTION_BLOB_DELETED + cardPageInfo.GetItemCaption(cardItem)));

            // Reloads the card at the same index so it reflects the deletion.
            new PageActionRefresh(InitParams).RefreshCard(cardPageIndex, true);
        }

        #endregion

        #region Download

        /// <summary>
        /// Tries to serve the request without a server call. It returns true when the request has
        /// been handled, including when there is nothing to show, and false when the caller must go
        /// on to Download. Cacheable images use the path the caller already holds. Cacheable blobs
        /// and fields on offline pages are copied out of the cache into a temp file first.
        /// </summary>
        public bool DownloadInit(int cardPageIndex, CardItem cardItem, BlobActionOption option, string currentCacheableImagePath)
        {
            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);

            // Null means HasBlob was not asked. It stays null for cacheable blobs, which are
            // looked up in the cache directly.
            bool? hasBlob = null;

            if (cardItem.Field.IsCacheableImage)
            {
                // A null path becomes an empty string; with a null name, HandleDownloadedBlob
                // takes the name from this path.
                HandleDownloadedBlob(cardPageInfo, cardItem.Field, null, currentCacheableImagePath ?? string.Empty, option);
                return true;
            }

            if (cardItem.Field.IsCacheableBlob || cardPageInfo.Card.Page.IsOffline)
            {
                if (!cardItem.Field.IsCacheableBlob)
                {
                    hasBlob = CardToolbarItemCollector.HasBlob(cardPageInfo.Card, cardItem.Field, true);
                }

                // The copy is tried when the field is a cacheable blob (hasBlob null) or HasBlob
                // confirmed content. A null result from the cache falls through to the checks
                // below.
                if (!hasBlob.HasValue || hasBlob.Value)
                {
                    string name;
                    var path = CopyCacheableFileToTempDir(cardPageInfo.Card, cardItem.Field, out name);
                    if (path != null)
                    {
                        HandleDownloadedBlob(cardPageInfo, cardItem.Field, name, path, option);
                        return true;
                    }
                }
            }

            // Offline non-cacheable field that HasBlob reported empty: treated as handled with
            // nothing to show.
            if (hasBlob.HasValue && !hasBlob.Value)
            {
                return true;
            }

            // Reached when nothing could be served locally. Example: a cacheable blob missing from
            // the cache leaves hasBlob null, skips the check above, and returns false here if
            // HasBlob finds content, so Download fetches it.
            if (!CardToolbarItemCollector.HasBlob(cardPageInfo.Card, cardItem.Field, true))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Offline pages look for a cached file first. Only when none is found do they confirm an
        /// online call, and they go online only when started in connected offline mode. Online
        /// pages always go online. Cacheable blobs are downloaded into the cache and then copied to
        /// a temp file; other fields run EXP and use the returned path and name.
        /// </summary>
        public void Download(int cardPageIndex, CardItem cardItem, BlobActionOption option)
        {
            _ProgressView.ProgressMessage = Strings.CALL_BLOB_FUNCTION_DOWNLOAD_IN_PROGRESS;

            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);

            string path = null;
            string name = null;

            try
            {
                bool callOnline = false;
                if (cardPageInfo.Card.Page.IsOffline)
                {
                    string tmpName;
                    // A null result becomes an empty string, so the checks below need only test
                    // for empty.
                    path = SessionManager.Instance.CacheableFileDownloader
                                         .GetFilePathAndName(cardPageInfo.Card, cardItem.Field, out tmpName) ?? string.Empty;
                    name = tmpName;
                    if (string.IsNullOrEmpty(path))
                    {
                        CheckOnlineCall(DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallDownloadBlob, cardPageInfo.Page, cardItem.Field));
                        // Outside connected offline mode, callOnline stays false and the empty
                        // path ends in the "no file" toast below.
                        if (IsStartedInConnectedOfflineMode)
                        {
                            callOnline = true;
                        }
                    }
                }
                else
                {
                    CheckOnlineCall(DontAskOrRememberHelper.MakeSettingsId(DontAskOrRememberHelper.Id.OnlineCallDownloadBlob, cardPageInfo.Page, cardItem.Field));
                    callOnline = true;
                }

                if (callOnline)
                {
                    // Cacheable blobs go through the downloader so the file lands in the cache
                    // before it is copied out.
                    if (cardItem.Field.IsCacheableBlob)
                    {
                        SessionManager.Instance.CacheableFileDownloader.DownloadCardFile(_ProgressView, cardPageInfo.Card, cardItem.Field);
                        path = CopyCacheableFileToTempDir(cardPageInfo.Card, cardItem.Field, out name);
                    }
                    else
                    {
                        var functionExecuter = new FunctionExecuter();
                        var functionResult = functionExecuter.ExecuteBlob(cardPageInfo.Card.Page.Name,
                            cardItem.Field, cardPageInfo.Card.Key, FunctionExecuter.BlobFunctionMode.EXP, null, null, null);
                        path = functionResult.FilePath;
                        name = functionResult.FileName;
                    }
                }
            }
            catch (Exception ex)
            {
                // HandleError always throws, so the checks below run only after a successful
                // attempt.
                HandleError(ex, FunctionExecuter.BlobFunctionMode.EXP);
            }

            // An empty path, from any branch, gives a "no file specified" toast instead of a
            // display or save item.
            if (string.IsNullOrEmpty(path))
            {
                Result.Items.Add(new ToastResultItem(cardPageInfo, Strings.ERROR_NO_FILE_SPECIFIED));
            }
            else
            {
                HandleDownloadedBlob(cardPageInfo, cardItem.Field, name, path, option);
            }
        }

        #endregion

        #region Upload
        /// <summary>
        /// Picks where the new content comes from by field kind and passes the chosen path and file
        /// name to uploadAction, which the caller uses to run Upload. Images come from the camera
        /// or a picker, and signatures from the signature handler. Other files come from a
        /// file-open dialog filtered to PDF, Excel or all types. Picker and dialog paths return
        /// false; signatures return whatever CreateSignature returns.
        /// </summary>
        public bool UploadInit(int cardPageIndex, CardItem cardItem, BlobActionOption option, Action<string, string> uploadAction)
        {
            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);
            if (cardItem.Field.IsImage || cardItem.Field.IsCacheableImage)
            {
                // Any option other than UploadByCamera, None included, opens the picture picker.
                if (option == BlobActionOption.UploadByCamera)
                {
                    new PictureImporter()
                        .TakePicture(
                            (imagePath, fileName) => uploadAction(imagePath, fileName),
                            cardPageInfo.Page,
                            cardItem.Field);
                }
                else
                {
                    new PictureImporter()
                        .SelectPicture(
                            (imagePath, fileName) => uploadAction(imagePath, fileName),
                            cardPageInfo.Page,
                            cardItem.Field);
                }
                return false;
            }
            else if (cardItem.Field.IsSignature)
            {
                // The path depends only on tag, page and field name, so an earlier file at the
                // same path is deleted before a new signature is drawn.
                var filePath = GetSignaturePath(cardPageInfo.TagName, cardPageInfo.Page, cardItem.Field.Name);
                MNPlatform.Inst.SystemFileHelper.DeleteFile(filePath);
                return MNPlatform.Inst
                           .SignatureHandler.CreateSignature(filePath,
                                () =>
                                {
                                    // Signatures are uploaded with a null file name.
                                    uploadAction(filePath, null);
                                });
            }
            else
            {
                OpenFileType type = OpenFileType.All;
                // PDF is checked before Excel, so a field flagged as both opens with the PDF
                // filter.
                if (cardItem.Field.IsPDF || cardItem.Field.IsCacheablePDF)
                {
                    type = OpenFileType.PDF;
                }
                else if (cardItem.Field.IsExcel || cardItem.Field.IsCacheableExcel)
                {
                    type = OpenFileType.Excel;
                }
                MNPlatform.Inst.FileOpenSaveHandler.Open(filePath => uploadAction(filePath, MNPlatform.Inst.SystemFileHelper.GetFileName(filePath)), type);
                return false;
            }
        }

        /// <summary>
        /// Offline pages may first run the field's on-pressed script when JS is supported, then
        /// clear the pending change log entry. They record the blob with its file size in the local
        /// database, save the file under the returned id and register it with the cache. Online
        /// pages run IMP with the temp path and file name. Exceptions here are not passed to
        /// HandleError and propagate unchanged.
        /// </summary>
        public void Upload(int cardPageIndex, CardItem cardItem, BlobActionOption option, string caption, string tempPath, string fileName)
        {
            _ProgressView.ProgressMessage = Strings.CALL_BLOB_FUNCTION_UPLOAD_IN_PROGRESS;

            var cardPageInfo = PageInfosManager.GetOpenedCard(cardPageIndex);
            ModificationResult modRes = null;
            try
            {
                if (cardPageInfo.Card.Page.IsOffline)
                {
                    if (MNPlatform.Inst.PlatformBehavior.IsJSSupported)
                    {
                        // modRes is set only here; a non-null result is spread after the upload
                        // succeeds.
                        modRes = (new PageActionFunctionExecution(InitParams)).ExecuteOnPressedScriptOrOperation(cardPageInfo, cardItem.Field, false, false);
                    }                                            

                    DeleteOldOfflineBlobChangeLogItem(cardPageInfo.Card, cardItem);
                    var fileSize = MNPlatform.Inst.SystemFileHelper.GetFileSize(tempPath);
                    // The returned id is the key for both the saved offline file and the cache
                    // entry below.
                    var id = SessionManager.Instance.DatabaseManager.UploadBlob(cardPageInfo.Card.Page, cardItem.Field, caption, cardPageInfo.Card.OfflineCardId, cardPageInfo.HierarchyItem, fileSize, cardPageInfo.Card.Key);

                    new OfflineFileHelper().SaveFile(id, tempPath);
                    SessionManager.Instance.CacheableFileDownloader.AddOfflineFile(id, cardPageInfo.Card.Page, cardItem.Field, cardPageInfo.Card.OfflineCardId, tempPath, fileName);
                }
                else
                {
                    var functionExecuter = new FunctionExecuter();
                    functionExecuter.ExecuteBlob(cardPageInfo.Card.Page.Name, cardItem.Field, cardPageInfo.Card.Key, FunctionExecuter.BlobFunctionMode.IMP, tempPath, fileName, null);
                }
            }
            finally
            {
                // Placed in finally so that with UploadAndDelete the temp file is removed even
                // when the upload throws.
                if (option == BlobActionOption.UploadAndDelete)
                {
                    MNPlatform.Inst.SystemFileHelper.DeleteFile(tempPath);
                }
            }

            Result.Items.Add(new UploadedFileResultItem(cardPageInfo, cardItem.Field, tempPath));
            // The toast wording tells an offline upload apart from one sent to the server.
            if (cardPageInfo.Card.Page.IsOffline)
            {
                Result.Items.Add(new ToastResultItem(cardPageInfo, Strings.FUNCTION_BLOB_UPLOADED_OFFLINE + cardPageInfo.GetItemCaption(cardItem)));
            }
            else
            {
                Result.Items.Add(new ToastResultItem(cardPageInfo, Strings.FUNCTION_BLOB_UPLOADED + cardPageInfo.GetItemCaption(cardItem)));
            }
            // Queues a Validate stage action for the field after the upload.
            Result.Items.Add(new StageManipulationResultItem(cardPageInfo, cardItem.Field, StageManipulationType.Validate));

            if (modRes != null)
            {
                SpreadModificationResult(modRes);

                // Spreading the script result can close this card; in that case the refresh is
                // skipped because the index no longer refers to it.
                if (!PageInfosManager.IsOpened(cardPageInfo))
                {
                    return;
                }
            }

            new PageActionRefresh(InitParams).RefreshCard(cardPageIndex, true);
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Turns a local file into result items. Images, signatures, PDF and Excel files are
        /// displayed on DownloadAndView or None, or read as base64 and saved on DownloadAndSave;
        /// any other option adds nothing for them. Plain files are always saved. Cacheable plain
        /// files are saved only when the platform can browse custom files, and nothing is added
        /// otherwise.
        /// </summary>
        private void HandleDownloadedBlob(CardPageInfo cardPageInfo, Field field, string name, string path, BlobActionOption option)
        {
            // A missing name is taken from the file part of the path.
            if (string.IsNullOrEmpty(name))
            {
                name = MNPlatform.Inst.SystemFileHelper.GetFileName(path);
            }

            if (field.IsImage || field.IsCacheableImage || field.IsSignature)
            {
                if (option == BlobActionOption.DownloadAndView || option == BlobActionOption.None)
                {
                    // Pictures are titled with the field's localized name; the PDF and Excel
                    // display item gets no title.
                    Result.Items.Add(new FileToDisplayResultItem(cardPageInfo, FileToDisplayType.Picture, path, field.LocalizedName));
                }
                else if (option == BlobActionOption.DownloadAndSave)
                {
                    var content = MNPlatform.Inst.SystemFileHelper.ReadFileContentInBase64(path);
                    Result.Items.Add(new FileToSaveResultItem(cardPageInfo, content, name));
                }
            }
            else if (field.IsCacheablePDF || field.IsPDF || field.IsCacheableExcel || field.IsExcel)
            {
                // A field flagged both PDF and Excel is displayed as PDF.
                bool isPdf = field.IsCacheablePDF || field.IsPDF;
                if (option == BlobActionOption.DownloadAndView || option == BlobActionOption.None)
                {
                    Result.Items.Add(new FileToDisplayResultItem(cardPageInfo, isPdf ? FileToDisplayType.Pdf : FileToDisplayType.Excel, path));
                }
                else if (option == BlobActionOption.DownloadAndSave)
                {
                    var content = MNPlatform.Inst.SystemFileHelper.ReadFileContentInBase64(path);
                    Result.Items.Add(new FileToSaveResultItem(cardPageInfo, content, name));
                }               
            }
            else if (field.IsFile || (field.IsCacheableFile && MNPlatform.Inst.PlatformBehavior.CanBrowseCustomFiles))
            {
                var content = MNPlatform.Inst.SystemFileHelper.ReadFileContentInBase64(path);
                Result.Items.Add(new FileToSaveResultItem(cardPageInfo, content, name));
            }
        }

        /// <summary>
        /// Walks the card's change log entries, looking only at those whose first modified value is
        /// this field. The first matching entry that is already uploaded ends the scan untouched. A
        /// matching BlobUpload entry has its stored file and cache entry deleted. The entry itself
        /// is deleted, ending the scan, only if it is neither synchronized nor dismissed; otherwise
        /// the scan continues. Example: entries [other field, this field uploaded] return at the
        /// second one with nothing removed.
        /// </summary>
        private void DeleteOldOfflineBlobChangeLogItem(Card.Card card, CardItem cardItem)
        {
            var changeLogItems = SessionManager.Instance.DatabaseManager.GetChangeLogItems(card.Page.Name, card.OfflineCardId, UploadNeededType.All, true);
            foreach (var changeLogItem in changeLogItems)
            {
                // Entries with no modified values, or for another field, are skipped.
                if (changeLogItem.ModifiedValues.Count < 1 ||
                    changeLogItem.ModifiedValues[0].FieldName != cardItem.Field.Name)
                {
                    continue;
                }

                if (changeLogItem.IsUploaded)
                {
                    return;
                }

                if (changeLogItem.Type == CLType.BlobUpload)
                {
                    new OfflineFileHelper().DeleteFile(changeLogItem.Id);
                    SessionManager.Instance.CacheableFileDownloader.DeleteOfflineFile(card, cardItem.Field);
                }

                if (!changeLogItem.IsStatusSynchronized && !changeLogItem.IsStatusDismissed)
                {
                    SessionManager.Instance.DatabaseManager.DeleteChangeLogItem(changeLogItem);
                    return;
                }
            }
        }

        // unable to use directly cached file because platform dependent library would need internally copy it
        private string CopyCacheableFileToTempDir(Card.Card card, Field field, out string name)
        {
            // Returns null when the file is not in the cache; name is still filled by
            // GetFilePathAndName.
            var path = SessionManager.Instance.CacheableFileDownloader.GetFilePathAndName(card, field, out name);
            if (path == null)
            {
                return null;
            }

            var tempFilePath = FunctionExecuter.GetDownloadedTempFilePath(field, name, null, path);
            // Creates the temp file's directory before copying into it.
            MNPlatform.Inst.SystemFileHelper.CreateDirectory(MNPlatform.Inst.SystemFileHelper.GetDirectory(tempFilePath));
            MNPlatform.Inst.SystemFileHelper.CopyFile(path, tempFilePath);
            return tempFilePath;
        }

        /// <summary>
        /// Logs the exception and always throws. A bad-request server error during IMP is rethrown
        /// as the same exception type with the too-big-file text appended. An out-of-memory error,
        /// matched by type or by message text, becomes a plain exception with the blob-too-big
        /// message. Anything else is rethrown.
        /// </summary>
        private void HandleError(Exception ex, FunctionExecuter.BlobFunctionMode mode)
        {
            Trace.LogError(ex);
            
            if (mode == FunctionExecuter.BlobFunctionMode.IMP && ex is InvalidServerOrInstanceException && ((InvalidServerOrInstanceException)ex).IsBadRequest)
            {
                throw new InvalidServerOrInstanceException(ex.Message + Strings.ERROR_TOO_BIG_FILE, ex.InnerException);
            }

            if (ex is OutOfMemoryException || ex.Message == "OutOfMemoryException")
            {
                throw new Exception(Strings.ERROR_BLOB_TOO_BIG_FILE);
            }

            throw ex;
        }

        #endregion

        /// <summary>
        /// Builds the temp path tagName_pageName_fieldName.jpg. Only the tag name has invalid file
        /// name characters replaced with '_'; the page and field names are used as they are.
        /// Example: tag "a/b", page "P", field "Sig" gives "a_b_P_Sig.jpg" if '/' is invalid on the
        /// platform.
        /// </summary>
        public static string GetSignaturePath(string tagName, Page page, string fieldName)
        {
            var invalidFileNameChars = MNPlatform.Inst.SystemFileHelper.GetInvalidFileNameChars();
            return MNPlatform.Inst.SystemFileHelper.CombinePath(
                MNPlatform.Inst.FileHelper.GetTempDirectory(),
                StringHelper.ReplaceCharacters(tagName, invalidFileNameChars, '_') + "_" + page.Name + "_" + fieldName + ".jpg");
        }
    }
}
