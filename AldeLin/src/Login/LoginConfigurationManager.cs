using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using AldeLin.Utils;

namespace AldeLin.Login
{
    /// <summary>
    /// Keeps the named profiles in LoginConfigurations/LoginConfigurations.xml, each with the password
    /// of its last login that succeeded, which an offline login is checked against (the login screen
    /// shows it only when it is to be saved). The profile that logged in last keeps its files in the shared current
    /// folder, every other one in LoginConfigurations/&lt;name&gt;; Backup and Restore swap them.
    /// </summary>
    public class LoginConfigurationManager
    {
        private const string DIR = "LoginConfigurations";
        private const string FILE_NAME = "LoginConfigurations.xml";
        private static LoginConfigurationManager _Instance;
        private List<LoginConfiguration> _Configs = new List<LoginConfiguration>();

        public static LoginConfigurationManager Instance
        {
            get { return _Instance ?? (_Instance = new LoginConfigurationManager()); }
        }

        private static ISystemFileHelper Sfh
        {
            get { return MNPlatform.Inst.SystemFileHelper; }
        }

        /// <summary>
        /// Loads the stored profiles; a missing file means there are none.
        /// </summary>
        public LoginConfigurationManager()
        {
            string path = Sfh.CombinePath(DIR, FILE_NAME);
            if (Sfh.IsFileExists(path))
            {
                using (Stream stream = Sfh.OpenFile(path, MNFileAccess.Read))
                    _Configs = ImportedLoginConfigurationsXml.ReadFrom(stream).LoginConfiguration ?? _Configs;
            }
        }

        private void Write(string path, List<LoginConfiguration> configs)
        {
            using (Stream stream = Sfh.OpenFile(path, MNFileAccess.WriteNew))
                new XmlSerializer(typeof(ImportedLoginConfigurationsXml)).Serialize(stream, new ImportedLoginConfigurationsXml { LoginConfiguration = configs });
        }

        private LoginConfiguration Find(string name)
        {
            return _Configs.FirstOrDefault(c => string.Equals(c.ConfigurationName, name, StringComparison.OrdinalIgnoreCase));
        }

        public LoginConfiguration Get(string name)
        {
            LoginConfiguration config = Find(name);
            return config == null ? null : new LoginConfiguration(config);
        }

        public IList<string> GetSortedNames()
        {
            return _Configs.Select(c => c.ConfigurationName).OrderBy(n => n).ToList();
        }

        public string GetName(LoginConfiguration config)
        {
            return Find(config.ConfigurationName) == null ? null : config.ConfigurationName;
        }

        /// <summary>
        /// Stores config under name, replacing a profile of that name. createDirectory is false when
        /// the profile's files already have their place (renamed folder or the current folder).
        /// </summary>
        public void Add(LoginConfiguration config, string queryId, string name, bool createDirectory = true)
        {
            config.ConfigurationName = name;
            LoginConfiguration stored = new LoginConfiguration(config);
            _Configs.RemoveAll(c => string.Equals(c.ConfigurationName, name, StringComparison.OrdinalIgnoreCase));
            _Configs.Add(stored);
            Write(Sfh.CombinePath(DIR, FILE_NAME), _Configs);
            if (createDirectory && !Sfh.IsDirecoryExists(GetDirectoryPath(config)))
                Sfh.CreateDirectory(GetDirectoryPath(config));
        }

        /// <summary>
        /// Only a stored profile is updated; e.g. the built-in demo profile stays unstored. A login
        /// that failed (its session is not initialized) keeps the password of the last one that succeeded.
        /// </summary>
        public void Update(LoginConfiguration config, string queryId, string name)
        {
            LoginConfiguration stored = Find(name);
            if (stored == null)
                return;
            SessionManager session = SessionManager.Instance;
            if (session != null && session.LoginConfiguration == config && !session.Initialized)
                config = new LoginConfiguration(config) { Password = stored.Password };
            Add(config, queryId, name, false);
        }

        public void Remove(string name)
        {
            _Configs.RemoveAll(c => string.Equals(c.ConfigurationName, name, StringComparison.OrdinalIgnoreCase));
            Write(Sfh.CombinePath(DIR, FILE_NAME), _Configs);
        }

        /// <summary>
        /// Nothing is added when an equal profile has the name; on a clash with a different one the
        /// name gets " (2)", " (3)"... The name used is set on config.
        /// </summary>
        public void AddAndRenameIfNeeded(LoginConfiguration config)
        {
            string name = config.ConfigurationName;
            for (int i = 2; Find(name) != null; i++)
            {
                if (Find(name).Equals(config))
                {
                    config.ConfigurationName = Find(name).ConfigurationName;
                    return;
                }
                name = string.Format("{0} ({1})", config.ConfigurationName, i);
            }
            Add(config, string.Empty, name);
        }

        public void CheckName(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new EmptyConfigurationNameException();
            if (name.IndexOfAny(Sfh.GetInvalidFileNameChars()) >= 0)
                throw new InvalidStringException();
            if (Find(name) != null)
                throw new AlreadyExistsException();
        }

        public static string GetConfigName(string name)
        {
            return (name ?? string.Empty).Trim();
        }

        private static string GetDirName(string name)
        {
            return name.ReplaceCharacters(Sfh.GetInvalidFileNameChars(), '_');
        }

        private static string GetDirectoryPath(string name)
        {
            return Sfh.CombinePath(DIR, GetDirName(name));
        }

        public static string GetDirectoryPath(LoginConfiguration config)
        {
            return GetDirectoryPath(config.ConfigurationName);
        }

        public void DeleteDirectory(string name)
        {
            Sfh.DeleteDirectory(GetDirectoryPath(name));
        }

        public void RenameDirectory(string oldName, string newName)
        {
            Sfh.RenameDirectory(GetDirectoryPath(oldName), GetDirName(newName));
        }

        /// <summary>
        /// Moves the current folder's files into the folder of the profile that owned them.
        /// </summary>
        public void Backup(string name)
        {
            string current = MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory();
            Sfh.DeleteDirectory(GetDirectoryPath(name));
            Sfh.MoveDirectory(current, GetDirectoryPath(name));
            Sfh.CreateDirectory(current);
        }

        /// <summary>
        /// Moves the profile's saved files into the current folder; a profile without a folder
        /// keeps what the current folder holds.
        /// </summary>
        public void Restore(LoginConfiguration config, string name)
        {
            string current = MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory();
            if (!Sfh.IsDirecoryExists(GetDirectoryPath(name)))
                return;
            Sfh.DeleteDirectory(current);
            Sfh.MoveDirectory(GetDirectoryPath(name), current);
        }

        /// <summary>
        /// Writes the named profile, without its password, as an importable file into dir.
        /// </summary>
        public void Export(string dir, string name)
        {
            LoginConfiguration config = LoginConfigurationHelper.GetConfiguration(name);
            if (config == null)
                return;
            config.Password = string.Empty;
            Write(Sfh.CombinePath(dir, FILE_NAME), new List<LoginConfiguration> { config });
        }
    }
}
