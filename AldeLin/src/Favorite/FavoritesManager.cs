using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using AldeLin.List.Filter;
using AldeLin.Login;
using AldeLin.Model.Configuration;
using AldeLin.Utils;

namespace AldeLin.Favorite
{
    /// <summary>
    /// Keeps the session's favorites in memory; Save writes them all to one XML file. Load must run
    /// first, because Save writes to the path that Load records.
    /// </summary>
    public class FavoritesManager
    {
        private const string FILE_NAME_PREFIX = "FavoritesConfiguredBy";
        private const string FILE_NAME = "_MN_Favorites.xml";
        // Kept static: a serializer with a root override builds a new assembly each time.
        private static readonly XmlSerializer __Serializer = new XmlSerializer(typeof(List<FavoriteItem>), new XmlRootAttribute("Favorites"));

        private string _FilePath;
        private List<FavoriteItem> _Favorites = new List<FavoriteItem>();
        private Action<FavoriteItem> _FavoriteAdded;
        private Action<FavoriteItem> _FavoriteRemoved;

        public static string GetOldFilePath(LoginConfiguration loginConfig, bool withTenant)
        {
            return string.Format("{0}_{1}.xml", FILE_NAME_PREFIX, loginConfig.GetId(withTenant));
        }

        public static string GetFilePath(LoginConfiguration loginConfig)
        {
            return MNPlatform.Inst.SystemFileHelper.CombinePath(LoginConfigurationManager.GetDirectoryPath(loginConfig), FILE_NAME);
        }

        public static string GetFilePath()
        {
            return MNPlatform.Inst.SystemFileHelper.CombinePath(MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory(), FILE_NAME);
        }

        /// <summary>
        /// The oldest layout kept favorites files in the Config folder. FileHelper moves them to the
        /// root, where GetOldFilePath names them.
        /// </summary>
        public static IEnumerable<string> GetFilesInOldPlace()
        {
            ISystemFileHelper sfh = MNPlatform.Inst.SystemFileHelper;
            string dir = MNPlatform.Inst.FileHelper.GetConfigDirectory();
            if (!sfh.IsDirecoryExists(dir))
                return new List<string>();
            return sfh.GetFiles(dir, FILE_NAME_PREFIX + "*").Select(f => sfh.CombinePath(dir, f)).ToList();
        }

        public void Load()
        {
            _Favorites.Clear();
            _FilePath = GetFilePath();
            if (!MNPlatform.Inst.SystemFileHelper.IsFileExists(_FilePath))
                return;
            using (Stream stream = MNPlatform.Inst.SystemFileHelper.OpenFile(_FilePath, MNFileAccess.Read))
            {
                if (stream.Length == 0)
                    return;
                _Favorites = (List<FavoriteItem>)__Serializer.Deserialize(stream);
            }
        }

        public void Save()
        {
            using (Stream stream = MNPlatform.Inst.SystemFileHelper.OpenFile(_FilePath, MNFileAccess.WriteNew))
            {
                __Serializer.Serialize(stream, _Favorites);
            }
        }

        /// <summary>
        /// Names are unique per connection mode, compared case-sensitively. The new id is one more
        /// than the highest in use.
        /// </summary>
        public FavoriteId Add(string name, Page page, FavoriteItem.FavoriteType type, IList<ListFilterCriteria> filterCriterias, PageOfflineType offlineType)
        {
            if (GetAll(offlineType).Any(f => f.Name == name))
                throw new FavoriteExistsException();

            var favorite = new FavoriteItem
            {
                Id = new FavoriteId(_Favorites.Count == 0 ? 1 : _Favorites.Max(f => f.Id.Value) + 1),
                Name = name,
                PageName = page.Name,
                Type = type,
                OfflineType = offlineType,
                FilterCriterias = filterCriterias.Select(fc => new FavoriteFilterCriteriaXml(fc)).ToList()
            };
            _Favorites.Add(favorite);
            if (_FavoriteAdded != null)
                _FavoriteAdded(favorite);
            return favorite.Id;
        }

        /// <summary>
        /// Matches by the id's value, so an id rebuilt from a saved state finds its favorite.
        /// Returns null when there is none.
        /// </summary>
        public FavoriteItem Get(FavoriteId id)
        {
            return _Favorites.FirstOrDefault(f => f.Id.Value == id.Value);
        }

        public IEnumerable<FavoriteItem> GetAll(PageOfflineType offlineType)
        {
            return _Favorites.Where(f => f.OfflineType == offlineType);
        }

        public void Remove(FavoriteId id)
        {
            var favorite = Get(id);
            if (favorite == null)
                return;
            _Favorites.Remove(favorite);
            if (_FavoriteRemoved != null)
                _FavoriteRemoved(favorite);
        }

        public void AddFavoriteAddedListener(Action<FavoriteItem> listener)
        {
            _FavoriteAdded += listener;
        }

        public void RemoveFavoriteAddedListener(Action<FavoriteItem> listener)
        {
            _FavoriteAdded -= listener;
        }

        public void AddFavoriteRemovedListener(Action<FavoriteItem> listener)
        {
            _FavoriteRemoved += listener;
        }

        public void RemoveFavoriteRemovedListener(Action<FavoriteItem> listener)
        {
            _FavoriteRemoved -= listener;
        }
    }
}
