/*
 * Downloads configuration assets (page and field pictures, printing templates, script templates,
 * logos and app icons), checks whether the server configuration differs from the local one, and
 * swaps the local databases when the login configuration changes. Each download method first
 * decides what is stale, deletes the matching local files, then makes one SOAP request through
 * _Cancellation.CallSoap and hands the returned stream to
 * MultipleFileDataParser.SaveOptimizedFiles. Logos are the exception: old logo files are deleted
 * only after the new ones arrive. File paths come from MNPlatform.Inst.FileHelper, and databases
 * and settings come from SessionManager.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Command;
using AldeLin.Card;
using AldeLin.Login;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.WebService.Parser;
using Card = AldeLin.Card.Card;
using Field = AldeLin.Model.Configuration.Field;
using Page = AldeLin.Model.Configuration.Page;
using AldeLin.Resources.Strings;
using AldeLin.Utils;
using AldeLin.Synchronization;
using Strings = AldeLin.Resources.Strings.Strings;

namespace AldeLin
{
    public partial class ConfigurationDownloader : ICancelable
    {
        /// <summary>
        /// Per-card holder whose server card state starts as NotLoaded rather than the enum
        /// default.
        /// </summary>
        private class LoadedCards
        {
            public AldeLin.Card.Card ServerCard { get; set; }
            public ConfigurationDownloader.ServerCardState ServerCardState { get; set; }
            public AldeLin.Card.Card ActiveLiveCard { get; set; }
            public AldeLin.Card.Card DeletedActiveLiveCard { get; set; } // live card which has been deleted from the database. In case we replying a deleted card we use this info
            public bool ActiveLiveCardLoaded { get; set; }

            public LoadedCards()
            {
                ServerCardState = AldeLin.ConfigurationDownloader.ServerCardState.NotLoaded;
            }
        }

        public class LoginModeChangedException : Exception
        {
            /// <summary>
            /// Set only through the constructor, so the result travels unchanged with the exception
            /// to whoever catches it.
            /// </summary>
            public ConfigurationDownloader.InitConfigResult InitConfigResult { get; private set; }

            public LoginModeChangedException(ConfigurationDownloader.InitConfigResult initConfigResult)
            {
                InitConfigResult = initConfigResult;
            }
        }

        public class InitConfigResult
        {
            /// <summary>
            /// Both properties are fixed at construction; callers can read but not replace them.
            /// </summary>
            public Config Config { get; private set; }

            public string FlowFiltersStringToUpload { get; private set; }

            public InitConfigResult(Config config, string flowFiltersStringToUpload)
            {
                Config = config;
                FlowFiltersStringToUpload = flowFiltersStringToUpload;
            }
        }

        /// <summary>
        /// Returns true straight away when nothing is pending offline; otherwise returns the user's
        /// Yes/No answer, with a warning text chosen by whether the pending changes belong to
        /// another user.
        /// </summary>
        private bool ShowOfflineChangesLoseOnDownloadingSchema(bool isOtherUser)
        {
            if (ArePendingOfflineChanges())
            {
                var confirm = isOtherUser ? Strings.OTHER_USER_HAS_GOT_PENDING_MODIFICATIONS : Strings.OFFLINE_CHANGES_LOSE_ON_DOWNLOADING_SCHEMA_CHECK_CONFIGURATION;
                return _ProgressView.ShowYesNoQuestion(Strings.WARNING_TITLE, confirm);
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Returns None when the saved name matches the current login configuration, so repeated
        /// calls with the same login touch no databases.
        /// </summary>
        private LoginConfigRestoreType HandleLoginConfigurations()
        {
            string currentLoginConfigName = _LoginConfiguration.ConfigurationName;
            string lastLoginConfigSavedName = SessionManager.Instance.AppSettings.LoadSetting("LOGIN_CONFIG_SAVED_NAME");

            if (currentLoginConfigName == lastLoginConfigSavedName)
            {
                return LoginConfigRestoreType.None;
            }
              
            // All three stores are closed before backup and restore, and reopened only after
            // Restore, so their files are not open while being replaced.
            SessionManager.Instance.SettingsByLogin.CloseDb();
            SessionManager.Instance.DatabaseManager.CloseDb();
            SessionManager.Instance.BackupDatabaseManager.CloseDb();

            // An empty saved name, as on a first run, means there is nothing to back up, so only
            // the restore runs.
            if (!string.IsNullOrEmpty(lastLoginConfigSavedName))
            {
                LoginConfigurationManager.Instance.Backup(lastLoginConfigSavedName);
            }

            LoginConfigurationManager.Instance.Restore(_LoginConfiguration, currentLoginConfigName);

            SessionManager.Instance.SettingsByLogin.Initialize(true);
            SessionManager.Instance.DatabaseManager.Initialize();
            SessionManager.Instance.BackupDatabaseManager.Initialize();

            // The name is saved last; if backup, restore or initialization throws, the old name
            // stays saved and the next call attempts the switch again.
            SessionManager.Instance.AppSettings.SaveSetting("LOGIN_CONFIG_SAVED_NAME",
                currentLoginConfigName);

            return LoginConfigRestoreType.BackupAndRestore;
        }

        private bool HandleLossOfOfflineChanges()
        {
            // Short-circuit: the question is only shown when offline changes are pending, and true
            // means it is fine to go on.
            return !ArePendingOfflineChanges() || _ProgressView.ShowYesNoQuestion(Strings.WARNING_TITLE, Strings.OTHER_USER_HAS_GOT_PENDING_MODIFICATIONS);
        }

        /// <summary>
        /// Small logo is always checked; the large one is skipped on the WP platform type.
        /// </summary>
        private void DownloadLogos(Config config)
        {
            if (config.LogoVersions == null) return;
            DownloadNewLogo(config.LogoVersions.Small, LogoSize.Small);
            if (MNPlatform.Inst.PlatformType != MNPlatformType.WP) DownloadNewLogo(config.LogoVersions.Large, LogoSize.Large);
        }

        /// <summary>
        /// Maps each logo size to its download state: version 0 gives NoFile, otherwise Yes or No
        /// depending on whether the file path for that size and version already exists locally.
        /// Example: {Small: 3} with the path for (Small, 3) on disk gives {Small: No}.
        /// </summary>
        IDictionary<LogoSize, DownloadNeeded> IsNewLogosDownloadNeeded(IDictionary<LogoSize, int> versions)
        {
            var result = new Dictionary<LogoSize, DownloadNeeded>();

            List<string> logoFilePathes = null;
            string filePath;

            foreach (var keyAndVersion in versions)
            {
                if (keyAndVersion.Value == 0)
                    result[keyAndVersion.Key] = DownloadNeeded.NoFile;
                else
                {
                    // load filepathes first
                    if (logoFilePathes == null) logoFilePathes = MNPlatform.Inst.FileHelper.GetLogoImagePathes();
                    filePath = MNPlatform.Inst.FileHelper.GetLogoImagePath(keyAndVersion.Key, keyAndVersion.Value);
                    result[keyAndVersion.Key] = logoFilePathes.Contains(filePath) ? DownloadNeeded.No : DownloadNeeded.Yes;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true only when a download was requested. Both Yes and NoFile wipe every local
        /// file for that size, so version 0 leaves no logo of that size on disk.
        /// </summary>
        bool DownloadNewLogo(int version, LogoSize size)
        {
            var ai = IsNewLogosDownloadNeeded(new Dictionary<LogoSize, int> { {size, version} });

            if (ai[size] == DownloadNeeded.Yes || ai[size] == DownloadNeeded.NoFile)
            {
                // delete old picture
                var files = MNPlatform.Inst.FileHelper.GetLogoImagePathes(size);
                foreach (var file in files)
                {
                    MNPlatform.Inst.SystemFileHelper.DeleteFile(file);
                }
            }

            if (ai[size] != DownloadNeeded.Yes)
                return false;

            // The target path is built from size and version, the same rule
            // IsNewLogosDownloadNeeded used to look the file up, so the next check for this
            // version finds it and reports No.
            var fileToDownload = MNPlatform.Inst.FileHelper.GetLogoImagePath(size, version);
            _Cancellation.CallSoap(() => SessionManager.Instance.SOAPCaller.GetLogoPicture(size, fileToDownload));

            return true;
        }

        public void CheckConfiguration()
        {
            CheckConfiguration(true);
        }

        /// <summary>
        /// With offlineOnly true the check runs only while the connection state is offline;
        /// otherwise it also runs online.
        /// </summary>
        public void CheckConfiguration(bool offlineOnly)
        {
            if (offlineOnly && !ConnectionStateManager.Inst.IsOffline)
                return;

            // The locally stored query id is sent to the server, and the id the server returns is
            // compared against it.
            string currentQueryId = SessionManager.Instance.DatabaseManager.LoadSetting(MNPlatform.Inst.PlatformBehavior.SETTINGS_QUERY_ID);

            string onlineQueryId;

            try
            {
                onlineQueryId = _Cancellation.CallSoap(() => SessionManager.Instance.SOAPCaller.CheckConfiguration(currentQueryId, DeviceHelper.GetDeviceId(), "4.9", CreateEncryptedUserName()));                
            }
            catch(Exception ex)
            {
                // A server error whose message contains both "Method" and "is invalid!" is logged
                // and swallowed, leaving the local configuration in use without raising
                // ConfigChangedException.
                if (ex.Message.Contains("Method") && ex.Message.Contains("is invalid!"))
                {
                    Trace.LogError(ex); // not retrow because if we failed to determine the schema state we using existing 
                    return;
                }
                else if (ex.Message.Contains("EXTENSION_AUTHENTICATION_ERROR"))
                {
                    // On an authentication error the same request is retried once with the weakly
                    // encrypted user name; if this retry throws, the exception propagates.
                    onlineQueryId = _Cancellation.CallSoap(() => SessionManager.Instance.SOAPCaller.CheckConfiguration(currentQueryId, DeviceHelper.GetDeviceId(), "4.9", CreateWeakEncryptedUserName()));
                }
                else
                {
                    throw;
                }
            }

            // Any difference, including an id the server returns as null, raises
            // ConfigChangedException for the caller to handle.
            if (currentQueryId != onlineQueryId)
                throw new ConfigChangedException();
        }

        /// <summary>
        /// Upper-cases the name and adds a scale suffix for the platform's image size, e.g. "Icons"
        /// becomes "ICONS@2x" for Double; Normal and unknown sizes get no suffix.
        /// </summary>
        static string GetImageNameWithSize(string name)
        {
            name = name.ToUpper();

            switch (MNPlatform.Inst.GetImageSize())
            {
                case ImageSize.Normal:
                    return name;
                case ImageSize.Double:
                    return name + "@2x";
                case ImageSize.Triple:
                    return name + "@3x";
                default:
                    return name;
            }
        }

        static byte[] __Key = new byte[32];
        /// <summary>
        /// Builds a new list on every access, so a caller that modifies the result does not affect
        /// other callers.
        /// </summary>
        public static List<string> ImageNames
        {
            get
            {
                return new List<string>
                {
                    "add", "barcode", "barcode_focused", "close", "delete", "export_import", "filter", "filter_empty",
                    "function_call", "nav_panel", "nav_panel_add", "nav_panel_first", "nav_panel_last", "nav_panel_next",
                    "nav_panel_prev", "offline_printing", "pending_only_off", "pending_only_on", "refresh",
                    "revert_all", "salesperson_off", "salesperson_on", "search", "show_hide_fields",
                    "signature", "signature_no_sig", "sort", "start_sync", "start_sync_svr", "status_sync",
                    "ea_call", "ea_excel", "ea_excel_no_file", "ea_file", "ea_file_no_file", "ea_gallery",
                    "ea_gallery_no_pic", "ea_hyperlink", "ea_mail", "ea_map", "ea_pdf", "ea_pdf_no_file",
                    "syn_dismissed", "syn_dismissed_svr", "syn_error", "syn_error_svr", "syn_icon", "syn_notsynch",
                    "syn_notsynch_svr", "syn_ok", "syn_ok_svr", "syn_warning", "syn_warning_svr", "syn_cancel", "bgsync_error", "bgsync_inprogress", "bgsync_warning", "edit", "offline", "selected", "signature_clear",
                    "pop_up", "wf_back", "wf_next"
                };
            }
        }
        
        /// <summary>
        /// Order matters: stale files are deleted before the single GetConfigBlobs request, so if
        /// that request fails the affected pictures and templates are missing locally rather than
        /// outdated.
        /// </summary>
        private void DownloadOptimizedConfigBlobs(bool forceRefresh)
        {
            List<Page> pagePicturesToDownload;
            List<KeyValuePair<Page, Field>> fieldPicturesToDownload;
            
            CollectPageAndFieldPicturesToDownload(forceRefresh, out pagePicturesToDownload, out fieldPicturesToDownload);

            // download printing templates
            List<KeyValuePair<Page, Field>> printingTemplatesToDownload;
            CollectPrintingTemplatesToDownload(forceRefresh, out printingTemplatesToDownload);

            _ProgressView.ProgressMessage = Strings.LOGIN_SAVEPICTURES;

            // App icons go through their own download call before the batched blob request.
            DownloadAppIcons(_Config, 0);

            foreach (var page in pagePicturesToDownload)
            {
                foreach (var file in MNPlatform.Inst.FileHelper.GetPageImages(page))
                    MNPlatform.Inst.SystemFileHelper.DeleteFile(file);
            }

            foreach (var pageAndField in fieldPicturesToDownload)
            {
                var page = pageAndField.Key;
                var field = pageAndField.Value;
                foreach (var file in MNPlatform.Inst.FileHelper.GetFieldImages(page, field))
                    MNPlatform.Inst.SystemFileHelper.DeleteFile(file);
            }

            foreach (var pageAndField in printingTemplatesToDownload)
            {
                var page = pageAndField.Key;
                var field = pageAndField.Value;
                foreach (var file in MNPlatform.Inst.FileHelper.GetPrintingTemplates(page, field))
                    MNPlatform.Inst.SystemFileHelper.DeleteFile(file);
            }

            // Builds one comma-separated request: each page adds its name followed by a comma, and
            // each page/field pair adds "page,field". Example with only field pairs (P1,F1) and
            // (P2,F2): "P1,F1,P2,F2".
            var requestedBlobsString = "";
            foreach (var page in pagePicturesToDownload)
            {
                if (!string.IsNullOrEmpty(requestedBlobsString))
                    requestedBlobsString += ",";
                requestedBlobsString += page.Name + ",";
            }

            foreach (var pageAndField in fieldPicturesToDownload)
            {
                if (!string.IsNullOrEmpty(requestedBlobsString))
                    requestedBlobsString += ",";
                requestedBlobsString += string.Format("{0},{1}", pageAndField.Key.Name, pageAndField.Value.Name);
            }

            foreach (var pageAndField in printingTemplatesToDownload)
            {
                if (!string.IsNullOrEmpty(requestedBlobsString))
                    requestedBlobsString += ",";
                requestedBlobsString += string.Format("{0},{1}", pageAndField.Key.Name, pageAndField.Value.Name);
            }
            // Runs even when all three lists are empty, in which case the request string is "".
            _Cancellation.CallSoap(() =>
            {
                using (var stream = SessionManager.Instance.SOAPCaller.GetConfigBlobs(requestedBlobsString))
                    MultipleFileDataParser.SaveOptimizedFiles(stream);
            });
        }

        /// <summary>
        /// Packs the picture-specific version getter, file-listing functions and path builders into
        /// delegates so CollectBlobsToDownload can do the selection generically; the chosen pages
        /// and page/field pairs come back through the out parameters.
        /// </summary>
        private void CollectPageAndFieldPicturesToDownload(bool forceRefresh, out List<Page> pagePicturesToDownload, out List<KeyValuePair<Page, Field>> fieldPicturesToDownload)
        {
            var progressMessage = Strings.LOGIN_SAVEPICTURES;
            var forceRefresh1 = forceRefresh;
            var requestForFilesOnServer = true;
            var removeDeletedPages = true;
            var pageVersionGetter = new Func<Page, int>(p => p.MenuPictureVersion);
            // The same FileHelper method names are bound to different delegate types here; the
            // parameter list of each Func picks the overload that is used.
            var getCurrentPictures1 = new Func<List<string>>(MNPlatform.Inst.FileHelper.GetPageImages);
            var getCurrentPictures2 = new Func<List<string>>(MNPlatform.Inst.FileHelper.GetFieldImages);
            var getCurrentPicturesForPage = new Func<Page, List<string>, List<string>>(MNPlatform.Inst.FileHelper.GetPageImages);
            var getCurrentPicturesForPageAndField = new Func<Page, Field, List<string>, List<string>>(MNPlatform.Inst.FileHelper.GetFieldImages);
            var getPageFilePath = new Func<Page, string>(MNPlatform.Inst.FileHelper.GetPageImagePath);
            var getFieldFilePath = new Func<Page, Field, string>(MNPlatform.Inst.FileHelper.GetFieldImagePath);

            // The HTMLTemplate and ZplTemplate mobile types are passed on to
            // CollectBlobsToDownload with the other arguments.
            var mobileTypesForBlobs = new List<MobileType>
            {
                MobileType.HTMLTemplate,
                MobileType.ZplTemplate
            };

            CollectBlobsToDownload(progressMessage, forceRefresh1, requestForFilesOnServer, removeDeletedPages,
                pageVersionGetter, getCurrentPictures1, getCurrentPictures2, getCurrentPicturesForPage
                , getCurrentPicturesForPageAndField, getPageFilePath, getFieldFilePath, null, mobileTypesForBlobs, out pagePicturesToDownload, out fieldPicturesToDownload);
        }

        /// <summary>
        /// Only pages whose script templates need refreshing have their files deleted, but the
        /// single GetJSTemplates request takes no page list.
        /// </summary>
        private void DownloadOptimizedScriptTemplates(bool forceRefresh)
        {
            _ProgressView.ProgressMessage = Strings.LOGIN_DOWNLOAD_SCRIPT_TEMPLATES;

            List<Page> pagesToDownload;
            CollectJSScriptTemplatesToDownload(forceRefresh, out pagesToDownload);

            foreach (var page in pagesToDownload)
            {
                foreach (var file in MNPlatform.Inst.FileHelper.GetScriptTemplates(page))
                    MNPlatform.Inst.SystemFileHelper.DeleteFile(file);
            }

            // With no pages to refresh, the global script files are kept and no request is made.
            if (pagesToDownload.Count == 0)
                return;

            var globalScriptsPath = MNPlatform.Inst.FileHelper.GetGlobalScriptTemplatePath();
            var globalScriptsPathWithoutDoWork = MNPlatform.Inst.FileHelper.GetGlobalScriptTemplateWithoutDoWorkFilePath();
            var globalScriptsPathWithDoWork = MNPlatform.Inst.FileHelper.GetGlobalScriptTemplateDoWorkFilePath();

            // Each of the three global script files is checked for existence before it is deleted,
            // since any of them may be absent.
            if (MNPlatform.Inst.SystemFileHelper.IsFileExists(globalScriptsPath))
                MNPlatform.Inst.SystemFileHelper.DeleteFile(globalScriptsPath);

            if(MNPlatform.Inst.SystemFileHelper.IsFileExists(globalScriptsPathWithoutDoWork))
                MNPlatform.Inst.SystemFileHelper.DeleteFile(globalScriptsPathWithoutDoWork);

            if(MNPlatform.Inst.SystemFileHelper.IsFileExists(globalScriptsPathWithDoWork))
                MNPlatform.Inst.SystemFileHelper.DeleteFile(globalScriptsPathWithDoWork);

            _Cancellation.CallSoap(() =>
            {
                using (var stream = SessionManager.Instance.SOAPCaller.GetJSTemplates())
                    MultipleFileDataParser.SaveOptimizedFiles(stream);
            });
        }

        /// <summary>
        /// Differs from DownloadLogos by batching the needed logos and the app icons into one
        /// GetAppImages request. Example: Small version 0, Large version 5 with no local file,
        /// icons needed and Double image size: all small logo files are deleted, and "L,ICONS@2x"
        /// is requested on a non-WP platform.
        /// </summary>
        private void DownloadOptimizedAppIconsAndLogos(Config config, bool needDownloadAppIcons)
        {
            var ai = IsNewLogosDownloadNeeded(new Dictionary<LogoSize, int>
            {
                 { LogoSize.Small, config.LogoVersions.Small },
                 { LogoSize.Large, config.LogoVersions.Large }
            });

            if (ai[LogoSize.Small] == DownloadNeeded.NoFile)
                DeleteAllLogoFiles(LogoSize.Small);
            if (ai[LogoSize.Large] == DownloadNeeded.NoFile)
                DeleteAllLogoFiles(LogoSize.Large);

            // With no logo marked Yes and no icons needed, no request is made; NoFile sizes have
            // already been cleaned up above.
            if (ai[LogoSize.Small] != DownloadNeeded.Yes && ai[LogoSize.Large] != DownloadNeeded.Yes && !needDownloadAppIcons)
                return;

            // Parts are joined with commas: "S" for the small logo, "L" for the large one, then
            // the size-suffixed icon name.
            var requestedImages = "";
            if (ai[LogoSize.Small] == DownloadNeeded.Yes)
                requestedImages += "S";
            if (ai[LogoSize.Large] == DownloadNeeded.Yes && MNPlatform.Inst.PlatformType != MNPlatformType.WP)
            {
                if (!string.IsNullOrEmpty(requestedImages))
                    requestedImages += ",";
                requestedImages += "L";
            }

            if (needDownloadAppIcons)
            {
                if (!string.IsNullOrEmpty(requestedImages))
                    requestedImages += ",";
                requestedImages += GetImageNameWithSize("Icons");
            }

            _Cancellation.CallSoap(() =>
            {
                using (var stream = SessionManager.Instance.SOAPCaller.GetAppImages(requestedImages))
                    MultipleFileDataParser.SaveOptimizedFiles(stream);
            });

            // IF we successfully downloaded the new items then delete the old ones.
            if (ai[LogoSize.Small] == DownloadNeeded.Yes)
            {
                DeleteOldLogoFiles(LogoSize.Small, config);
            }
            if (ai[LogoSize.Large] == DownloadNeeded.Yes)
            {
                DeleteOldLogoFiles(LogoSize.Large, config);
            }
        }

        /// <summary>
        /// Keeps only the file matching the configured version for this size and deletes every
        /// other file of that size; paths are compared after lower-casing, so a match that differs
        /// only in case is kept.
        /// </summary>
        private static void DeleteOldLogoFiles(LogoSize size, Config config)
        {
            // delete old pictures
            string actualFile = MNPlatform.Inst.FileHelper.GetLogoImagePath(size, config.LogoVersions.Get(size)).ToLower();
            var files = MNPlatform.Inst.FileHelper.GetLogoImagePathes(size);
            foreach (var file in files)
            {
                if (actualFile != file.ToLower())
                {
                    MNPlatform.Inst.SystemFileHelper.DeleteFile(file);
                }
            }
        }

        /// <summary>
        /// Deletes every local file for the given size, whatever its version.
        /// </summary>
        private static void DeleteAllLogoFiles(LogoSize size)
        {
            var files = MNPlatform.Inst.FileHelper.GetLogoImagePathes(size);
            foreach (var file in files)
            {
                MNPlatform.Inst.SystemFileHelper.DeleteFile(file);
            }
        }
    }
}
