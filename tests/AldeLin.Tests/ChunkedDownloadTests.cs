/*
 * Runs ConfigurationDownloader's whole-page sync for one offline page against a fake server, then
 * checks the chunk requests and the backup table. Sync serves numbered customer records, answering
 * each request with the setSize records after the bookmarked key. It first stores the given cards
 * in the backup database, then invokes the private save method by reflection and returns the
 * stored cards as sorted Key:values strings. Bookmarks turns the captured requests into
 * setSize:bookmark pairs for comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AldeLin.Database;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using Xunit;

namespace AldeLin.Tests
{
    /// <summary>
    /// An offline page synchronised as a whole (no last-modified field) by ConfigurationDownloader: it is read in chunks
    /// of the page's ChunkSize, each after the last key of the one before, into the backup database.
    /// </summary>
    public class ChunkedDownloadTests
    {
        static readonly Page Customers = TestHost.Page("Customer_List", "Offline", 2, "No:Code*", "Name:Text");

        static string[] Sync(TestHost host, int serverRecords, params DataItem[] stored)
        {
            var records = Enumerable.Range(1, serverRecords).Select(i => "<Key>K" + i + "</Key><No>C" + i + "</No><Name>Server " + i + "</Name>").ToList();
            host.Serve((url, body) =>
            {
                // After ten requests the server answers with a fault, so a download that keeps
                // asking ends the test instead of looping.
                if (host.Requests.Count > 10)
                    return TestHost.Fault("too many requests");
                var bookmark = Regex.Match(body, "<bookmarkKey>(.*)</bookmarkKey>");
                int size = int.Parse(Regex.Match(body, "<setSize>(\\d+)</setSize>").Groups[1].Value);
                // The chunk starts just past the bookmarked record: bookmark K2 is at index 1, so
                // the chunk begins at K3, and a request with no bookmark starts at 0.
                int start = bookmark.Success ? records.FindIndex(r => r.StartsWith("<Key>" + bookmark.Groups[1].Value + "<")) + 1 : 0;
                return Tuple.Create(200, TestHost.Records("Customer_List", records.Skip(start).Take(size).ToArray()));
            });
            host.Login();
            SessionManager.Instance.InitWithConfiguration(new Configuration(new List<Page> { Customers }));
            var backup = SessionManager.Instance.BackupDatabaseManager;
            backup.CreateTableForCards(new[] { Customers });
            SessionManager.Instance.DatabaseManager.CreateTableForCards(new[] { Customers });
            var data = new Data();
            foreach (var item in stored)
                data.AddItem(item);
            backup.InsertData(data, Customers, true);
            var syncDate = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

            typeof(ConfigurationDownloader).GetMethod("SaveOfflineAndCacheablePage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(
                new ConfigurationDownloader(null, SessionManager.Instance.LoginConfiguration, null),
                new object[] { new PageSyncInfo { Page = Customers, IsTableLastModifiedSyncType = true }, syncDate, null, "1", new ChangeLogItem[0], new ChangeLogItem[0], backup });

            Assert.Equal(syncDate, backup.LoadSettingPageLastModified(Customers));
            // Sorting makes the comparison independent of the order in which the cards come back.
            return backup.GetData(Customers, null, null, false, 100, null, false).Items.Select(i => i.Key + ":" + string.Join("|", i.Values)).OrderBy(v => v).ToArray();
        }

        static string[] Bookmarks(TestHost host)
        {
            // Group 1 is the set size and group 3 the bookmark key, which is empty when a request
            // has none, so the first request reads "2:".
            return host.Requests.Select(r => Regex.Match(r, "<setSize>(\\d+)</setSize>(<bookmarkKey>(.*)</bookmarkKey>)?").Groups).Select(g => g[1].Value + ":" + g[3].Value).ToArray();
        }

        [Fact]
        public void ChunksFollowTheLastKeyUntilAShortChunkAndCardsNotSentAgainAreDeleted()
        {
            using (var host = new TestHost())
            {
                var cards = Sync(host, 5, TestHost.Item(Customers, "K1", "C1", "Old"), TestHost.Item(Customers, "K9", "C9", "Gone"));

                // With five records and a set size of 2, the chunks are K1–K2, K3–K4 and K5, and
                // the short last chunk ends the download after three requests. K1's old name is
                // overwritten, and K9, which was never sent, is no longer found.
                Assert.Equal(new[] { "2:", "2:K2", "2:K4" }, Bookmarks(host));
                Assert.Equal(new[] { "K1:C1|Server 1", "K2:C2|Server 2", "K3:C3|Server 3", "K4:C4|Server 4", "K5:C5|Server 5" }, cards);
                Assert.Null(SessionManager.Instance.BackupDatabaseManager.GetCardIdByKeys(Customers, TestHost.Item(Customers, null, "C9"), false));
            }
        }

        [Fact]
        public void IntoAnEmptyTableEveryChunkIsInsertedAndAFullLastChunkIsFollowedByAnEmptyOne()
        {
            using (var host = new TestHost())
            {
                var cards = Sync(host, 4);

                // Four records fill two chunks exactly, so a third request after K4 is needed, and
                // its empty answer ends the download.
                Assert.Equal(new[] { "2:", "2:K2", "2:K4" }, Bookmarks(host));
                Assert.Equal(new[] { "K1:C1|Server 1", "K2:C2|Server 2", "K3:C3|Server 3", "K4:C4|Server 4" }, cards);
            }
        }
    }
}
