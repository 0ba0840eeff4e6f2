/*
 * Saves a favorite for a card page with one filter criterion, then reads it back from the saved
 * file through a second FavoritesManager. The second manager sees only what Save wrote.
 */
using System.IO;
using System.Linq;
using AldeLin.Card.FieldValues;
using AldeLin.Favorite;
using AldeLin.List.Filter;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using Xunit;

// Tests swap the static MNPlatform and SessionManager instances, so they must not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AldeLin.Tests
{
    public class FavoritesTests
    {
        [Fact]
        public void FavoriteIsReadBackFromItsFileWithItsCriteria()
        {
            using (new TestHost())
            {
                var page = new Page(new AldeLin.Model.AldeLinConfiguration.AldeLinPage { Name = "Customers" });
                var no = new Field { Name = "No", Type = FieldType.Code };
                page.AddField(no);

                var manager = new FavoritesManager();
                manager.Load();
                var criteria = new ListFilterCriteria(no, FieldValueFactory.CreateWithRealValue(no, "C-100", true), FilterSearchType.Equal, ListFilterType.PredefinedFromConfigured, true, true);
                // Add returns the new favorite's id, which is used below to look it up after
                // reloading.
                var id = manager.Add("Mine", page, FavoriteItem.FavoriteType.Card, new[] { criteria }, PageOfflineType.OnlineOnly);
                // Names are unique, so a second Mine is refused even with another type.
                Assert.Throws<FavoriteExistsException>(() => manager.Add("Mine", page, FavoriteItem.FavoriteType.List, new ListFilterCriteria[0], PageOfflineType.OnlineOnly));
                manager.Save();

                var reloaded = new FavoritesManager();
                reloaded.Load();
                // The favorite was saved as online only, so the offline list is empty.
                Assert.Empty(reloaded.GetAll(PageOfflineType.OfflineOnly));
                var favorite = reloaded.Get(new FavoriteId(id.Value));
                // Get and GetAll return the same object.
                Assert.Same(favorite, reloaded.GetAll(PageOfflineType.OnlineOnly).Single());
                Assert.Equal("Mine:Customers:Card", favorite.Name + ":" + favorite.PageName + ":" + favorite.Type);
                var xml = Assert.Single(favorite.FilterCriterias);
                // The criterion keeps its field, value, search type, filter type and both flags.
                Assert.Equal("No:C-100:Equal:PredefinedFromConfigured:True:True", string.Join(":", xml.Filter, xml.Criteria, xml.SearchType, xml.Type, xml.IsOwn, xml.IsPagePredefined));
            }
        }
    }
}
