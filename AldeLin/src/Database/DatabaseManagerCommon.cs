/*
 * Persists which of two live databases is active as the enum name in a text file in the current
 * config directory, defaulting to Live1 when the file is absent. It also makes change-log
 * timestamps truncated to whole seconds.
 */
using AldeLin.Utils;
using System;
using System.Text;

namespace AldeLin.Database
{
    public static class DatabaseManagerCommon
    {
        public const string DB_TYPE_POSTFIX_LIVE_1 = "1";
        public const string DB_TYPE_POSTFIX_LIVE_2 = "2";
        public const string DB_TYPE_POSTFIX_BACKUP = "backup";

        public static readonly string[] DB_TYPE_POSTFIXES;

        private static string __ActiveLiveDbIdPath;

        static DatabaseManagerCommon()
        {
            DB_TYPE_POSTFIXES = new string[] { DB_TYPE_POSTFIX_LIVE_1, DB_TYPE_POSTFIX_LIVE_2, DB_TYPE_POSTFIX_BACKUP };
            __ActiveLiveDbIdPath = MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), "ActiveLiveDb.txt");
        }

        public static DatabaseType GetActiveLiveDbType()
        {
            if (!MNPlatform.Inst.SystemFileHelper.IsFileExists(__ActiveLiveDbIdPath))
                return DatabaseType.Live1;

            var tmp = MNPlatform.Inst.SystemFileHelper.ReadFileContentInUTF8(__ActiveLiveDbIdPath);
            // Enum.Parse throws if the file text is not a DatabaseType name; SetActiveLiveDbType
            // writes ToString output, which parses back.
            return (DatabaseType)Enum.Parse(typeof(DatabaseType), tmp);
        }

        public static DatabaseType GetActiveLiveDbType(out DatabaseType notActiveLiveDbType)
        {
            var activeDb = GetActiveLiveDbType();
            // Any active value other than Live1 yields Live1 as the inactive one.
            notActiveLiveDbType = (activeDb == DatabaseType.Live1) ? DatabaseType.Live2 : DatabaseType.Live1;
            return activeDb;
        }

        public static void SetActiveLiveDbType(DatabaseType dbType)
        {
            MNPlatform.Inst.SystemFileHelper.Write(__ActiveLiveDbIdPath, Encoding.UTF8.GetBytes(dbType.ToString()));
        }

        public static DateTime CreateChangeLogCreationTime()
        {
            var now = DateTime.Now;
            // Drops the sub-second ticks and keeps Kind: 12,345,678 ticks minus 2,345,678 gives
            // 10,000,000.
            return new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, now.Kind);
        }
    }
}
