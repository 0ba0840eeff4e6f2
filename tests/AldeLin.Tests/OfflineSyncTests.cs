/*
 * Calls ConfigurationDownloader's private sync and replay methods by reflection, while a TestHost
 * answers page reads and deletion reads from in-memory record lists. Start seeds the backup and
 * live databases, Sync runs one page sync into the backup database, and Read flattens a table into
 * sorted strings for comparison. Each test calls them in that order. The replay test also records
 * pending changes in the live database, then copies the synced backup into a Live2 database before
 * replaying onto it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AldeLin.Card;
using AldeLin.Database;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Utils;
using Xunit;

namespace AldeLin.Tests
{
    /// <summary>
    /// ConfigurationDownloader's sync of an offline page into the backup db: a page with a last-modified field also gets the
    /// server's deleted records; the pending offline changes are then replayed onto the download in the not-active live db.
    /// </summary>
    public class OfflineSyncTests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        static Page Customers(bool byRecord)
        {
            // Field order is No (the key), Name, City, Modified, so Fields[3] is Modified;
            // ObjectID 22 matches the Object_ID of the served deletion records.
            var page = TestHost.Page("Customer_List", "Offline", 2, "No:Code*", "Name:Text", "City:Text", "Modified:DateTime");
            page.ObjectID = 22;
            // With no last-modified field, Sync marks the page for table-level sync instead of the
            // record-by-record sync.
            page.LastModifiedField = byRecord ? page.Fields[3] : null;
            return page;
        }

        /// <summary>
        /// Pages the served records like the server does: it reads bookmarkKey and setSize from the
        /// request and returns the setSize records after the one whose Key equals the bookmark. For
        /// example, with records K1b and K6 and setSize 2, no bookmark gives both, and bookmark K6
        /// gives an empty reply that ends the paging; an unknown bookmark makes FindIndex return
        /// -1, which starts again at 0.
        /// </summary>
        static Tuple<int, string> Chunk(string page, string body, string[] records)
        {
            var bookmark = Regex.Match(body, "<bookmarkKey>(.*)</bookmarkKey>");
            int size = int.Parse(Regex.Match(body, "<setSize>(\\d+)</setSize>").Groups[1].Value);
            int start = bookmark.Success ? Array.FindIndex(records, r => r.StartsWith("<Key>" + bookmark.Groups[1].Value + "<")) + 1 : 0;
            return Tuple.Create(200, TestHost.Records(page, records.Skip(start).Take(size).ToArray()));
        }

        /// <summary>The page's table in the backup and the active live db, both holding the stored rows.</summary>
        static void Start(TestHost host, Page page, string[] server, string[] deleted, params DataItem[] stored)
        {
            // After ten requests every reply is a fault, so a sync that keeps paging fails instead
            // of looping. Deletion records get key "D" plus the number and a Record_ID such as
            // "Customer: C2".
            host.Serve((url, body) => host.Requests.Count > 10 ? TestHost.Fault("too many requests") : url.EndsWith("/AldeLinDeletion")
                ? Chunk("AldeLinDeletion", body, deleted.Select(no => "<Key>D" + no + "</Key><Object_ID>22</Object_ID><Record_ID>Customer: " + no + "</Record_ID>").ToArray())
                : Chunk("Customer_List", body, server));
            host.Login();
            SessionManager.Instance.InitWithConfiguration(new Configuration(new List<Page> { page }));
            // Both databases get the same table and the same stored rows, so each starts from the
            // same local state.
            foreach (var db in new[] { SessionManager.Instance.BackupDatabaseManager, SessionManager.Instance.DatabaseManager })
            {
                db.CreateTableForCards(new[] { page });
                var data = new Data();
                Array.ForEach(stored, data.AddItem);
                db.InsertData(data, page, true);
            }
        }

        static ConfigurationDownloader Sync(Page page)
        {
            var downloader = new ConfigurationDownloader(null, SessionManager.Instance.LoginConfiguration, null);
            var notDownloaded = new object[2];
            // Reflection writes the method's out values back into the argument array, which is how
            // notDownloaded[0] and [1] get filled before they are passed to the sync.
            typeof(ConfigurationDownloader).GetMethod("CollectNotDownloadedCreationChangeLogItems", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, notDownloaded);
            typeof(ConfigurationDownloader).GetMethod("SaveOfflineAndCacheablePage", Private).Invoke(downloader,
                new object[] { new PageSyncInfo { Page = page, IsTableLastModifiedSyncType = page.LastModifiedField == null, LastSyncDate = new DateTime(2024, 1, 1) },
                    DateTime.UtcNow, "{0}", "1", notDownloaded[0], notDownloaded[1], SessionManager.Instance.BackupDatabaseManager });
            return downloader;
        }

        static string[] Read(IDatabaseManager db, Page page)
        {
            // Reads up to 100 items and keeps the key plus the first three values (No, Name,
            // City); sorting makes the result independent of storage order, e.g. "K5:C5|Local 5|"
            // with City empty.
            return db.GetData(page, null, null, false, 100, null, false).Items.Select(i => i.Key + ":" + string.Join("|", i.Values.Take(3))).OrderBy(v => v).ToArray();
        }

        [Fact]
        public void ARecordByRecordSyncDeletesExactlyTheRecordsTheServerNamesAndStoresTheModifiedOnes()
        {
            using (var host = new TestHost())
            {
                var page = Customers(true);
                // The server sends C1 under a new key K1b plus a new C6, and deletions for C2 to
                // C4, while both databases hold K1 to K5.
                Start(host, page, new[] { "<Key>K1b</Key><No>C1</No><Name>Server 1</Name>", "<Key>K6</Key><No>C6</No><Name>Server 6</Name>" }, new[] { "C2", "C3", "C4" },
                    Enumerable.Range(1, 5).Select(i => TestHost.Item(page, "K" + i, "C" + i, "Local " + i)).ToArray());

                Sync(page);

                // K1 gives way to the server's K1b for the same No, K2 to K4 are removed as named,
                // K5 stays because it was neither deleted nor sent, and K6 is added.
                Assert.Equal(new[] { "K1b:C1|Server 1|", "K5:C5|Local 5|", "K6:C6|Server 6|" }, Read(SessionManager.Instance.BackupDatabaseManager, page));
                // The deletion read is filtered by the page's ObjectID.
                Assert.Contains(host.Requests, r => r.Contains("/AldeLinDeletion ") && r.Contains("<Field>Object_ID</Field><Criteria>22</Criteria>"));
            }
        }

        [Fact]
        public void PendingOfflineChangesAreReplayedOntoTheFreshDownloadInTheNotActiveLiveDb()
        {
            using (var host = new TestHost())
            {
                var page = Customers(false);
                // The server has K1 in Berlin (local row says Paris), K2 unchanged, a new K3, and
                // K9, while local storage holds only K1 and K2.
                Start(host, page, new[] { "<Key>K1</Key><No>C1</No><Name>Alpha</Name><City>Berlin</City>", "<Key>K2</Key><No>C2</No><Name>Beta</Name><City>Rome</City>",
                    "<Key>K3</Key><No>C3</No><Name>Gamma</Name>", "<Key>K9</Key><No>C9</No><Name>New</Name>" }, new string[0],
                    TestHost.Item(page, "K1", "C1", "Alpha", "Paris"), TestHost.Item(page, "K2", "C2", "Beta", "Rome"));
                var live = SessionManager.Instance.DatabaseManager;
                // Ordered by key, so cards[0] is K1 and cards[1] is K2.
                var cards = live.GetData(page, null, null, false, 100, null, false).CreateCards(page, false).OrderBy(c => c.Key).ToList();
                cards[0].GetCardItemByField("Name").SetTextReal("Alpha Ltd");
                live.ModifyCard(new ChangeLogItems(cards[0], CLType.Update, true, null, null, false), DateTime.Now);
                live.ModifyCard(new ChangeLogItems(cards[1], CLType.Deletion, true, null, null, false), DateTime.Now);
                // The created card takes its id from the backup database's next card id.
                var created = Card.CardCreator.CreateOfflineCard(page, new List<FilterCriteria>(), SessionManager.Instance.BackupDatabaseManager.GetNextCardId(page));
                created.GetCardItemByField("No").SetTextReal("C9");
                created.GetCardItemByField("Name").SetTextReal("New");
                live.ModifyCard(new ChangeLogItems(created, CLType.Creation, true, null, null, false), DateTime.Now);
                // The creation is the last upload-needed item; marking it Synchronized with key K9
                // ties it to the server record K9.
                live.ModifyChangeLogState(live.GetChangeLogItems(UploadNeededType.UploadedNeeded, false).Last().Id, CLStatus.Synchronized, CLErrorType.NoError, null, "K9");

                var downloader = Sync(page);
                using (var copy = MNPlatform.Inst.CreateDatabaseManager(DatabaseType.Live2, null))
                    SessionManager.Instance.BackupDatabaseManager.CopyTo(copy);
                // notActive opens the Live2 database that the copy just filled with the synced
                // backup.
                using (var notActive = MNPlatform.Inst.CreateDatabaseManager(DatabaseType.Live2, null))
                {
                    // The overload is chosen by its exact parameter types; the last one is a ref
                    // bool.
                    var replay = typeof(ConfigurationDownloader).GetMethod("ReplayChangeLogs", Private, null,
                        new[] { typeof(IDatabaseManager), typeof(bool), typeof(List<UnifiedCardId>), typeof(List<ChangeLogItem>), typeof(bool).MakeByRefType() }, null);
                    var args = new object[] { notActive, true, new List<UnifiedCardId>(), new List<ChangeLogItem>(), false };
                    Assert.True((bool)replay.Invoke(downloader, args));
                    // The same argument array, lists included, is passed again with the flag set
                    // to false.
                    args[1] = false;
                    Assert.False((bool)replay.Invoke(downloader, args)); // a later pass finds nothing new
                    // K1 keeps the server's Berlin with the pending name change on top, K2 stays
                    // deleted, K3 comes from the server, and K9 appears once.
                    Assert.Equal(new[] { "K1:C1|Alpha Ltd|Berlin", "K3:C3|Gamma|", "K9:C9|New|" }, Read(notActive, page));
                    var log = notActive.GetChangeLogItems(UploadNeededType.UploadedNeeded, true);
                    // The update keeps Alpha as its original value, and the creation stays
                    // Synchronized with its No and Name values.
                    Assert.Equal(new[] { "Update:K1:NotSynchronized:Name:Alpha:Alpha Ltd", "Deletion:K2:NotSynchronized:", "Creation:K9:Synchronized:No::C9,Name::New" }, log.Select(l => l.Type + ":" + l.CardKey + ":" + l.Status + ":" +
                        string.Join(",", l.ModifiedValues.Select(v => v.FieldName + ":" + v.OriginalValue + ":" + v.NewValue))));
                }
            }
        }
    }
}
