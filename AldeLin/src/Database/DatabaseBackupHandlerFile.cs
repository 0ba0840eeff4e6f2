/*
 * Maps each database postfix to a file path and backs up, restores, deletes and copies databases
 * by copying those files. Init must run before any other instance member, since it sets the
 * platform and fills the path map. The folder is the current configuration directory, or the login
 * configuration's directory when one is given. The names passed to the backup methods are postfix
 * keys into that map, not file names. ChangeDbType picks which entry DbFilePath returns.
 */
using System.Collections.Generic;
using AldeLin.Login;
using AldeLin.Utils;

namespace AldeLin.Database
{
    public class DatabaseBackupHandlerFile : IDatabaseBackupHandler
    {
        /// <summary>
        /// A relative directory name, created in Init if missing, separate from the folder the
        /// database files are in.
        /// </summary>
        public const string DB_TEMP_DIR_NAME = "DbTemp";
        public const string DB_FILE_NAME_PREFIX = "AldeLin";
        
        private const string DB_NAME = "AldeLin";
        private const string DB_BACKUP_NAME = "AldeLin_backup";
        private const string DB_TEMP_NAME = "AldeLin_temp";
        protected MNPlatform __Platform;
        private string _DbFileExt;
        private string _DbTypePostfix;
        private LoginConfiguration _LoginConfig;

        /// <summary>
        /// Throws KeyNotFoundException before Init, or if the current postfix is not among DATABASE
        /// postfixes set up in Init.
        /// </summary>
        public string DbFilePath
        {
            get
            {
                return _DbPathesByName[_DbTypePostfix];
            }
        }

        protected Dictionary<string, string> _DbPathesByName = new Dictionary<string, string>();

        public DatabaseBackupHandlerFile(string dbFileExt, string dbTypePostfix, LoginConfiguration loginConfig)
        {
            _DbFileExt = dbFileExt;
            _DbTypePostfix = dbTypePostfix;
            _LoginConfig = loginConfig;
        }

        /// <summary>
        /// Only changes which path DbFilePath returns; no file is moved or opened.
        /// </summary>
        public void ChangeDbType(string dbTypePostfix)
        {
            _DbTypePostfix = dbTypePostfix;
        }
        
        public void Init()
        {
            __Platform = MNPlatform.Inst;
            foreach (var dbTypePostFix in DatabaseManagerCommon.DB_TYPE_POSTFIXES)
            {
                var directory = _LoginConfig == null
                    ? __Platform.FileHelper.GetCurrentConfigDirectory()
                    : LoginConfigurationManager.GetDirectoryPath(_LoginConfig);

                // Postfix "1" is the main database and has no suffix, as in "AldeLin.ext". Other
                // postfixes give names like "AldeLin_2.ext".
                if (dbTypePostFix == "1")
                {
                    _DbPathesByName[dbTypePostFix] = __Platform.SystemFileHelper.CombinePath(directory,
                                                                         string.Format("{0}.{1}",
                                                                                       DB_NAME,
                                                                                       _DbFileExt));
                }
                else
                {
                    _DbPathesByName[dbTypePostFix] = __Platform.SystemFileHelper.CombinePath(directory,
                                                                         string.Format("{0}_{1}.{2}",
                                                                                       DB_NAME,
                                                                                       dbTypePostFix,
                                                                                       _DbFileExt));
                }
            }

            if (!__Platform.SystemFileHelper.IsDirecoryExists(DB_TEMP_DIR_NAME))
            {
                __Platform.SystemFileHelper.CreateDirectory(DB_TEMP_DIR_NAME);
            }
        }
        
        /// <summary>
        /// Both arguments are postfix keys. Example: BackupDatabase("1", p) copies AldeLin.ext over
        /// the file for postfix p.
        /// </summary>
        public void BackupDatabase(string dbName, string backupDbName)
        {
            __Platform.SystemFileHelper.CopyFile(_DbPathesByName[dbName], _DbPathesByName[backupDbName]);
        }

        /// <summary>
        /// Does nothing when the backup file is absent, unlike RestoreDatabase, which always
        /// copies.
        /// </summary>
        public void RestoreDatabaseIfExists(string backupDbName, string dbName)
        {
            string backupDb = _DbPathesByName[backupDbName];
            if (__Platform.SystemFileHelper.IsFileExists(backupDb))
            {
                __Platform.SystemFileHelper.CopyFile(backupDb, _DbPathesByName[dbName]);
            }
        }

        public void RestoreDatabase(string backupDbName, string dbName)
        {
            __Platform.SystemFileHelper.CopyFile(_DbPathesByName[backupDbName], _DbPathesByName[dbName]);
        }

        public void DeleteDatabase(string dbName)
        {
            __Platform.SystemFileHelper.DeleteFile(_DbPathesByName[dbName]);
        }
        
        /// <summary>
        /// Both managers must use this handler type, or the casts throw InvalidCastException. Both
        /// databases are closed before their files are touched. The destination file is deleted,
        /// the source copied over it, and both managers are initialized again afterwards.
        /// </summary>
        public void Copy(IDatabaseManager srcDatabaseManager, IDatabaseManager dstDatabaseManager)
        {
            srcDatabaseManager.CloseDb();
            dstDatabaseManager.CloseDb();
            __Platform.SystemFileHelper.DeleteFile(((DatabaseBackupHandlerFile)dstDatabaseManager.DatabaseBackupHandler).DbFilePath);
            __Platform.SystemFileHelper.CopyFile(((DatabaseBackupHandlerFile)srcDatabaseManager.DatabaseBackupHandler).DbFilePath,
                ((DatabaseBackupHandlerFile)dstDatabaseManager.DatabaseBackupHandler).DbFilePath);
            srcDatabaseManager.Initialize();
            dstDatabaseManager.Initialize();
        }

        /// <summary>
        /// Lists database files by name pattern in the default folder (null directory). The main
        /// pattern "AldeLin*" also matches the backup and temp names, so those files can be
        /// listed twice.
        /// </summary>
        public static List<string> GetFilesInOldPlace()
        {
            var otherFiles = new List<string>();
            otherFiles.AddRange(MNPlatform.Inst.SystemFileHelper.GetFiles(null, DB_NAME + "*"));
            otherFiles.AddRange(MNPlatform.Inst.SystemFileHelper.GetFiles(null, DB_BACKUP_NAME + "*"));
            otherFiles.AddRange(MNPlatform.Inst.SystemFileHelper.GetFiles(null, DB_TEMP_NAME + "*"));

            return otherFiles;
        }
    }
}
