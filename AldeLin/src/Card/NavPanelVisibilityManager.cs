/*
 * Holds a per-page visibility flag for the navigation panel and persists it as a text file in the
 * current configuration directory. Load sets the file path that Save later reuses, so Load is
 * expected to run first. The file alternates lines: a page name, then "True" or "False".
 */
using AldeLin.Login;
using AldeLin.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace AldeLin.Card
{
    public class NavPanelVisibilityManager
    {
        private const string FILE_NAME_PREFIX = "NavPanelVisibilityBy";
        private const string FILE_NAME = "_MN_NavPanelVisibility.txt";

        private Dictionary<string, bool> _VisibilitiesByPageName;
        private string _FilePath;

        public NavPanelVisibilityManager()
        {
            _VisibilitiesByPageName = new Dictionary<string, bool>();
        }

        public void Save()
        {
            using (Stream outStream = MNPlatform.Inst.SystemFileHelper.OpenFile(_FilePath, MNFileAccess.WriteNew))
            {
                StreamWriter outWriter = new StreamWriter(outStream);
                foreach (KeyValuePair<string, bool> pair in _VisibilitiesByPageName)
                {
                    outWriter.WriteLine(pair.Key);
                    // Convert.ToString on a bool writes "True"/"False", which Convert.ToBoolean in
                    // Load reads back.
                    outWriter.WriteLine(Convert.ToString(pair.Value));
                }
                // Flushing is needed because the writer is never disposed; otherwise buffered text
                // could be lost when the stream closes.
                outWriter.Flush();
            }
        }

        public static string GetOldFilePath(LoginConfiguration loginConfig, bool withTenant)
        {
            // Builds a bare file name from the prefix and the login configuration id, for example
            // "NavPanelVisibilityBy_<id>.txt".
            return string.Format("{0}_{1}.txt",
                FILE_NAME_PREFIX, loginConfig.GetId(withTenant));
        }

        public static string GetFilePath(LoginConfiguration loginConfig)
        {
            return MNPlatform.Inst.SystemFileHelper.CombinePath(LoginConfigurationManager.GetDirectoryPath(loginConfig), FILE_NAME);
        }

        public static string GetFilePath()
        {
            return MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), FILE_NAME);
        }

        public void Load()
        {
            _FilePath = GetFilePath();
            if (!MNPlatform.Inst.SystemFileHelper.IsFileExists(_FilePath))
            {
                return;
            }
            using (Stream inStream = MNPlatform.Inst.SystemFileHelper.OpenFile(_FilePath, MNFileAccess.Read))
            {
                StreamReader inReader = new StreamReader(inStream);
                bool isKey = true;
                string line;
                string key = null;
                // Reading stops at end of file or at the first empty line, so an empty page name
                // ends the load early. A trailing key with no value line is dropped.
                while ((line = inReader.ReadLine()) != null && line.Length > 0)
                {
                    if (isKey)
                    {
                        key = line;
                        isKey = false;
                    }
                    else
                    {
                        // Throws FormatException for any text other than a boolean literal; a
                        // repeated key keeps its last value.
                        _VisibilitiesByPageName[key] = Convert.ToBoolean(line);
                        isKey = true;
                    }
                }
            }
        }

        public bool IsVisible(string pageName)
        {
            if (!_VisibilitiesByPageName.ContainsKey(pageName))
            {
                // Pages never loaded or set count as hidden.
                return false;
            }
            return _VisibilitiesByPageName[pageName];
        }

        public void SetVisibility(string pageName, bool visible)
        {
            _VisibilitiesByPageName[pageName] = visible;
        }
    }
}
