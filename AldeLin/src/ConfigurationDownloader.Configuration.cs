/*
 * Part of ConfigurationDownloader that gets a login's configuration from the server and the files
 * that go with it. GetConfiguration drives the flow. It builds the upload strings from the backup
 * database and calls the server through GetConfigurationWithAddonExtensionRetry, which falls back
 * to a second user-name encoding on an extension authentication error. It then reconciles
 * connection modes, runs LicenseHandling and, when the returned QueryID matches the old one,
 * downloads logos and icons and saves the configuration. The Collect methods compare each page and
 * field in _Pages with files already on disk to decide what to fetch or delete, and the
 * Download*Blobs methods fetch those items one by one through _Cancellation.CallSoap while showing
 * an "index / count" message in _ProgressView. Credentials are sent as a string built by
 * CreateUserData and encoded by one of the CreateEncryptedUserName variants.
 */
using AldeLin.Card.FieldValues;
using AldeLin.Database;
using AldeLin.Login;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Model.AldeLinConfiguration;
using AldeLin.Resources.Strings;
using AldeLin.Synchronization;
using AldeLin.Utils;
using AldeLin.WebService;
using AldeLin.WebService.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AldeLin
{
    public partial class ConfigurationDownloader : ICancelable
    {
        #region Private functions


        /// <summary>
        /// Collects the printing templates to download
        /// </summary>
        /// <param name="forceRefresh">Always download even if the template already exists</param>
        /// <param name="fieldsToDownload">Fields to download</param>
        private void CollectPrintingTemplatesToDownload(bool forceRefresh, out List<KeyValuePair<Page, Field>> fieldsToDownload)
        {

            // Only HTML and ZPL template fields are kept: this list is passed as validMobileTypes,
            // so CollectBlobsToDownload skips fields of any other MobileType.
            List<MobileType> validTypes = new List<MobileType>()
            {
                MobileType.HTMLTemplate,
                MobileType.ZplTemplate
            };


            // Fields only: collectPages is false, so the version function and page delegates are
            // null and the pages output is discarded. Each kept field with a nonzero
            // MenuPictureVersion is queued when forceRefresh is set or its GetPrintingTemplatePath
            // file is not among the existing templates.
            CollectBlobsToDownload(Strings.LOGIN_DOWNLOAD_PRINTING_TEMPLATES, forceRefresh, false, true, null, null, MNPlatform.Inst.FileHelper.GetPrintingTemplates, null, MNPlatform.Inst.FileHelper.GetPrintingTemplates, null, (p, f) => MNPlatform.Inst.FileHelper.GetPrintingTemplatePath(p, f), validTypes, null, out _, out fieldsToDownload);
        }


        private bool DownloadScriptTemplates(bool forceRefresh)
        {
            Trace.LogInfo("ConfigurationDownloader::DownloadScriptTemplates: called");

            List<Page> pagesToDownload;
            CollectJSScriptTemplatesToDownload(forceRefresh, out pagesToDownload);
            // The counter starts at 0 of pagesToDownload.Count; hideError is false, so the first
            // failing template stops the loop and its exception leaves this method.
            DownloadPageBlobs(Strings.LOGIN_DOWNLOAD_SCRIPT_TEMPLATES, 0, pagesToDownload.Count, pagesToDownload,
                MNPlatform.Inst.FileHelper.GetScriptTemplates,
                MNPlatform.Inst.FileHelper.GetScriptTemplatePath,
                SessionManager.Instance.SOAPCaller.GetJSTemplate,
                false);
            Trace.LogInfo("ConfigurationDownloader::DownloadScriptTemplates: finished");

            // Reaching this line means every queued template was fetched without an exception, so
            // the result tells whether anything was downloaded at all.
            return pagesToDownload.Count > 0;
        }


        private void CollectJSScriptTemplatesToDownload(bool forceRefresh, out List<Page> pagesToDownload)
        {

            // Pages only: a page whose TemplateVersion is 0 has its script template files deleted;
            // any other page is queued when forceRefresh is set or its template path is not on
            // disk yet.
            CollectBlobsToDownload(
                Strings.LOGIN_DOWNLOAD_SCRIPT_TEMPLATES,
                forceRefresh, true, false,
                p => p.TemplateVersion,
                MNPlatform.Inst.FileHelper.GetScriptTemplates, null, MNPlatform.Inst.FileHelper.GetScriptTemplates, null, MNPlatform.Inst.FileHelper.GetScriptTemplatePath, null, null, null,
                out pagesToDownload, out _);
        }


        /// <summary>
        /// Fetches the global script template by calling GetJSTemplate with string.Empty as the
        /// page name, writing to GetGlobalScriptTemplatePath.
        /// </summary>
        private bool DownloadGlobalScriptTemplate()
        {
            _ProgressView.ProgressMessage = Strings.LOGIN_DOWNLOAD_SCRIPT_TEMPLATES;
            var filePath = MNPlatform.Inst.FileHelper.GetGlobalScriptTemplatePath();
            // The old file is deleted before the request, so after a failed download no earlier
            // global template remains at filePath.
            if (MNPlatform.Inst.SystemFileHelper.IsFileExists(filePath))
            {
                MNPlatform.Inst.SystemFileHelper.DeleteFile(filePath);
            }
            try
            {
                _Cancellation.CallSoap(() => SessionManager.Instance.SOAPCaller.GetJSTemplate(string.Empty, filePath));
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the SOAP call, is logged and turned into
                // false; the caller never sees it.
                AldeLin.Utils.Trace.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Sorts _Pages into items to download and items to remove; collectPages and collectFields
        /// choose which half runs, and the delegates of a disabled half may be null. Existing files
        /// are listed once up front. Then each page or field with version 0 has its files deleted,
        /// and each other one is queued when forceRefresh is set or its expected path is missing
        /// from that list.
        /// </summary>
        private void CollectBlobsToDownload(string progressMessage, bool forceRefresh, bool collectPages, bool collectFields,  // Common input data
            Func<Page, int> getPageImageVersionFunc,    //Input for check is page image available
            Func<List<string>> getPageImagesAll,    //Input for existing page image collecting
            Func<List<string>> getFieldImagesAll,   //Input for existing field image collecting
            Func<Page, List<string>, List<string>> getPageImages,       //Input for page asset collecting
            Func<Page, Field, List<string>, List<string>> getFieldImages,   //Input for field asset collecting
            Func<Page, string> getPageImagePath,    //Input for page image path
            Func<Page, Field, string> getFieldImagePath,    //Input for field image path
            List<MobileType> validMobileTypes,      //Intended mobile types of the fields
            List<MobileType> invalidMobileTypes,    //Unintended mobile types of the fields
            out List<Page> pagesToDownload, //Output - pages that should be downloaded (may be null if collectPages = false)
            out List<KeyValuePair<Page, Field>> fieldsToDownload    //Output - fields that should be downloaded (may be null if collectFields = false)
            )
        {
            _ProgressView.ProgressMessage = progressMessage;
            // The output of a disabled half is null, not an empty list, so a caller may only read
            // the list it asked for.
            pagesToDownload = collectPages
                ? new List<Page>()
                : null;
            fieldsToDownload = collectFields
                ? new List<KeyValuePair<Page, Field>>()
                : null;

            List<string> existingPageImages = null;
            if (collectPages)
            {
                // The existing files are listed once, not per page; Contains then scans this list
                // for each item.
                existingPageImages = getPageImagesAll();
            }
            List<string> existingFieldImages = null;
            if (collectFields)
            {
                existingFieldImages = getFieldImagesAll();
            }
            foreach (Page page in _Pages)
            {
                if (collectPages)
                {
                    // Version 0 means no asset: the page's existing files found by getPageImages
                    // are deleted and the page is never queued. Example: a page with
                    // TemplateVersion 0 that still has a file on disk ends with that file removed.
                    if (getPageImageVersionFunc(page) == 0)
                    {
                        foreach (string image in getPageImages(page, existingPageImages))
                        {
                            MNPlatform.Inst.SystemFileHelper.DeleteFile(image);
                        }
                    }
                    else
                    {
                        string imagePage = getPageImagePath(page);
                        // With forceRefresh false, a page whose path is already in
                        // existingPageImages is skipped, so a file on disk is not fetched again
                        // even if its nonzero version changed.
                        if (forceRefresh || !existingPageImages.Contains(imagePage))
                        {
                            pagesToDownload.Add(page);
                        }
                    }
                }
                if (collectFields)
                {
                    foreach (Field field in page.Fields)
                    {
                        //Skip iteration if the valid types are set and the type is not one of them
                        if (validMobileTypes != null && validMobileTypes.Count > 0 && !validMobileTypes.Contains(field.MobileType))
                        {
                            continue;
                        }
                        //Skip iteration if the invalid types are set and the type is one of them
                        else if (invalidMobileTypes != null && invalidMobileTypes.Count > 0 && invalidMobileTypes.Contains(field.MobileType))
                        {
                            continue;
                        }
                        //There is no valid/invalid field type or the type is OK


                        if (field.MenuPictureVersion == 0)
                        {
                            foreach (string image in getFieldImages(page, field, existingFieldImages))
                            {
                                MNPlatform.Inst.SystemFileHelper.DeleteFile(image);
                            }
                        }
                        else
                        {
                            // With forceRefresh the field is queued without calling
                            // getFieldImagePath or looking at existingFieldImages.
                            if (forceRefresh)
                            {
                                fieldsToDownload.Add(new KeyValuePair<Page, Field>(page, field));
                            }
                            else
                            {
                                string imageField = getFieldImagePath(page, field);
                                if (!existingFieldImages.Contains(imageField))
                                {
                                    fieldsToDownload.Add(new KeyValuePair<Page, Field>(page, field));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Downloads each page asset in list order. For each page it deletes the old files, fetches
        /// the new one into getPageImagePath, and advances the "index / count" text in
        /// _ProgressView. index and count only feed that text, so a caller can pass a start offset
        /// to keep one counter across several calls.
        /// </summary>
        private void DownloadPageBlobs(string progressMessage, int index, int count, List<Page> pagesToDownload,
            Func<Page, List<string>> getPageImages, //Input for page asset collecting
            Func<Page, string> getPageImagePath,    //Input for page image path
            Action<string, string> downloadPageImage,//Input for do image download
            bool hideError  //Set true if the error will be hidden but written into the log file
            )
        {
            if (count > 0)
            {
                // Example: with progressMessage M, index 0 and count 3, the view shows M, a line
                // break and "0 / 3" before the first download, and "3 / 3" after the last.
                _ProgressView.ProgressMessage = progressMessage + string.Format("\n{0} / {1}", index, count);
            }
            foreach (Page page in pagesToDownload)
            {
                List<string> images = getPageImages(page);
                foreach (string image in images)
                {
                    // Old files are deleted before the download, so a page whose download fails is
                    // left with no file at all.
                    MNPlatform.Inst.SystemFileHelper.DeleteFile(image);
                }
                try
                {
                    string imagePath = getPageImagePath(page);
                    _Cancellation.CallSoap(() => downloadPageImage(page.Name, imagePath));
                    _Cancellation.Check();
                }
                catch (Exception ex)
                {
                    // hideError true logs the failure and goes on with the next page; false
                    // rethrows and leaves the remaining pages unfetched.
                    if (hideError)
                    {
                        Trace.LogError(ex);
                    }
                    else throw;
                }
                // The counter also advances for a failed page that was logged, so it still reaches
                // count at the end.
                ++index;
                _ProgressView.ProgressMessage = progressMessage + string.Format("\n{0} / {1}", index, count);
            }
        }
        /// <summary>
        /// Same delete-then-fetch loop as DownloadPageBlobs for page and field pairs, always
        /// through GetFieldPicture with the page and field names. Failures are logged and never
        /// rethrown, so one bad picture does not stop the rest.
        /// </summary>
        private void DownloadFieldBlobs(string progressMessage, int index, int count, List<KeyValuePair<Page, Field>> fieldsToDownload,
            Func<Page, Field, List<string>> getFieldImages, //Input for field asset collecting
            Func<Page, Field, string> getFieldImagePath     //Input for field image path
            )
        {
            // Unlike DownloadPageBlobs, the opening text depends on the list being non-empty, not
            // on count.
            if (fieldsToDownload.Count > 0)
            {
                _ProgressView.ProgressMessage = progressMessage + string.Format("\n{0} / {1}", index, count);
            }
            foreach (var pair in fieldsToDownload)
            {
                var page = pair.Key;
                var field = pair.Value;
                List<string> images = getFieldImages(page, field);
                foreach (string image in images)
                {
                    MNPlatform.Inst.SystemFileHelper.DeleteFile(image);
                }
                try
                {
                    string imagePath = getFieldImagePath(pair.Key, pair.Value);
                    _Cancellation.CallSoap(() => SessionManager.Instance.SOAPCaller.GetFieldPicture(page.Name, field.Name, imagePath));
                    _Cancellation.Check();
                }
                catch (Exception ex)
                {
                    Trace.LogError(ex);
                }
                ++index;
                _ProgressView.ProgressMessage = progressMessage + string.Format("\n{0} / {1}", index, count);
            }
        }
        /// <summary>
        /// Rebuilds the icons folder under the current configuration directory. The whole folder is
        /// deleted, then each name in icons is fetched into a ".png" file through
        /// downloadPageImage, using the remote name from GetImageNameWithSize. Failures are logged
        /// and skipped.
        /// </summary>
        private void DownloadResourceBlobs(string progressMessage, int index, int count, List<string> icons,
            Action<string, string> downloadPageImage//Input for do image download
            )
        {
            string dirIcons = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(),
                MNPlatform.Inst.FileHelper.GetIconsDirectory());
            // Deleting the whole folder first means icons no longer in the list do not survive the
            // rebuild.
            MNPlatform.Inst.SystemFileHelper.DeleteDirectory(dirIcons);
            if (count > 0)
            {
                _ProgressView.ProgressMessage = progressMessage + string.Format("\n{0} / {1}", index, count);
                // The folder is recreated only when count is above zero; with count 0 it stays
                // deleted.
                MNPlatform.Inst.SystemFileHelper.CreateDirectory(dirIcons);
            }
            foreach (string icon in icons)
            {
                // Example: icon "home" becomes dirIcons combined with "home", followed by ".png".
                string imagePath = MNPlatform.Inst.SystemFileHelper.CombinePath(dirIcons, icon) + ".png";
                try
                {
                    _Cancellation.CallSoap(() => downloadPageImage(GetImageNameWithSize(icon), imagePath));
                    _Cancellation.Check();
                }
                catch (Exception ex)
                {
                    Trace.LogError(ex);
                }

                ++index;
                _ProgressView.ProgressMessage = progressMessage + string.Format("\n{0} / {1}", index, count);
            }
        }

        /// <summary>
        /// License check. It runs when IsCheckLicense returns true and the server name does not
        /// contain the fixed host substring, and it validates with the server at most once a month.
        /// The last successful validation time is kept in the LicLastSyncDate setting, and failures
        /// get a 14-day grace period tracked in LicLastErrorDate.
        /// </summary>
        public void LicenseHandling(bool skipWSCall)
        {
            if (IsCheckLicense())
            {
                if (!SessionManager.Instance.LoginConfiguration.Server.Contains("saas.vendor.example"))
                {
                    DateTime dtCurrentDate = DateTime.Now;
                    // Cut-off for a new check, one month before now: a validation done 20 days ago
                    // is still fresh, while one done 40 days ago, or none at all (MinValue),
                    // starts a new check.
                    DateTime dtLastSyncDate = dtCurrentDate.AddMonths(-1);
                    DateTime dtLastErrorDate = SessionManager.Instance.SettingsByLogin.LoadSettingDateTime("LicLastSyncDate");

                    if (dtLastErrorDate == DateTime.MinValue || dtLastErrorDate < dtLastSyncDate)
                    {
                        AldeLinLicenseInfo licenseInfo = null;
                        // With skipWSCall nothing is fetched and licenseInfo stays null; the try
                        // below then throws on purpose, so the attempt goes through the same
                        // error-date handling as a failed validation.
                        if (!skipWSCall)
                        {
                            try
                            {
                                licenseInfo = _Cancellation.CallSoap(() => SessionManager.Instance.SOAPCaller.GetLicenseInfo());
                            }
                            catch (Exception ex)
                            {
                                // A failure to read the license info gets no grace period: it ends
                                // the method at once with InvalidLicenseException.
                                throw new InvalidLicenseException(ex);
                            }
                        }

                        LoginConfiguration config = SessionManager.Instance.LoginConfiguration;
                        try
                        {
                            if (skipWSCall) throw new Exception("Skip web service call");


                            var cfg = new LicenseInfo()
                            {
                                DeviceID = DeviceHelper.GetDeviceId(),
                                UserID = config.IsO365Auth ? config.O365UserID : config.Username,
                                Server = config.Server,
                                Instance = config.Instance,
                                Tenant = config.Tenant,
                                Company = config.Company,
                                AldeLinLicenseInfo = new AldeLinLicenseInfo {
                                    SerialNo = licenseInfo.SerialNo,
                                    ActiveDeviceNo = licenseInfo.ActiveDeviceNo,
                                    LicenseKey = licenseInfo.LicenseKey,
                                    PartnerLicenseKey = licenseInfo.PartnerLicenseKey,
                                    PartnerSerialNo = licenseInfo.PartnerSerialNo,
                                    AddonVersion = licenseInfo.AddonVersion,
                                    NAVVersion = licenseInfo.NAVVersion
                                }
                            };

                            _Cancellation.CallSoap(() => SessionManager.Instance.SOAPCaller.ValidateLicenseInfo(cfg));

                            // On success the sync time moves to now and the error time is reset to
                            // DateTime.MinValue, so the next failure starts a fresh 14-day period.
                            SessionManager.Instance.SettingsByLogin.SaveSetting("LicLastSyncDate", DateTime.Now);
                            SessionManager.Instance.SettingsByLogin.SaveSetting("LicLastErrorDate", DateTime.MinValue);

                            ConnectionStateMonitor.Instance.Reset();
                        }
                        catch (Exception ex)
                        {
                            Trace.LogError(ex);
                            // Only the first failure records its time, and later failures are
                            // measured from it. Example: if that first failure was 3 days ago,
                            // this one is only logged; if it was 15 days ago,
                            // InvalidLicenseException is thrown.
                            DateTime dtLastErrorDate2 = SessionManager.Instance.SettingsByLogin.LoadSettingDateTime("LicLastErrorDate");
                            if (dtLastErrorDate2 == DateTime.MinValue)
                            {
                                SessionManager.Instance.SettingsByLogin.SaveSetting("LicLastErrorDate", DateTime.Now);
                            }
                            else if (dtLastErrorDate2 < DateTime.Now.AddDays(-14))
                            {
                                throw new InvalidLicenseException(ex);
                            }
                        }
                    }
                }
            }
        }

        private static bool IsCheckLicense()
        {
            return false;
        }

        /// <summary>
        /// Encodes the credentials from _LoginConfiguration and _O365AuthResult with the AES form.
        /// </summary>
        private string CreateEncryptedUserName()
        {
            return CreateEncryptedUserName(CreateUserData());
        }

        /// <summary>
        /// Create the pattern of username encryption.
        /// </summary>
        /// <param name="loginConfig">Login configuration.</param>
        /// <param name="o365Result">Office 365 authentication object.</param>
        /// <returns>The encrypted user data.</returns>
        public static string CreateEncryptedUserName(LoginConfiguration loginConfig, O365AuthResult o365Result)
        {
            // Same encoding without a downloader instance, built from the given configuration and
            // O365 result.
            return CreateEncryptedUserName(CreateUserData(loginConfig, o365Result));
        }

        /// <summary>
        /// Encrypts the specified user data.
        /// </summary>
        /// <param name="userData">The user data.</param>
        /// <returns>The encrypted data as a string.</returns>
        private static string CreateEncryptedUserName(string userData)
        {
            const string CHAR16 = " ";
            // Appends spaces until the string is longer than 16 characters, so it has at least 17;
            // longer input is left as it is. Example: a 7-character string gets 10 spaces.
            for (; userData.Length <= 16; )
            {
                userData += CHAR16;
            }
            byte[] bytesData = Encoding.UTF8.GetBytes(userData);

            using (MemoryStream ms = new MemoryStream())
            {
                // The padded UTF-8 bytes are encrypted with EncryptAESWithECB under __Key, and the
                // resulting bytes are returned as Base64 text.
                MNPlatform.Inst.EncryptionHelper.EncryptAESWithECB(new MemoryStream(bytesData), ms, __Key);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Create the pattern of credential data.
        /// </summary>
        /// <param name="loginConfig">Login configuration.</param>
        /// <param name="o365Result">Office 365 authentication object.</param>
        /// <returns>The credential data pattern.</returns>
        private static string CreateUserData(LoginConfiguration loginConfig, O365AuthResult o365Result)
        {
            // With O365 authentication only the token is sent and user name, password and domain
            // are empty; otherwise the token is empty.
            if (loginConfig.IsO365Auth)
            {
                return CreateUserData(String.Empty, String.Empty, String.Empty, o365Result.Token);
            } 
            else
            {
                return CreateUserData(loginConfig.Username, loginConfig.Password, loginConfig.Domain, String.Empty);
            }
        }

        /// <summary>
        /// Creates user data.
        /// </summary>
        /// <returns></returns>
        private string CreateUserData()
        {
            return CreateUserData(_LoginConfiguration, _O365AuthResult);
        }

        /// <summary>
        /// Creates user data.
        /// </summary>
        /// <param name="userName">Username.</param>
        /// <param name="password">Password.</param>
        /// <param name="domain">Domain.</param>
        /// <param name="o365Token">Office 365 authentication token.</param>
        /// <returns></returns>
        private static string CreateUserData(string userName, string password, string domain, string o365Token)
        {
            // Four fields, each followed by "\n". Example: user "u", password "p", domain "d" and
            // no token give "u\np\nd\n\n"; a token-only value gives three line breaks, the token
            // and a final line break.
            return $"{userName}\n{password}\n{domain}\n{o365Token}\n";
        }

        /// <summary>
        /// Gets the configuration, applies the connection-mode and license rules, and saves it when
        /// the returned QueryID equals oldQueryID. A non-null configResult supplies a Config
        /// already received, such as the one LoginModeChangedException wraps in an
        /// InitConfigResult, so the server call and connection-mode handling are skipped.
        /// </summary>
        private Config GetConfiguration(string oldQueryID, LoginInfo loginInfo, InitConfigResult configResult)
        {
            Trace.LogInfo("ConfigurationDownloader::GetConfiguration: called");

            string flowFiltersStringToUpload = string.Empty;
            long? flowFilterXSDVersion = null;
            string offlinePagesLastSyncDT = string.Empty;


            // Flow filters are read from the backup database only for the same user; otherwise an
            // empty string is sent and flowFilterXSDVersion stays null.
            if (loginInfo.IsSameUser)
            {
                flowFiltersStringToUpload = BuildFlowFiltersToUploadString(SessionManager.Instance.BackupDatabaseManager,
                                                                           out flowFilterXSDVersion);
            }

            // The offline pages string needs server schema 4.8 or later and an oldQueryID other
            // than "0"; otherwise it stays empty.
            if (loginInfo.IsSameUser &&
                SessionManager.Instance.BackupDatabaseManager.IsServerSchemaVersionMin(4, 8))
            {
                if (oldQueryID != "0")
                    offlinePagesLastSyncDT = BuildOfflinePageLastSyncDTString(SessionManager.Instance.BackupDatabaseManager);
            }

            Config config;
            if (configResult == null)
            {
                int functionVersion;
                // Function version 4 is requested under the same schema condition as the offline
                // pages string, and 3 otherwise.
                if (loginInfo.IsSameUser &&
                    SessionManager.Instance.BackupDatabaseManager.IsServerSchemaVersionMin(4, 8))
                {
                    functionVersion = 4;
                }
                else
                {
                    functionVersion = 3;
                }
                config = GetConfigurationWithAddonExtensionRetry(oldQueryID, loginInfo, flowFiltersStringToUpload, offlinePagesLastSyncDT, functionVersion);


                // When the server disables password saving, the local SavePassword flag is cleared
                // as well.
                if (!config.GeneralSettings.SavePasswordEnabled)
                {
                    _LoginConfiguration.SavePassword = false;
                }
                // if client does not support connection modes, use default from server
                if (!config.GeneralSettings.ConnectionModeNAV.HasValue)
                {
                    // With no ConnectionModeNAV value, the Portal platform defaults to Offline and
                    // every other platform to OnlineOffline.
                    if (MNPlatform.Inst.PlatformType == MNPlatformType.Portal)
                    {
                        config.GeneralSettings.ConnectionMode = ConnectionMode.Offline;
                    }
                    else
                    {
                        config.GeneralSettings.ConnectionMode = ConnectionMode.OnlineOffline;
                    }
                }
                else
                    config.GeneralSettings.ConnectionMode = config.GeneralSettings.ConnectionModeNAV.Value;

                // A mode that differs from the one this session started with stops here. With
                // ForceCurrentConnectionMode, a plain exception names both modes; otherwise
                // LoginModeChangedException carries the received config and flow filter string in
                // an InitConfigResult, the type accepted here as configResult.
                if (loginInfo.ConnectionMode != config.GeneralSettings.ConnectionMode)
                {
                    if (loginInfo.ForceCurrentConnectionMode)
                    {
                        throw new Exception("Other connection mode received from server: " + config.GeneralSettings.ConnectionMode + " (current: " + loginInfo.ConnectionMode + ")");
                    }
                    else
                    {
                        throw new LoginModeChangedException(new InitConfigResult(config, flowFiltersStringToUpload));
                    }
                }

                if (loginInfo.IsLogin)
                {
                    // A null O365 result is stored as empty strings, which overwrites any token or
                    // user saved before for this login.
                    SessionManager.Instance.SettingsByLogin.SaveSetting("O365Token", _O365AuthResult?.Token ?? string.Empty);
                    SessionManager.Instance.SettingsByLogin.SaveSetting("O365User", _O365AuthResult?.User ?? string.Empty);

                    // connection mode currently set by peer
                    if (config.GeneralSettings.IsConnectionModeSetByClient)
                    {
                        // client decides; restore previous session if necessary to avoid changing it
                        if (loginInfo.CurrentConnMode != CurrentConnectionMode.StrictAutoOnlineOffline)
                            loginInfo.CurrentConnMode = loginInfo.IsOffline
                                                            ? CurrentConnectionMode.Offline
                                                            : CurrentConnectionMode.Online;
                    }
                    else // peer decides; update current mode according to it
                    {
                        switch (config.GeneralSettings.ConnectionMode)
                        {
                            case ConnectionMode.Online:
                            case ConnectionMode.Offline:
                            case ConnectionMode.AutoOnlineOffline:
                            case ConnectionMode.StrictAutoOnlineOffline:
                                // The cast keeps the server mode as the current mode, which needs
                                // these four ConnectionMode members to have the same numeric
                                // values in CurrentConnectionMode.
                                loginInfo.CurrentConnMode = (CurrentConnectionMode)config.GeneralSettings.ConnectionMode;
                                break;
                            case ConnectionMode.OnlineOffline:
                                // OnlineOffline leaves the choice to the session state: an offline
                                // session becomes Offline and any other becomes Online.
                                loginInfo.CurrentConnMode = loginInfo.IsOffline
                                                            ? CurrentConnectionMode.Offline
                                                            : CurrentConnectionMode.Online;
                                break;
                        }
                    }
                }
            }
            else
            {
                config = configResult.Config;
            }
            try
            {
                // Runs inside the try, so during login a license failure is wrapped in
                // LoginException like any other error.
                LicenseHandling(false);

                // Background syncs leave the session's user info and general settings as they are
                // and skip the logo and icon downloads below.
                if (!loginInfo.IsBgSync)
                {
                    SessionManager.Instance.UserInfos = config.UserInfo;
                    SessionManager.Instance.GeneralSetting = config.GeneralSettings;

                    _ProgressView.CheckConfigurationIsProper(SessionManager.Instance.GeneralSetting.OfflineAdminEnabled);
                }
                // Assets and configuration are saved only when the server returned the QueryID
                // that was sent; with a different QueryID the config is returned unsaved.
                if (oldQueryID == config.ConfigInfo.QueryID)
                {
                    if (!loginInfo.IsBgSync)
                    {
                        // Logos are skipped for login-optimized configs, while app icons are
                        // always fetched on this path, with their counter starting at 0.
                        if (!config.IsLoginOptimized)
                        {
                            DownloadLogos(config);
                            _Cancellation.Check();
                        }
                        DownloadAppIcons(config, 0);
                        _Cancellation.Check();
                    }
                    SaveConfiguration(config, true, flowFilterXSDVersion, loginInfo.IsBgSync);
                    _Cancellation.Check();
                }


                Trace.LogInfo("ConfigurationDownloader::GetConfiguration: finished");

                return config;
            }
            catch (Exception ex)
            {
                // During login every error becomes a LoginException holding the session's
                // LoginConfiguration; otherwise the exception is thrown again.
                if (loginInfo.IsLogin)
                {
                    throw new LoginException(true, ex, SessionManager.Instance.LoginConfiguration);
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// First attempt, with the AES-encoded user name; both attempts send the same fixed version
        /// string and the same other arguments.
        /// </summary>
        private Config GetConfigurationWithAddonExtensionRetry(string oldQueryID, LoginInfo loginInfo, string flowFiltersStringToUpload, string offlinePagesLastSyncDT, int functionVersion)
        {
            try
            {
                return _Cancellation.CallSoap(() =>
                {
                    return SessionManager.Instance.SOAPCaller.GetConfiguration(
                       oldQueryID,
                       DeviceHelper.GetDeviceId(),
                       "4.9",
                       loginInfo.IsOffline,
                       loginInfo.IsAutoOnlineOffline,
                       CreateEncryptedUserName(),
                       flowFiltersStringToUpload,
                       offlinePagesLastSyncDT,
                       functionVersion);
                });
            }
            catch (Exception ex)
            {
                // Only an exception whose message contains EXTENSION_AUTHENTICATION_ERROR leads to
                // the second attempt; any other is rethrown unchanged.
                if (!ex.Message.Contains("EXTENSION_AUTHENTICATION_ERROR"))
                {
                    throw;
                }
                var cfg = GetConfigurationWithWeakEncryption(oldQueryID, loginInfo, flowFiltersStringToUpload, offlinePagesLastSyncDT, functionVersion);
                // The WeakUserNameEncryption setting is written only after the retry returns; if
                // the retry throws, the exception propagates and the setting is not saved.
                SessionManager.Instance.SettingsByLogin.SaveSetting("WeakUserNameEncryption", true);

                return cfg;
            }
        }

        private Config GetConfigurationWithWeakEncryption(string oldQueryID, LoginInfo loginInfo, string flowFiltersStringToUpload, string offlinePagesLastSyncDT, int functionVersion)
        {
            // The user name is built once, before the call, from the same CreateUserData string
            // the first attempt used.
            string userName = CreateWeakEncryptedUserName();
            return _Cancellation.CallSoap(() =>
                SessionManager.Instance.SOAPCaller.GetConfiguration(
                   oldQueryID,
                   DeviceHelper.GetDeviceId(),
                   "4.9",
                   loginInfo.IsOffline,
                   loginInfo.IsAutoOnlineOffline,
                   userName,
                   flowFiltersStringToUpload,
                   offlinePagesLastSyncDT,
                   functionVersion));
        }

        private string CreateWeakEncryptedUserName()
        {
            return CreateWeakEncryptedUserName(CreateUserData());
        }

        public static string CreateWeakEncryptedUserName(LoginConfiguration loginConfig, O365AuthResult o365Result)
        {
            // Static counterpart for callers that hold a configuration and an O365 result but no
            // downloader.
            return CreateWeakEncryptedUserName(CreateUserData(loginConfig, o365Result));
        }

        /// <summary>
        /// weak user name encryption 
        /// </summary>
        /// <param name="userData"></param>
        /// <returns></returns>
        private static string CreateWeakEncryptedUserName(string userData)
        {
            /* 
             * The length of the user name, password and domain is not checked here,
             * as the client does not remember the real user/pass, so it can not create it again.
             */
            string encUserData = StringHelper.Base64Encode(userData);

            // The Base64 text of userData is interleaved with filler: after each real character
            // one random character from the Base64 alphabet is appended, so real characters sit at
            // even positions.
            StringBuilder stringBuilder = new StringBuilder();
            // A new Random is created on each call, so the filler characters may differ between
            // two encodings of the same data.
            Random rand = new Random();
            System.String charset = @"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

            // control string has no "=" so they are removed before append to resulting string
            foreach (char item in encUserData.TrimEnd('='))
            {
                stringBuilder.Append(item);
                int next = rand.Next(charset.Length);
                stringBuilder.Append(charset[next]);
            }

            // Trailing '=' was removed before interleaving and is added back here to reach a
            // multiple of 4. Example: a 3-character body becomes 6 characters and gets two '='; a
            // 4-character body becomes 8 and gets none.
            while (stringBuilder.Length % 4 != 0)
            {
                stringBuilder.Append("=");
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Builds the offline-page list sent with the configuration request: one line for each
        /// offline page that has a stored last-modified time in dbManager.
        /// </summary>
        private static string BuildOfflinePageLastSyncDTString(IDatabaseManager dbManager)
        {
            List<KeyValuePair<Page, string>> pairs = new List<KeyValuePair<Page, string>>();

            var allofflinepages = new SchemaHandler().LoadOfflinePages();

            foreach (var page in allofflinepages)
            {
                var dt = new DateTimeFieldValue(dbManager.LoadSettingPageLastModified(page));
                // Pages whose stored time is the minimum value are left out, so the result is an
                // empty string when no page has one.
                if (!dt.IsMinValue)
                {
                    pairs.Add(new KeyValuePair<Page, string>(page, dt.GetReal()));
                }
            }

            StringBuilder builder = new StringBuilder();
            //format: "pagename1 <TAB> lastModified1 <CRLF> ..."
            for (int i = 0; i < pairs.Count; i++)
            {
                var pair = pairs[i];
                builder.AppendFormat("{0}\t{1}", pair.Key.Name, pair.Value);
                // Lines are joined with AppendLine and the last one gets no line break. Example:
                // pages A and B give "A", tab, A's time, a line break, then "B", tab, B's time.
                if (i != pairs.Count - 1) builder.AppendLine();
            }

            return builder.ToString();
        }

        #endregion
    }
}
