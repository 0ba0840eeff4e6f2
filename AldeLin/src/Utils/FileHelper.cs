/*
 * Builds file-system paths for the current login configuration's assets (page and field images,
 * logos, printing and script templates), lists the ones already stored, and migrates older file
 * layouts into per-configuration folders. Asset names follow a Prefix_Name[_Field]_Version.ext
 * pattern inside the __CurrentLoginConfiguration__ subfolder of LoginConfigurations, so each path
 * builder and its matching lister or in-memory filter must agree on that pattern. Most methods go
 * through MNPlatform.Inst.SystemFileHelper, and only the constructor uses the helper passed in.
 * Migration runs in two stages: old root files are gathered into CurrentLoginConfiguration and
 * moved under LoginConfigurations. After that, each login configuration's own files are moved from
 * their old paths to new ones.
 */
using AldeLin.Card;
using AldeLin.Favorite;
using AldeLin.Login;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.List.Filter;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Shortcut;

namespace AldeLin.Utils
{
    public class FileHelper : IFileHelper
    {
        private const string TEMP_FOLDER = "Temp";
		private const string CONFIG_FOLDER = "Config";
		/// <summary>
		/// Within this class this root folder serves as the staging folder during migration, before
		/// it is moved under LoginConfigurations.
		/// </summary>
		public const string CURRENT_CONFIG_FOLDER_IN_ROOT = "CurrentLoginConfiguration";
        /// <summary>
        /// Subfolder of LoginConfigurations that holds the current configuration. The image and
        /// template paths built here all sit inside it.
        /// </summary>
        public const string CURRENT_CONFIG_FOLDER_IN_LOGIN_CONFIGS = "__CurrentLoginConfiguration__";
        private const string PAGE_IMAGE_FILE_NAME_PREFIX = "PageImage";
        private const string FUNCTION_IMAGE_FILE_NAME_PREFIX = "FunctionImage";
        private const string LOGO_IMAGE_FILE_NAME_PREFIX = "LogoImage";
        private const string PRINTING_TEMPLATE_FILE_NAME_PREFIX = "PrintingTemplate";
        private const string SCRIPT_TEMPLATE_FILE_NAME_PREFIX = "ScriptTemplate";
        private const string GLOBAL_SCRIPT_TEMPLATE_FILE_NAME = "GlobalScriptTemplate";
        private const string GLOBAL_SCRIPT_TEMPLATE_WITHOUT_DOWORK_FILE_NAME = "GlobalScriptTemplateWithoutDoWork";
        private const string GLOBAL_SCRIPT_TEMPLATE_DOWORK_FILE_NAME = "GlobalScriptTemplateDoWork";
        public const string ICONS_FOLDER = "Icons";

        /// <summary>
        /// Creates the current configuration folder and the Temp folder when they are missing. It
        /// uses the passed helper rather than MNPlatform.Inst, through the
        /// GetCurrentConfigDirectory overload that takes a helper.
        /// </summary>
        public FileHelper(ISystemFileHelper fileSystemHelper)
        {
            // Init folders
            // Root folders
            if (!fileSystemHelper.IsDirecoryExists(GetCurrentConfigDirectory(fileSystemHelper)))
                fileSystemHelper.CreateDirectory(GetCurrentConfigDirectory(fileSystemHelper));
            if (!fileSystemHelper.IsDirecoryExists(TEMP_FOLDER))
                fileSystemHelper.CreateDirectory(TEMP_FOLDER);
        }

        public string GetCurrentConfigDirectoryinRoot()
        {
            return CURRENT_CONFIG_FOLDER_IN_ROOT;
        }

        public string GetCurrentConfigDirectory()
        {
            return GetCurrentConfigDirectory(AldeLin.Utils.MNPlatform.Inst.SystemFileHelper);
        }

        public string GetCurrentConfigDirectory(ISystemFileHelper systemFileHelper)
        {
            // The result is a relative path; no storage root is added here.
            return systemFileHelper.CombinePath("LoginConfigurations", CURRENT_CONFIG_FOLDER_IN_LOGIN_CONFIGS);
        }

        public string GetConfigDirectory()
        {
            return CONFIG_FOLDER;
        }

        public string GetTempDirectory()
        {
            return TEMP_FOLDER;
        }

        public string GetIconsDirectory()
        {
            return ICONS_FOLDER;
        }

        /// <summary>
        /// Virtual, so a derived class can report more folders; here the array holds only Temp.
        /// </summary>
        public virtual string[] GetTempDirectories()
        {
            return new[] { GetTempDirectory() };
        }
        
        /// <summary>
        /// The version comes from field.MenuPictureVersion, so a new version yields a new file
        /// name.
        /// </summary>
        public string GetFieldImagePath(Page page, Field field)
        {
            return GetFieldImagePath(page.Name, field.Name, field.MenuPictureVersion);
        }

        public string GetPageImagePath(Page page)
        {
            return GetPageImagePath(page.Name, page.MenuPictureVersion);
        }

        public string GetPageImagePath(String name, int version)
        {
            // Example: name "Orders" and version 3 give PageImage_Orders_3.png inside the current
            // configuration folder.
            return MNPlatform.Inst.SystemFileHelper.CombinePath(GetCurrentConfigDirectory(), String.Format("{0}_{1}_{2}.png", PAGE_IMAGE_FILE_NAME_PREFIX, name, version));
        }

        public string GetFieldImagePath(string pageName, string fieldName, int version)
        {
            // Example: page "Orders", field "Photo" and version 2 give
            // FunctionImage_Orders_Photo_2.png.
            return GetFieldFilePath(pageName, fieldName, version, FUNCTION_IMAGE_FILE_NAME_PREFIX, "png");
        }

        public List<string> GetPageImages(Page page)
        {
            // Lists every stored version of one page's image through a wildcard over the version
            // part, then joins each returned name with the folder.
            return AddDirToPathes(MNPlatform.Inst.SystemFileHelper.GetFiles(GetCurrentConfigDirectory(), String.Format("{0}_{1}_*.png", PAGE_IMAGE_FILE_NAME_PREFIX, page.Name)), GetCurrentConfigDirectory());
        }

        public List<string> GetPageImages(Page page, List<string> imagePathes)
        {
            // Filters an already fetched list instead of reading the disk, keeping any path that
            // contains PageImage_<page>_ anywhere in it.
            return imagePathes.Where(path => path.Contains(String.Format("{0}_{1}_", PAGE_IMAGE_FILE_NAME_PREFIX, page.Name))).ToList();
        }

        public List<string> GetPageImages()
        {
            // Matches images of all pages, because the pattern fixes only the prefix.
            return AddDirToPathes(MNPlatform.Inst.SystemFileHelper.GetFiles(GetCurrentConfigDirectory(), String.Format("{0}_*.png", PAGE_IMAGE_FILE_NAME_PREFIX)), GetCurrentConfigDirectory());
        }

        public List<string> GetFieldImages(Page page, Field field)
        {
            return GetFieldFiles(page, field, FUNCTION_IMAGE_FILE_NAME_PREFIX, "png");
        }

        public List<string> GetFieldImages(Page page, Field field, List<string> imagePathes)
        {
            return GetFieldFiles(page, field, imagePathes, FUNCTION_IMAGE_FILE_NAME_PREFIX, "png");
        }

        public List<string> GetFieldImages()
        {
            return GetFieldFiles(FUNCTION_IMAGE_FILE_NAME_PREFIX, "png");
        }

        /// <summary>
        /// Puts the folder in front of each name the file helper returned and produces a new list;
        /// an empty input gives an empty list.
        /// </summary>
        private List<string> AddDirToPathes(IList<string> pathes, string dir)
        {
            return pathes.Select(p => MNPlatform.Inst.SystemFileHelper.CombinePath(dir, p)).ToList();
        }
        
        /// <summary>
        /// First stage of migration. Only when neither the root CurrentLoginConfiguration folder
        /// nor the current configuration folder exists does it create the root staging folder and
        /// gather favorites, the Config folder, the offline folder and database backup handler
        /// files. It then calls the second stage in every case.
        /// </summary>
        public void MoveLoginConfigFilesToOwnDirectory()
        {
            // move old files in CurrentLoginConfiguration root to 'CurrentLoginConfiguration' folder in root 
            ISystemFileHelper sfh = MNPlatform.Inst.SystemFileHelper;
            if (!sfh.IsDirecoryExists(GetCurrentConfigDirectoryinRoot()) && !sfh.IsDirecoryExists(GetCurrentConfigDirectory())) {
                sfh.CreateDirectory(GetCurrentConfigDirectoryinRoot());

                // Each old favorites file is moved to a destination made of just its file name.
                foreach (string oldFavoritePath in FavoritesManager.GetFilesInOldPlace())
                    sfh.MoveFile(oldFavoritePath, sfh.GetFileName(oldFavoritePath));

                if (sfh.IsDirecoryExists(GetConfigDirectory()))
                    sfh.MoveDirectory(GetConfigDirectory(), GetCurrentConfigDirectoryinRoot());

                // The offline folder goes to the path a new OfflineFileHelper reports, not into
                // the staging folder.
                if (sfh.IsDirecoryExists(OfflineFileHelper.GetOldDirectoryPath()))
                    sfh.MoveDirectory(OfflineFileHelper.GetOldDirectoryPath(), new OfflineFileHelper().GetDirectoryPath());
                
                // Backup handler files keep their old relative path, now prefixed with the staging
                // folder.
                foreach(string oldDbBackupHandlerFilePath in Database.DatabaseBackupHandlerFile.GetFilesInOldPlace())
                    sfh.MoveFile(oldDbBackupHandlerFilePath, sfh.CombinePath(GetCurrentConfigDirectoryinRoot(), oldDbBackupHandlerFilePath));
            }
            
            // Runs even when the block above was skipped, so an existing staging folder is moved
            // whether or not this call created it.
            MoveLoginConfigDirectoryToLoginConfigsDirectory();
        }

        /// <summary>
        /// Moves the root CurrentLoginConfiguration folder to the current configuration folder
        /// under LoginConfigurations, and does nothing when the root folder is absent.
        /// </summary>
        private void MoveLoginConfigDirectoryToLoginConfigsDirectory()
        {
            ISystemFileHelper sfh = MNPlatform.Inst.SystemFileHelper;
            if (!sfh.IsDirecoryExists(GetCurrentConfigDirectoryinRoot()))
                return;

            sfh.MoveDirectory(GetCurrentConfigDirectoryinRoot(), GetCurrentConfigDirectory());
        }

        /// <summary>
        /// Handles the files of currentConfig first, moving them into the current configuration
        /// locations. Then, in sorted-name order, it moves each other configuration's files into
        /// that configuration's own folder.
        /// </summary>
        public void MoveLoginConfigDependantFilesToLoginConfigDirectory(LoginConfiguration currentConfig)
        {
            MoveLoginConfigDependantFilesToLoginConfigDirectory(true, currentConfig);

            foreach (string name in LoginConfigurationManager.Instance.GetSortedNames())
            {
                LoginConfiguration config = LoginConfigurationManager.Instance.Get(name);
                // The current configuration is skipped by Equals, because its files were already
                // handled with toCurrent set.
                if (!config.Equals(currentConfig))
                    MoveLoginConfigDependantFilesToLoginConfigDirectory(false, config);
            }
        }

        /// <summary>
        /// For one configuration, moves favorites, navigation panel visibility, saved filters, the
        /// last used filter option, shortcut settings and the settings database from their old
        /// paths. With toCurrent the targets are the parameterless GetFilePath locations; otherwise
        /// they are the configuration-specific ones. Any kind whose old file is not found is
        /// skipped.
        /// </summary>
        private void MoveLoginConfigDependantFilesToLoginConfigDirectory(bool toCurrent, LoginConfiguration config)
        {
            ISystemFileHelper sfh = AldeLin.Utils.MNPlatform.Inst.SystemFileHelper;

            //create directory for configuration if not already there
            if (!toCurrent)
            {
                // The configuration's own folder is created only when moving to a non-current
                // configuration.
                string dirCurrent = LoginConfigurationManager.GetDirectoryPath(config);
                if (!sfh.IsDirecoryExists(dirCurrent))
                    sfh.CreateDirectory(dirCurrent);
            }

            //favorites
            string oldFile = FavoritesManager.GetOldFilePath(config, true);
            // Two old locations are tried, with the flag true first. If neither file exists,
            // oldFile becomes null and the move is skipped. The next three kinds repeat this
            // pattern.
            if (!sfh.IsFileExists(oldFile))
            {
                oldFile = FavoritesManager.GetOldFilePath(config, false);
                if (!sfh.IsFileExists(oldFile))
                    oldFile = null;
            }

            if (oldFile != null)
                sfh.MoveFile(oldFile, toCurrent ? FavoritesManager.GetFilePath() :
                                                    FavoritesManager.GetFilePath(config));

            //navpanel visibility
            oldFile = NavPanelVisibilityManager.GetOldFilePath(config, true);
            if (!sfh.IsFileExists(oldFile))
            {
                oldFile = NavPanelVisibilityManager.GetOldFilePath(config, false);
                if (!sfh.IsFileExists(oldFile))
                    oldFile = null;
            }

            if (oldFile != null)
                sfh.MoveFile(oldFile, toCurrent ? NavPanelVisibilityManager.GetFilePath() :
                                                    NavPanelVisibilityManager.GetFilePath(config));

            //saved filters
            SavedFiltersManager filterManager = new SavedFiltersManager();

            oldFile = filterManager.GetOldFilePath(config, true);
            if (!sfh.IsFileExists(oldFile))
            {
                oldFile = filterManager.GetOldFilePath(config, false);
                if (!sfh.IsFileExists(oldFile))
                    oldFile = null;
            }

            if (oldFile != null)
                sfh.MoveFile(oldFile, toCurrent ? filterManager.GetFilePath() :
                                                    filterManager.GetFilePath(config));

            //last used filter option
            LastUsedFilterOptionManager lastFilterManager = new LastUsedFilterOptionManager();

            oldFile = lastFilterManager.GetOldFilePath(config, true);
            if (!sfh.IsFileExists(oldFile))
            {
                oldFile = lastFilterManager.GetOldFilePath(config, false);
                if (!sfh.IsFileExists(oldFile))
                    oldFile = null;
            }

            if (oldFile != null)
                sfh.MoveFile(oldFile, toCurrent ? lastFilterManager.GetFilePath() :
                                                  lastFilterManager.GetFilePath(config));

            //Shortcut settings
            oldFile = ShortcutSettingsManager.GetOldFilePath(config);
            // Shortcut settings have a single old path, so only that one is checked.
            if (sfh.IsFileExists(oldFile))
                sfh.MoveFile(oldFile, toCurrent ? ShortcutSettingsManager.GetFilePath() :
                                                  ShortcutSettingsManager.GetFilePath(config));

            //settings database
            String oldDBConnectionString;
            String connectionString;
            // Here the manager is used only to read the old and new database paths, and it is
            // disposed before the file is moved.
            using (Database.ILoginSettingDatabaseManager dbManager = MNPlatform.Inst.CreateLoginSettingDBManager(config, false))
            {
                oldDBConnectionString = dbManager.GetOldFilePath();
                connectionString = dbManager.GetFilePath(toCurrent);
            }

            if (sfh.IsFileExists(oldDBConnectionString))
                sfh.MoveFile(oldDBConnectionString, connectionString);
        }

        public List<string> GetLogoImagePathes()
        {
            return AddDirToPathes(MNPlatform.Inst.SystemFileHelper.GetFiles(GetCurrentConfigDirectory(), String.Format("{0}_*.png", LOGO_IMAGE_FILE_NAME_PREFIX)), GetCurrentConfigDirectory());
        }

        /// <summary>
        /// Returns logos of one size. If the selected configuration is the current one, it lists
        /// the current folder. For any other configuration it lists that configuration's own
        /// folder, and returns null rather than an empty list when that folder does not exist, so
        /// callers must check for null.
        /// </summary>
        public List<string> GetLogoImagePathes(LogoSize size)
        {
            LoginConfiguration config = LoginConfigurationHelper.GetSelectedConfiguration();
            if (LoginConfigurationHelper.IsCurrentLoginConfig(config))
                return AddDirToPathes(MNPlatform.Inst.SystemFileHelper.GetFiles(GetCurrentConfigDirectory(), String.Format("{0}_{1}_*.png", LOGO_IMAGE_FILE_NAME_PREFIX, size.ToString())), GetCurrentConfigDirectory());

            if (!MNPlatform.Inst.SystemFileHelper.IsDirecoryExists(LoginConfigurationManager.GetDirectoryPath(config)))
                return null;
            return AddDirToPathes(MNPlatform.Inst.SystemFileHelper.GetFiles(LoginConfigurationManager.GetDirectoryPath(config), String.Format("{0}_{1}_*.png", LOGO_IMAGE_FILE_NAME_PREFIX, size.ToString())), LoginConfigurationManager.GetDirectoryPath(config));
        }

        public string GetLogoImagePath(LogoSize size, int version)
        {
            // Example: version 4 gives LogoImage_<size>_4.png, where <size> is the enum value's
            // ToString text.
            return MNPlatform.Inst.SystemFileHelper.CombinePath(GetCurrentConfigDirectory(), String.Format("{0}_{1}_{2}.png", LOGO_IMAGE_FILE_NAME_PREFIX, size.ToString(),  version));
        }

        private List<string> GetFieldFiles(string prefix, string ext)
        {
            return AddDirToPathes(MNPlatform.Inst.SystemFileHelper.GetFiles(GetCurrentConfigDirectory(), String.Format("{0}_*.{1}", prefix, ext)), GetCurrentConfigDirectory());
        }

        private List<string> GetFieldFiles(Page page, Field field, string prefix, string ext)
        {
            // Example: prefix PrintingTemplate, page Orders, field Label and ext html give the
            // pattern PrintingTemplate_Orders_Label_*.html, which matches every version.
            return AddDirToPathes(MNPlatform.Inst.SystemFileHelper.GetFiles(GetCurrentConfigDirectory(), String.Format("{0}_{1}_{2}_*.{3}", prefix, page.Name, field.Name, ext)), GetCurrentConfigDirectory());
        }

        private List<string> GetFieldFiles(Page page, Field field, List<string> filePathes, string prefix, string ext)
        {
            // In-memory variant that keeps a path only if it contains the prefix, page and field
            // part and ends with the dot and extension, so html and txt entries are told apart.
            return filePathes.Where(path => path.Contains(String.Format("{0}_{1}_{2}_", prefix, page.Name, field.Name)) && path.EndsWith("." + ext)).ToList();
        }

        private string GetFieldFilePath(string pageName, string fieldName, int version, string prefix, string ext)
        {
            // Builds the exact versioned name and is shared by field images and printing
            // templates.
            return MNPlatform.Inst.SystemFileHelper.CombinePath(GetCurrentConfigDirectory(), String.Format("{0}_{1}_{2}_{3}.{4}", prefix, pageName, fieldName, version, ext));
        }

        /// <summary>
        /// Returns html templates first, then txt ones, in the order of the two AddRange calls.
        /// </summary>
        public List<string> GetPrintingTemplates()
        {
            List<string> templates = new List<string>();
            templates.AddRange(GetFieldFiles(PRINTING_TEMPLATE_FILE_NAME_PREFIX, "html"));
            templates.AddRange(GetFieldFiles(PRINTING_TEMPLATE_FILE_NAME_PREFIX, "txt"));
            return templates;
        }

        public List<string> GetPrintingTemplates(Page page, Field field)
        {
            List<string> templates = new List<string>();
            templates.AddRange(GetFieldFiles(page, field, PRINTING_TEMPLATE_FILE_NAME_PREFIX, "html"));
            templates.AddRange(GetFieldFiles(page, field, PRINTING_TEMPLATE_FILE_NAME_PREFIX, "txt"));
            return templates;
        }

        public List<string> GetPrintingTemplates(Page page, Field field, List<string> templatePathes)
        {
            List<string> templates = new List<string>();
            templates.AddRange(GetFieldFiles(page, field, templatePathes, PRINTING_TEMPLATE_FILE_NAME_PREFIX, "html"));
            templates.AddRange(GetFieldFiles(page, field, templatePathes, PRINTING_TEMPLATE_FILE_NAME_PREFIX, "txt"));
            return templates;
        }

        /// <summary>
        /// ZPL template fields use a .txt file and every other field type an .html file. The
        /// version comes from MenuPictureVersion, the same property used for field images.
        /// </summary>
        public string GetPrintingTemplatePath(Page page, Field field)
        {
            string file;
            if (field.MobileType == MobileType.ZplTemplate)
            {
                file = GetFieldFilePath(page.Name, field.Name, field.MenuPictureVersion, PRINTING_TEMPLATE_FILE_NAME_PREFIX, "txt");
            }
            else
            {
                file = GetFieldFilePath(page.Name, field.Name, field.MenuPictureVersion, PRINTING_TEMPLATE_FILE_NAME_PREFIX, "html");
            }
            return file;
        }

        public string GetScriptTemplatePath(Page page)
        {
            // Script templates are versioned by TemplateVersion, not by MenuPictureVersion.
            return GetScriptTemplatePath(page.Name, page.TemplateVersion);
        }

        public string GetScriptTemplatePath(string name, int version)
        {
            // Example: name Orders with version 7 gives ScriptTemplate_Orders_7.js.
            return MNPlatform.Inst.SystemFileHelper.CombinePath(GetCurrentConfigDirectory(), String.Format("{0}_{1}_{2}.js", SCRIPT_TEMPLATE_FILE_NAME_PREFIX, name, version));
        }

        public List<string> GetScriptTemplates(Page page)
        {
            return AddDirToPathes(MNPlatform.Inst.SystemFileHelper.GetFiles(GetCurrentConfigDirectory(), String.Format("{0}_{1}_*.js", SCRIPT_TEMPLATE_FILE_NAME_PREFIX, page.Name)), GetCurrentConfigDirectory());
        }

        public List<string> GetScriptTemplates(Page page, List<string> templatePathes)
        {
            return templatePathes.Where(path => path.Contains(String.Format("{0}_{1}_", SCRIPT_TEMPLATE_FILE_NAME_PREFIX, page.Name))).ToList();
        }

        public List<string> GetScriptTemplates()
        {
            return AddDirToPathes(MNPlatform.Inst.SystemFileHelper.GetFiles(GetCurrentConfigDirectory(), String.Format("{0}_*.js", SCRIPT_TEMPLATE_FILE_NAME_PREFIX)), GetCurrentConfigDirectory());
        }

        /// <summary>
        /// The global script files carry no version in their names, so each resolves to one fixed
        /// path.
        /// </summary>
        public string GetGlobalScriptTemplatePath()
        {
            return MNPlatform.Inst.SystemFileHelper.CombinePath(GetCurrentConfigDirectory(), String.Format("{0}.js", GLOBAL_SCRIPT_TEMPLATE_FILE_NAME));
        }

        public string GetGlobalScriptTemplateWithoutDoWorkFilePath()
        {
            return MNPlatform.Inst.SystemFileHelper.CombinePath(GetCurrentConfigDirectory(), String.Format("{0}.js", GLOBAL_SCRIPT_TEMPLATE_WITHOUT_DOWORK_FILE_NAME));
        }

        public string GetGlobalScriptTemplateDoWorkFilePath()
        {
            return MNPlatform.Inst.SystemFileHelper.CombinePath(GetCurrentConfigDirectory(), String.Format("{0}.js", GLOBAL_SCRIPT_TEMPLATE_DOWORK_FILE_NAME));
        }

    }
}
