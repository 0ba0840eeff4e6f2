/*
 * Runs the login-time configuration sync. The two-argument Download calls the four-argument
 * Download. That method compares the stored query ID with the one the server returns in its
 * configuration. On a match it loads the cached schema through LoadCache. On a mismatch it wipes
 * databases and files (DeleteDatabaseAndFiles), stores the new configuration (SaveConfiguration)
 * and fetches the schema (DownloadSchema), then synchronizes data down. The methods share the
 * _Config, _Pages and NotActiveLiveDbManager fields and the SessionManager singleton.
 * SessionManager.Create must run before anything reads the session's database managers, and
 * failures are rethrown or wrapped as LoginException or ConfigLoadedException.
 */
using System.Collections.Generic;
using System.Linq;
using AldeLin.Common;
using AldeLin.Login;
using AldeLin.Model.Configuration;
using AldeLin.Synchronization;
using AldeLin.Utils;
using AldeLin.WebService.Exceptions;
using System.IO;
using System.Xml.Linq;
using System;
using System.Text;
using AldeLin.Card;
using AldeLin.Database;
using AldeLin.Model.AldeLinConfiguration;
using AldeLin.Resources.Strings;
using AldeLin.Card.FieldValues;
using AldeLin.Offline;
using AldeLin.Model;
using AldeLin.WebService;

namespace AldeLin
{
    public partial class ConfigurationDownloader : ICancelable
    {
        /// <summary>
        /// Builds tab-separated lines of PageName, FieldName, RealValue and VisibleValue. A page is
        /// included in full once any of its flow filters changed after "FFLastUploadTime". Example:
        /// filters A (page P, time 5), B (P, 1) and C (Q, 2) with stored time 3 give changed {A}
        /// and pages {P}. The output is the lines for A and B, and newestModifiedTime is 5.
        /// </summary>
        private static string BuildFlowFiltersToUploadString(IDatabaseManager dbManager, out long? newestModifiedTime)
        {
            // The threshold comes from the dbManager argument, but the filters themselves come
            // from the session's live database manager.
            long lastUploadTime = (long)dbManager.LoadSettingULong("FFLastUploadTime");
            IList<FlowFilterItem> flowFilters = SessionManager.Instance.DatabaseManager.GetFlowFilters();
            // The comparison is strict, so a filter whose time equals the stored stamp is skipped.
            // A null ModifiedTime compares false and is never treated as changed.
            IList<FlowFilterItem> changedFlowFilters = flowFilters.Where(ff => ff.ModifiedTime > lastUploadTime).ToList();

            newestModifiedTime = null;
            // With nothing changed the result is an empty string and newestModifiedTime stays
            // null, so SaveConfiguration leaves the stored stamp as it is.
            if (changedFlowFilters.Count() == 0) return string.Empty;

            // Every item in changedFlowFilters has a non-null ModifiedTime because of the filter
            // above, so Max has a value here.
            newestModifiedTime = (changedFlowFilters.Max(c => c.ModifiedTime)).Value;

            // Collects each page name once, in the order the changed filters first mention it.
            List<string> changedPageNames = new List<string>();
            foreach (FlowFilterItem changedFlowFilter in changedFlowFilters)
            {
                // add the page name of this flow filter if not exist
                if (!changedPageNames.Any(pn => pn == changedFlowFilter.PageName))
                {
                    changedPageNames.Add(changedFlowFilter.PageName);
                }
            }

            // in case any flow filter added to changedPageNames earlier, re-build the entire list for that page name
            List<FlowFilterItem> entireListPerPageName = new List<FlowFilterItem>();
            foreach (string pageName in changedPageNames)
            {
                // Lines are grouped by page in that first-seen order, and keep the database order
                // within each page.
                entireListPerPageName.AddRange(flowFilters.Where(ff => ff.PageName == pageName));

            }
            
            StringBuilder flowFilterStringBuilder = new StringBuilder();
            for (int i = 0; i < entireListPerPageName.Count; i++)
            {
                FlowFilterItem item = entireListPerPageName[i];
                flowFilterStringBuilder.AppendFormat("{0}\t{1}\t{2}\t{3}", item.PageName, item.FieldName, item.RealValue, item.VisibleValue);
                // A line break goes only between entries, so the string never ends with a newline.
                if (i != entireListPerPageName.Count - 1)
                {
                    flowFilterStringBuilder.AppendLine();
                }
            }
            return flowFilterStringBuilder.ToString();
        }

        /// <summary>
        /// Applies the same threshold as BuildFlowFiltersToUploadString, but hands back the full
        /// list and the changed subset instead of a string.
        /// </summary>
        private static void GetModifiedFlowFilters(IDatabaseManager lastTimeDbManager, out IList<FlowFilterItem> flowFilters, out IList<FlowFilterItem> changedFlowFilters)
        {
            long lastUploadTime = (long)lastTimeDbManager.LoadSettingULong("FFLastUploadTime");
            flowFilters = SessionManager.Instance.DatabaseManager.GetFlowFilters();
            changedFlowFilters = flowFilters.Where(ff => ff.ModifiedTime > lastUploadTime).ToList();
        }

        /// <summary>
        /// Writes the server configuration into the backup database and, except during background
        /// sync, into the per-login settings. "FFLastUploadTime" moves only when a non-null time is
        /// passed, and Download always passes null. GPS data is uploaded only when uploadAlso is
        /// set and the platform supports GPS.
        /// </summary>
        private void SaveConfiguration(Config config, bool uploadAlso, long? ffNewestModifiedTime, bool isBgSync)
        {
            Trace.LogInfo("ConfigurationDownloader::SaveConfiguration: called");
            if (!isBgSync)
            {
                // Existing user info is deleted before inserting, so the stored set is replaced
                // rather than merged.
                SessionManager.Instance.SettingsByLogin.DeleteAllUserInfo();
                SessionManager.Instance.SettingsByLogin.InsertUserInfo(config.UserInfo);
                SessionManager.Instance.SettingsByLogin.InsertThemeColors(config.ThemeColors);
            }
            SessionManager.Instance.BackupDatabaseManager.SaveSetting("AddonVersionMajor", config.ConfigInfo.AddonVersionMajor);
            SessionManager.Instance.BackupDatabaseManager.SaveSetting("AddonVersionMinor", config.ConfigInfo.AddonVersionMinor);
            SessionManager.Instance.BackupDatabaseManager.InsertNoSeries(config.NoSeries);
            SessionManager.Instance.BackupDatabaseManager.InsertFlowFilters(config.FlowFilters);
            if(ffNewestModifiedTime != null)
                SessionManager.Instance.BackupDatabaseManager.SaveSetting("FFLastUploadTime", (ulong)ffNewestModifiedTime.Value);
            SessionManager.Instance.BackupDatabaseManager.InsertExchangeRates(config.ExchangeRates);
            if (uploadAlso && MNPlatform.Inst.PlatformBehavior.IsGPSSupported)
            {
                SessionManager.Instance.GPSTrackingManager.UploadAndDelete();

            }
            // Also uploads locally changed key selections when uploadAlso is set, merging them
            // into config.UserKeySelections before saving.
            UploadAndSaveUserKeySelections(config, uploadAlso, SessionManager.Instance.BackupDatabaseManager);
            SessionManager.Instance.BackupDatabaseManager.SaveSetting("ServerTime", DateTimeFieldValue.DateToRealValue(config.ConfigInfo.ServerDate));
            if(!isBgSync)
            {
                SessionManager.Instance.SettingsByLogin.SaveGeneralSetting(config.GeneralSettings);
                SessionManager.Instance.SettingsByLogin.SaveSetting("ServerTimeZone", config.ConfigInfo.ServerTimeZone);
                SessionManager.Instance.SettingsByLogin.SaveSetting("UpDateFormat", config.ConfigInfo.UPDateFormat);
                SessionManager.Instance.SettingsByLogin.SaveSetting("UpDateTimeFormat", config.ConfigInfo.UPDateTimeFormat);
                SessionManager.Instance.SettingsByLogin.SaveSetting("UpDecimalSeparator", config.ConfigInfo.UPDecimalSeparator);
                SessionManager.Instance.SettingsByLogin.SaveSetting("UpMessagePartDoesNotExists", config.ConfigInfo.UPMessagePartAlreadyDeleted);
                SessionManager.Instance.SettingsByLogin.SaveSetting("UpMessagePartOtherUser", config.ConfigInfo.UPMessagePartOtherUserHasModified);
                // These are static members, so the server formats and time zone take effect
                // process-wide for every later use of these field-value classes.
                DateTimeFieldValue.UP_FILTER_FORMAT = config.ConfigInfo.UPDateTimeFormat;
                DateTimeFieldValue.TIME_ZONE = config.ConfigInfo.ServerTimeZone;
                DateFieldValue.UP_FILTER_FORMAT = config.ConfigInfo.UPDateFormat;
                DecimalFieldValue.UP_FILTER_SEPARATOR = config.ConfigInfo.UPDecimalSeparator;
            }
            Trace.LogInfo("ConfigurationDownloader::SaveConfiguration: finished");
        }

        /// <summary>
        /// Merges locally modified key selections into the server list by PageNo and saves the
        /// result to the backup database. When uploadAlso is set, it uploads each selection changed
        /// after "UKSBeforeLastUploadTime" and shifts the stamps: the old "UKSLastUploadTime"
        /// becomes "UKSBeforeLastUploadTime". Example: stamps 100 and 200 with local items at 150
        /// and 250 uploads both. It then saves 200 and 250.
        /// </summary>
        private void UploadAndSaveUserKeySelections(Config config, bool uploadAlso, IDatabaseManager backupDbManager)
        {
            // Sorted oldest first, so lastModifiedForSave ends up as the time of the newest
            // uploaded selection.
            IList<UserKeySelection> modifiedUKSelectionsToUpload = SessionManager.Instance.DatabaseManager.GetModifiedUserKeySelections().OrderBy(uks => uks.ModifiedTime).ToList();
            List<UserKeySelection> serverUKSelections = config.UserKeySelections;
            long lastUploadTime = (long)backupDbManager.LoadSettingULong("UKSBeforeLastUploadTime");
            long oldLastUploadTime = (long)backupDbManager.LoadSettingULong("UKSLastUploadTime");
            // If nothing is uploaded, the saved stamp becomes the current UTC time in ticks.
            long lastModifiedForSave = DateTime.Now.ToUniversalTime().Ticks;
            foreach (UserKeySelection localKeySelection in modifiedUKSelectionsToUpload)
            {
                // Compares against the stamp from before the previous upload, so selections
                // already sent after that earlier stamp are sent again.
                if (uploadAlso && localKeySelection.ModifiedTime > lastUploadTime)
                {
                    // Each selection is a separate SOAP call routed through the cancellation
                    // helper.
                    _Cancellation.CallSoap(delegate { SessionManager.Instance.SOAPCaller.UploadUserKeySelection(localKeySelection.PageNo, localKeySelection.KeyNo, localKeySelection.Ascending); });
                    lastModifiedForSave = localKeySelection.ModifiedTime.Value;
                }
                bool found = false;
                foreach (UserKeySelection serverKeySelection in serverUKSelections)
                {
                    // Matching uses PageNo alone. Only the first server entry for a page is
                    // overwritten.
                    if (localKeySelection.PageNo == serverKeySelection.PageNo)
                    {
                        serverKeySelection.KeyNo = localKeySelection.KeyNo;
                        serverKeySelection.Ascending = localKeySelection.Ascending;
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    // A local selection with no server entry for its page is appended, marked
                    // NotModified.
                    UserKeySelection uks = new UserKeySelection() { PageNo = localKeySelection.PageNo, KeyNo = localKeySelection.KeyNo, Ascending = localKeySelection.Ascending, Status = UserKeySelection.State.NotModified };
                    // serverUKSelections is the same list object as config.UserKeySelections, so
                    // the configuration itself gains the new entry.
                    serverUKSelections.Add(uks);
                }
            }
            // Checks for cancellation after all uploads and before anything is written to the
            // backup database.
            _Cancellation.Check();
            backupDbManager.InsertUserKeySelections(serverUKSelections);
            // Stamps advance only when an upload pass ran. Otherwise both keep their values.
            if (uploadAlso)
            {
                backupDbManager.SaveSetting("UKSBeforeLastUploadTime", (ulong)oldLastUploadTime);
                backupDbManager.SaveSetting("UKSLastUploadTime", (ulong)lastModifiedForSave);
            }
        }

        /// <summary>
        /// True only when a stored schema exists and the backup database records that offline data
        /// was downloaded.
        /// </summary>
        public static bool HasOfflineDatabase(IDatabaseManager backupDbManager)
        {
            return new SchemaHandler().DoesExist() && backupDbManager.LoadSettingBool("SETTINGS_OFFLINE_DATA_DOWNLOADED");
        }

        private bool ArePendingOfflineChanges()
        {
            return SessionManager.Instance.DatabaseManager.ArePendingOfflineChanges();
        }

        /// <summary>
        /// Looks for a fixed server message in the exception or its direct inner exception. Deeper
        /// nesting is not searched.
        /// </summary>
        private static bool IsThereArePendingUploadedModificationsException(Exception ex)
        {
            return ex.Message.Contains("Offline Admin Error: There are any pending log entries.") ||
                ex.InnerException != null && ex.InnerException.Message.Contains("Offline Admin Error: There are any pending log entries.");
        }

        /// <summary>
        /// Returns _Pages, or null when the user declines to lose offline changes. serverCalled
        /// reports whether GetConfiguration, DownloadSchema or SynchDown was reached. With download
        /// false, only the cached schema is loaded.
        /// </summary>
        private List<Page> Download(LoginInfo loginInfo, bool download, InitConfigResult configResult, out bool serverCalled)
        {
            Trace.LogInfo("ConfigurationDownloader::Download: called");
            serverCalled = false;
            bool loginModeChanged = false;
            bool homePageShouldBeShown = false;
            try
            {
                // Cleared so the later null checks tell whether a configuration was fetched during
                // this call.
                _Config = null;
                bool reloadMessageCanBeDisplayed = true;
                // On an online login into an already initialized session, the configuration is
                // fetched early so a schema change can be confirmed with the user before the
                // session is recreated.
                if (loginInfo.Type == LoginType.Online && SessionManager.Instance.Initialized)
                {
                    reloadMessageCanBeDisplayed = false;
                    // "0" is the fallback query ID when neither database holds one.
                    string queryID = "0";
                    if (loginInfo.IsSameUser)
                    {
                        // The backup database is consulted first, and the live database only when
                        // the backup value is null or empty.
                        string im_backupDB = SessionManager.Instance.BackupDatabaseManager.LoadSetting(MNPlatform.Inst.PlatformBehavior.SETTINGS_QUERY_ID);
                        if (string.IsNullOrEmpty(im_backupDB))
                        {
                            im_backupDB = SessionManager.Instance.DatabaseManager.LoadSetting(MNPlatform.Inst.PlatformBehavior.SETTINGS_QUERY_ID);
                        }
                        if (!string.IsNullOrEmpty(im_backupDB))
                        {
                            queryID = im_backupDB;
                        }
                        serverCalled = true;
                        _Config = GetConfiguration(queryID, loginInfo, configResult);
                    }
                    // For a different user _Config is still null here, but the || short-circuits
                    // before ConfigInfo is read.
                    if (!loginInfo.IsSameUser || queryID != _Config.ConfigInfo.QueryID)
                    {
                        if (!ShowOfflineChangesLoseOnDownloadingSchema(!loginInfo.IsSameUser))
                        {
                            // Returning here still runs the finally block, which updates the login
                            // configuration.
                            return null;
                        }
                    }
                }
                // Refresh keeps the current session. Other login types recreate it on the active
                // live database type, carrying over the O365 result.
                if (loginInfo.Type != LoginType.Refresh)
                {
                    DatabaseType currentDbType = DatabaseManagerCommon.GetActiveLiveDbType();
                    O365AuthResult authResult = SessionManager.Instance == null ? null : SessionManager.Instance.O365AuthResult;
                    SessionManager.Create(_LoginConfiguration, currentDbType, authResult);
                }    
                // Only a configuration fetched earlier in this call is applied, and never during
                // background sync.
                if (_Config != null && !loginInfo.IsBgSync)
                {
                    SessionManager.Instance.UserInfos = _Config.UserInfo;
                    SessionManager.Instance.GeneralSetting = _Config.GeneralSettings;
                }
                if (download)
                {
                    string im_backupDB = SessionManager.Instance.BackupDatabaseManager.LoadSetting(MNPlatform.Inst.PlatformBehavior.SETTINGS_QUERY_ID);
                    if(string.IsNullOrEmpty(im_backupDB))
                    {
                        im_backupDB = SessionManager.Instance.DatabaseManager.LoadSetting(MNPlatform.Inst.PlatformBehavior.SETTINGS_QUERY_ID);
                    }
                    string queryID = string.IsNullOrEmpty(im_backupDB) ? "0" : im_backupDB;
                    if (!loginInfo.IsSameUser)
                    {
                        // A different user always compares against "0", whatever query ID is
                        // stored.
                        queryID = "0"; //invalidated lazy loads
                    }
                    // The same user reuses the configuration fetched earlier when one exists,
                    // avoiding a second server call.
                    if (!loginInfo.IsSameUser || _Config == null)
                    {
                        serverCalled = true;
                        _Config = GetConfiguration(queryID, loginInfo, configResult);
                    }
                    homePageShouldBeShown = true;
                    bool isCacheLoaded = false;
                    // A query ID mismatch means the stored schema cannot be used. Background sync
                    // aborts with ConfigChangedException instead of rebuilding.
                    if (queryID != _Config.ConfigInfo.QueryID)
                    {
                        if (loginInfo.IsBgSync)
                        {
                            throw new ConfigChangedException();
                        }
                        // reloadMessageCanBeDisplayed is false when the user was already asked
                        // earlier in this call, so the prompt is shown only once.
                        if ((loginInfo.Type == LoginType.Online || loginInfo.Type == LoginType.Offline) && reloadMessageCanBeDisplayed)
                        {
                            if (!ShowOfflineChangesLoseOnDownloadingSchema(!loginInfo.IsSameUser))
                            {
                                // If the user declines, an offline same-user login falls back to
                                // the cached schema. Every other case aborts with null.
                                if (loginInfo.Type == LoginType.Offline && loginInfo.IsSameUser)
                                {
                                    LoadCache(loginInfo);
                                    isCacheLoaded = true;
                                }
                                else
                                {
                                    return null;
                                }
                            }
                        }
                        if (!isCacheLoaded)
                        {
                            // all is true when the schema changed or the user differs. In that
                            // case the backup database and downloaded cacheable files are deleted
                            // too.
                            DeleteDatabaseAndFiles(_Config.ConfigInfo.IsDbSchemaChanged || !loginInfo.IsSameUser);
                            if (!_Config.IsLoginOptimized)
                                DownloadLogos(_Config);
                            // uploadAlso is true here and the flow-filter time is null, so
                            // "FFLastUploadTime" is not advanced on this path.
                            SaveConfiguration(_Config, true, null, loginInfo.IsBgSync);
                            serverCalled = true;
                            DownloadSchema(_Config.ConfigInfo.QueryID, loginInfo);
                        }
                    }
                    else
                    {
                        LoadCache(loginInfo);
                    }
                    // Skipped only when the cache was loaded after the user declined. Both the
                    // matching-ID path and the rebuilt-schema path continue to data sync.
                    if(!isCacheLoaded)
                    {
                        serverCalled = true;
                        if (loginInfo.Goal == LoginGoal.LoginOffline || loginInfo.Goal == LoginGoal.LoginOnline || loginInfo.Goal == LoginGoal.GoOffline || loginInfo.Goal == LoginGoal.GoOnline)
                        {
                            // For these four goals, statuses of pending change-log items are
                            // refreshed from the server before syncing down.
                            new OfflineChangeUploader(null, _ProgressView).RefreshStatusesSync(new ChangeLogItemLoader().LoadChangeLogItems(UploadNeededType.UploadedNeededPendingOnly));
                        }
                        // The first argument is true for every login type other than Online.
                        SynchDown(!(loginInfo.Type == LoginType.Online), loginInfo.IsBgSync);
                    }
                }
                else
                {
                    // Without a download, an offline login re-checks the password against the
                    // saved login configuration.
                    if (loginInfo.Goal == LoginGoal.LoginOffline)
                    {
                        LoginConfiguration currentLoginConfiguration = LoginConfigurationHelper.GetConfiguration(_LoginConfiguration.ConfigurationName);
                        if (_LoginConfiguration.Password != currentLoginConfiguration.Password)
                        {
                            throw new InvalidCredentialsException();
                        }
                    }
                    LoadCache(loginInfo);
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                // Cancellation is rethrown unchanged, bypassing the wrapping and cache fallback
                // below.
                if(ex is CancelledException)
                {
                    throw;
                }
                // Each branch of this inner try throws, so the catch below always decides the
                // final exception type.
                try
                {
                    if (ex is InvalidCredentialsException)
                    {
                        throw;
                    }
                    else if(ex is LoginModeChangedException)
                    {
                        // Flags the finally block to skip updating the login configuration.
                        loginModeChanged = true;
                        throw;
                    }
                    else if (loginInfo.IsBgSync)
                    {
                        throw;
                    }
                    else if(IsThereArePendingUploadedModificationsException(ex))
                    {
                        throw;
                    }
                    else
                    {

                        // Fallback for remaining errors: a non-online login with an existing
                        // offline database loads the cache and reports the original error inside
                        // ConfigLoadedException.
                        bool isOfflineOrRefreshFromPrevious = false;
                        try 
                        {
                            // A failure while checking is logged and treated as having no offline
                            // database.
                            isOfflineOrRefreshFromPrevious = loginInfo.Type != LoginType.Online && HasOfflineDatabase(SessionManager.Instance.BackupDatabaseManager);
                        } catch(Exception newEx)
                        {
                            Trace.LogError(newEx);
                        }

                        if(isOfflineOrRefreshFromPrevious)
                        {
                            LoadCache(loginInfo);
                            throw new ConfigLoadedException(ex);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                catch(Exception newEx)
                {
                    // LoginException and LoginModeChangedException pass through, as does
                    // everything when this is not a login. Other errors are wrapped, and
                    // background sync never asks for the home page.
                    if (newEx is LoginException || newEx is LoginModeChangedException || !loginInfo.IsLogin)
                     {
                        throw newEx;
                    }
                    throw new LoginException(loginInfo.IsBgSync ? false : homePageShouldBeShown, newEx, SessionManager.Instance.LoginConfiguration);
                }
            }
            finally
            {
                // Runs on success, on a null return and on errors. It copies the backup database's
                // query ID into the named login configuration, when a name exists.
                if (!loginModeChanged)
                {
                    string configuration_name = LoginConfigurationManager.Instance.GetName(_LoginConfiguration);
                    if (!string.IsNullOrEmpty(configuration_name))
                    {
                        LoginConfigurationManager.Instance.Update(_LoginConfiguration,
                            SessionManager.Instance.BackupDatabaseManager.LoadSetting(MNPlatform.Inst.PlatformBehavior.SETTINGS_QUERY_ID), configuration_name);
                    }
                }
            }
            // _Pages is set by LoadCache or DownloadSchema during this call.
            return _Pages;
        }

        /// <summary>
        /// The returned flag is the inner call's serverCalled value. When the error matches the
        /// pending-log message, a warning is shown and the call is retried with download false,
        /// which only loads the cache. The InnerException check also lets a match wrapped once in
        /// LoginException trigger the retry.
        /// </summary>
        private bool Download(LoginInfo loginInfo, InitConfigResult configResult)
        {
            bool homePageShouldBeShown;
            try
            {
                _Pages = Download(loginInfo, true, configResult, out homePageShouldBeShown);
            }
            catch (Exception ex)
            {
                if (!IsThereArePendingUploadedModificationsException(ex))
                {
                    throw;
                }
                else
                {
                    _ProgressView.ShowWarning(Strings.OFFLINE_MODIFICATION_SYNCH_NEEDED_WARNING);
                    _Pages = Download(loginInfo, false, configResult, out homePageShouldBeShown);
                }
            }
            return homePageShouldBeShown;
        }

        /// <summary>
        /// Background sync reuses pages from the current session configuration. Other logins
        /// rebuild the session from the stored schema, initialize the theme, and ensure card tables
        /// in both the backup and live databases. On Portal the other live database gets the tables
        /// too, and logins merge the last card IDs into the backup database.
        /// </summary>
        private void LoadCache(LoginInfo loginInfo)
        {
            Trace.LogInfo("ConfigurationDownloader::LoadCache: called");
            _ProgressView.ProgressMessage = Strings.LOGIN_LOAD;
            _Cancellation.Check();
            if (loginInfo.IsBgSync)
            {
                _Pages = SessionManager.Instance.Configuration.Pages.ToList();
            }
            else
            {
                _Pages = InitSessionManager(loginInfo);
                ThemeManager.Instance.Initialize(SessionManager.Instance.SettingsByLogin);
                CreateTableForCards(new IDatabaseManager[] { SessionManager.Instance.BackupDatabaseManager, SessionManager.Instance.DatabaseManager });
            }
            if (MNPlatform.Inst.PlatformType == MNPlatformType.Portal)
            {
                DatabaseType typeOfCurrentDb;
                DatabaseManagerCommon.GetActiveLiveDbType(out typeOfCurrentDb);
                DatabaseType typeOfNotCurrentDb = typeOfCurrentDb;
                NotActiveLiveDbManager = MNPlatform.Inst.CreateDatabaseManager(typeOfNotCurrentDb, null);

                // The manager is disposed as soon as its tables are created.
                using (NotActiveLiveDbManager)
                {
                    CreateTableForCards(new IDatabaseManager[] { NotActiveLiveDbManager });
                }
            }
            if (loginInfo.IsLogin)
            {
                MergeLastCardIdsToBackupDb();
            }
            Trace.LogInfo("ConfigurationDownloader::LoadCache: finished");
        }

        /// <summary>
        /// Loads pages for the connection mode and initializes the session with them. User info
        /// comes from per-login settings. When those are empty it is read from the live database
        /// and copied into the settings. Initialized is set only after this setup.
        /// </summary>
        public static List<Page> InitSessionManager(LoginInfo loginInfo)
        {
            List<Page> pages = new SchemaHandler().Load(loginInfo.CurrentConnMode);
            SessionManager.Instance.InitWithConfiguration(new AldeLin.Configuration(pages));
            SessionManager.Instance.UserInfos = SessionManager.Instance.SettingsByLogin.GetUserInfo();
            if (SessionManager.Instance.UserInfos.Count == 0)
            {
                SessionManager.Instance.UserInfos = SessionManager.Instance.DatabaseManager.GetUserInfo();
                SessionManager.Instance.SettingsByLogin.InsertUserInfo(SessionManager.Instance.UserInfos);
            }
            SessionManager.Instance.GeneralSetting = SessionManager.Instance.SettingsByLogin.LoadGeneralSetting();
            SessionManager.Instance.Initialized = true;
            return pages;
        }

        /// <summary>
        /// Downloads and parses the schema documents, then saves and assembles them into _Pages. It
        /// creates card tables and fetches blobs and scripts. forceRefresh is true for a different
        /// user and is passed to every blob and script download.
        /// </summary>
        private void DownloadSchema(string currentQueryID, LoginInfo loginInfo)
        {
            Trace.LogInfo("ConfigurationDownloader::DownloadSchema: called");
            _ProgressView.ProgressMessage = Strings.LOGIN_DOWNLOAD_SCHEMA;
            bool forceRefresh = !loginInfo.IsSameUser;
            SchemaHandler schemaHandler = new SchemaHandler();
            XDocument pagesDocument, languageDocument, blobDocuments, authenticationDocuments, metaDataInformation, flowFilteringDocuments;
            List<AldeLinPage> pages;
            List<AldeLinField> fields;
            List<AldeLinRelation> relations;
            List<AldeLinCondition> conditions;
            List<AldeLinOperation> operations;
            List<AldeLinFilter> filters;
            // Every parsed document and list is returned through out parameters and passed as is
            // to SaveAndAssemble.
            schemaHandler.DownloadAndParse(currentQueryID, out pagesDocument, out languageDocument, out blobDocuments,
                out authenticationDocuments, out metaDataInformation, out flowFilteringDocuments, out pages, out fields,
                out relations, out conditions, out operations, out filters);
            _ProgressView.ProgressMessage = Strings.LOGIN_SAVE;
            _Pages = schemaHandler.SaveAndAssemble(pagesDocument, languageDocument, blobDocuments, authenticationDocuments,
                metaDataInformation, flowFilteringDocuments, pages, fields, relations, conditions, operations, filters, loginInfo.CurrentConnMode);
            CreateTableForCards(new IDatabaseManager[] { SessionManager.Instance.BackupDatabaseManager, SessionManager.Instance.DatabaseManager });

            if (MNPlatform.Inst.PlatformType == MNPlatformType.Portal)
            {
                DatabaseType typeOfCurrentDb;
                DatabaseManagerCommon.GetActiveLiveDbType(out typeOfCurrentDb);
                DatabaseType typeOfNotCurrentDb = typeOfCurrentDb;
                NotActiveLiveDbManager = MNPlatform.Inst.CreateDatabaseManager(typeOfNotCurrentDb, null);

                using (NotActiveLiveDbManager)
                {
                    CreateTableForCards(new IDatabaseManager[] { NotActiveLiveDbManager });
                }
            }

            if (loginInfo.IsLogin)
            {
                MergeLastCardIdsToBackupDb();
            }

            if (!_Config.IsLoginOptimized)
            {
                DownloadConfigBlobs(forceRefresh);
                if (MNPlatform.Inst.PlatformBehavior.IsJSSupported)
                {
                    // The global script template is fetched and merged into the pages only when at
                    // least one page template was downloaded.
                    bool atLeaseOneDownloaded = DownloadScriptTemplates(forceRefresh);
                    if (atLeaseOneDownloaded)
                    {
                        DownloadGlobalScriptTemplate();
                        JavaScriptExecutor.MergeScriptTemplates(_Pages);
                    }
                }
            }
            else
            {
                DownloadOptimizedConfigBlobs(forceRefresh);
                if (MNPlatform.Inst.PlatformBehavior.IsJSSupported)
                {
                    DownloadOptimizedScriptTemplates(forceRefresh);
                }
            }
            // The query ID is written only after every earlier step here has succeeded.
            SessionManager.Instance.BackupDatabaseManager.SaveSetting(MNPlatform.Inst.PlatformBehavior.SETTINGS_QUERY_ID, currentQueryID);
            LoginConfigurationManager.Instance.Update(_LoginConfiguration, currentQueryID, _LoginConfiguration.ConfigurationName);
            SessionManager.Instance.Initialized = true;
            Trace.LogInfo("ConfigurationDownloader::DownloadSchema: finished");
        }

        private void DownloadConfigBlobs(bool forceRefresh)
        {
            DownloadPictures(forceRefresh);
            DownloadPrintingTemplates(forceRefresh);
        }

        /// <summary>
        /// Only offline pages get card tables. The LINQ query is deferred and re-evaluated for each
        /// manager.
        /// </summary>
        private void CreateTableForCards(IDatabaseManager[] dbManagers)
        {
            IEnumerable<Page> offlinePages = from p in _Pages where p.IsOffline select p;
            foreach (IDatabaseManager dbManager in dbManagers)
            {
                dbManager.CreateTableForCards(offlinePages);
            }
        }

        /// <summary>
        /// Always removes the stored schema, "HIDDENFIELDS_" settings, offline files, logos, script
        /// templates and the icons directory. all also deletes the backup database and cached
        /// downloaded files. Otherwise the backup database is kept.
        /// </summary>
        private void DeleteDatabaseAndFiles(bool all)
        {
            RecreateDatabases(false, !all);
            new SchemaHandler().Delete();
            SessionManager.Instance.AppSettings.ClearSettingStartsWith("HIDDENFIELDS_");
            new OfflineFileHelper().DeleteAll();
            if(all)
            {
                SessionManager.Instance.CacheableFileDownloader.DeleteFiles(false);
            }
            foreach (string logoPath in MNPlatform.Inst.FileHelper.GetLogoImagePathes())
            {
                MNPlatform.Inst.SystemFileHelper.DeleteFile(logoPath);
            }
            foreach (string jsPath in MNPlatform.Inst.FileHelper.GetScriptTemplates())
            {
                MNPlatform.Inst.SystemFileHelper.DeleteFile(jsPath);
            }
            MNPlatform.Inst.SystemFileHelper.DeleteDirectory(MNPlatform.Inst.SystemFileHelper.CombinePath(
                    MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), MNPlatform.Inst.FileHelper.GetIconsDirectory()));
        }

        /// <summary>
        /// Closes and reinitializes the live, backup and other live database managers in that
        /// order. closeOnly skips every delete. keepBackup skips only the backup delete.
        /// </summary>
        private void RecreateDatabases(bool closeOnly, bool keepBackup)
        {
            SessionManager.Instance.DatabaseManager.CloseDb();
            if (!closeOnly)
            {
                SessionManager.Instance.DatabaseManager.DatabaseBackupHandler.DeleteDatabase(
                    SessionManager.Instance.DatabaseManager.DbTypePostFix);
            }
            SessionManager.Instance.DatabaseManager.Initialize();

            SessionManager.Instance.BackupDatabaseManager.CloseDb();
            if (!closeOnly && !keepBackup)
            {
                SessionManager.Instance.BackupDatabaseManager.DatabaseBackupHandler.DeleteDatabase(
                    SessionManager.Instance.BackupDatabaseManager.DbTypePostFix);
            }
            SessionManager.Instance.BackupDatabaseManager.Initialize();

            DatabaseType typeOfCurrentDb;
            DatabaseManagerCommon.GetActiveLiveDbType(out typeOfCurrentDb);
            DatabaseType typeOfNotCurrentDb = typeOfCurrentDb;

            NotActiveLiveDbManager = MNPlatform.Inst.CreateDatabaseManager(typeOfNotCurrentDb, null);
            // The temporary manager is disposed when this block ends, after Initialize.
            using (NotActiveLiveDbManager)
            {   
                NotActiveLiveDbManager.CloseDb();
                if (!closeOnly)
                {
                    NotActiveLiveDbManager.DatabaseBackupHandler.DeleteDatabase(
                        NotActiveLiveDbManager.DbTypePostFix);
                }
                NotActiveLiveDbManager.Initialize();
            }
        }
    }
}
