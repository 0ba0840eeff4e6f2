/*
 * Declares a name-value settings store. Typed SaveSetting overloads and matching LoadSetting
 * variants let callers keep strings, dates, ints, ulongs and bools under a setting name. Settings
 * can be cleared by exact name or, through ClearSettingStartsWith, by name prefix. The variants
 * that take a defaultValue let the caller choose the fallback result.
 */
using System;

namespace AldeLin.Database
{
    /// <summary>
    /// Database access for global settings.
    /// It is very simple key value storage.
    /// </summary>
    public interface ISettingDBManager : IDisposable
    {
        string[] GetCreateSQLs(string dbTypePostFix = null);
        string[] GetTableNames(string dbTypePostFix);

        string TableName { get; }

        string LoadSetting(string name);
        void SaveSetting(string name, string value);
        void ClearSetting(string name);
        void ClearSettingStartsWith(string name);
        void SaveSetting(string name, DateTime value);
        void SaveSetting(string name, int value);

        void SaveSetting(string name, ulong value);

        void SaveSetting(string name, bool value);
        int LoadSettingInt(string name);
        int LoadSettingInt(string name, int defaultValue);
        ulong LoadSettingULong(string name);
        bool LoadSettingBool(string name);
        bool LoadSettingBool(string name, bool defaultValue);
        DateTime LoadSettingDateTime(string name);
    }
}
