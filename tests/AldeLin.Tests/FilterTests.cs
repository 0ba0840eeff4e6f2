/*
 * Builds one ListFilter with a predefined equality and two configured criteria, then checks the
 * SQL WHERE text, the bound values, the server filter strings and a saved filter read back from
 * disk. The constructor installs a Session subclass as the static SessionManager instance, and
 * Generator makes the WHERE builder of SQLScriptGenerator callable. The TestHost field is created
 * before the constructor body runs and is disposed after each test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using AldeLin.Card.FieldValues;
using AldeLin.Database;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using Xunit;

namespace AldeLin.Tests
{
    public class FilterTests : System.IDisposable
    {
        readonly TestHost _Host = new TestHost();

        class Session : SessionManager
        {
            public Session(Page page)
            {
                // The session's configuration knows only the test page.
                Configuration = new AldeLin.Configuration(new List<Page> { page });
                UserInfos = new Dictionary<string, string>();
            }
        }

        class Generator : SQLScriptGenerator
        {
            /// <summary>
            /// Makes MakeFilterWhere callable so its text can be asserted directly.
            /// </summary>
            public string Where(Page page, IList<FilterCriteria> predefined, IList<FilterCriteria> configured)
            {
                return MakeFilterWhere(page, predefined, configured);
            }
        }

        readonly Page _Page = new Page(new AldeLin.Model.AldeLinConfiguration.AldeLinPage { Name = "Customers" });
        readonly Field _No = new Field { Name = "No", Type = FieldType.Code };
        readonly Field _Qty = new Field { Name = "Qty", Type = FieldType.Integer };
        readonly Field _Name = new Field { Name = "Name", Type = FieldType.Text };

        public FilterTests()
        {
            _Page.AddField(_No);
            _Page.AddField(_Qty);
            _Page.AddField(_Name);
            // Replaces the shared instance, so every test in the class works with this page's
            // session.
            SessionManager.InstanceHandler.Instance = new Session(_Page);
        }

        public void Dispose()
        {
            _Host.Dispose();
        }

        ListFilter CreateFilter()
        {
            var filter = new ListFilter();
            // The criteria are a predefined No equal to C-100, a configured Qty range of 10..20
            // and a configured Name beginning with AB.
            filter.AddPredefined(_No, FieldValueFactory.CreateWithRealValue(_No, "C-100"), FilterSearchType.Equal, false, false);
            filter.AddConfigured(_Qty, FieldValueFactory.CreateWithRealValue(_Qty, "10..20", true), FilterSearchType.Equal, true, false);
            filter.AddConfigured(_Name, FieldValueFactory.CreateWithRealValue(_Name, "AB", true), FilterSearchType.BeginMatch, true, false);
            return filter;
        }

        [Fact]
        public void ListFilterYieldsSqlWhereAndServerFilter()
        {
            var filter = CreateFilter();
            IList<FilterCriteria> predefined = filter.RealPredefinedCopies, configured = filter.RealConfiguredCopies;

            // Each criterion becomes one ANDed term with ? placeholders. The range expands to >=
            // and <= in parentheses, and the begin match becomes LIKE with a backslash escape.
            Assert.Equal("1=1 AND [No] = ? AND (  [Qty] >= ? AND [Qty] <= ? ) AND [Name] LIKE ? escape '\\'",
                new Generator().Where(_Page, predefined, configured));
            List<BindableValue> values;
            new CardDbManagerHelper().CollectFilterValues(_Page, predefined, configured, out values);
            // The values follow the placeholders in order, with the range giving two: C-100, 10,
            // 20, AB.
            Assert.Equal(new[] { "C-100", "10", "20", "AB" }, values.Select(v => v.Value.GetReal()));

            // With the last argument true, the predefined value is quoted, and a begin match gains
            // a trailing *.
            Assert.Equal("'C-100'", DataDownloader.GetServerFilter(_Page, predefined[0], false, true));
            Assert.Equal("10..20", DataDownloader.GetServerFilter(_Page, configured[0], false, false));
            Assert.Equal("AB*", DataDownloader.GetServerFilter(_Page, configured[1], false, false));
            // The same value in a FilterType.Filter criterion is sent unquoted.
            var expression = new FilterCriteria(_No, predefined[0].FieldValue, FilterSearchType.Equal, false, FilterType.Filter);
            Assert.Equal("C-100", DataDownloader.GetServerFilter(_Page, expression, false, true));
        }

        [Fact]
        public void SavedFilterIsReadBackWithItsCriteria()
        {
            var manager = new SavedFiltersManager();
            manager.Load();
            // Saved as the default for Customers, with only the configured copies.
            manager.Add("Mine", true, "Customers", (Card.ChangeLogHierarchyItem)null, CreateFilter().ConfiguredCopies, false, null);

            var reloaded = new SavedFiltersManager();
            reloaded.Load();
            var saved = reloaded.GetDefault("Customers", null);
            Assert.Equal("Mine", saved.Name);
            // Read back, both criteria have the type ConfiguredGrouped, and the range text comes
            // back with spaces as 10 .. 20 while still being parsed as a range.
            Assert.Equal(new[] { "Qty:10 .. 20:Equal:ConfiguredGrouped", "Name:AB:BeginMatch:ConfiguredGrouped" },
                saved.ConfiguredFilters.Select(c => c.Field.Name + ":" + c.FieldValue.GetReal() + ":" + c.SearchType + ":" + c.Type));
            Assert.True(saved.ConfiguredFilters[0].FieldValue.IsBeetweenExpression);
        }
    }
}
