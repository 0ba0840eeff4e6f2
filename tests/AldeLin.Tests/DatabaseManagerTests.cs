/*
 * Exercises the setting store and the offline card database through MNPlatform inside a TestHost.
 * Each test writes with one manager and reads back with a new one, so the checks cover what was
 * persisted rather than what one instance held. The card tests share the Customers page, and its
 * rows are compared through Read. The last test goes through SessionManager to cover the change
 * log that offline edits feed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Database;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Offline;
using AldeLin.Utils;
using Xunit;

namespace AldeLin.Tests
{
    public class DatabaseManagerTests
    {
        static readonly Page Customers = TestHost.Page("Customer_List", "Offline", 100, "No:Code*", "Name:Text", "Balance:Decimal", "Blocked:Boolean");

        /// <summary>
        /// Packs the items into one Data batch for InsertData.
        /// </summary>
        static Data Rows(params DataItem[] items)
        {
            var data = new Data();
            foreach (var item in items)
                data.AddItem(item);
            return data;
        }

        /// <summary>
        /// Reads up to 100 rows with no filter, joins each row's values with | and sorts the
        /// results, so checks do not depend on storage order. The item key, such as K1, is not
        /// among the values.
        /// </summary>
        static string[] Read(IDatabaseManager db)
        {
            return db.GetData(Customers, null, null, false, 100, null, false).Items.Select(i => string.Join("|", i.Values)).OrderBy(v => v).ToArray();
        }

        [Fact]
        public void SettingsKeepOneValuePerNameInTheirFile()
        {
            // A fixed UTC time that must come back equal after the round trip.
            var date = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            using (new TestHost())
            {
                using (ISettingDBManager settings = MNPlatform.Inst.CreateSettingDBManager())
                {
                    // Apostrophes in the name and the value must round-trip, and the second save
                    // replaces the first value.
                    settings.SaveSetting("User's", "O'Brien");
                    settings.SaveSetting("User's", "O'Neil");
                    settings.SaveSetting("Count", 7);
                    settings.SaveSetting("Flag", true);
                    settings.SaveSetting("Synced", date);
                    // Saving DateTime.MinValue after a real value leaves no setting, as the null
                    // read below shows.
                    settings.SaveSetting("Gone", DateTime.Now);
                    settings.SaveSetting("Gone", DateTime.MinValue);
                    settings.SaveSetting("ThemeColor_A", "1");
                    settings.SaveSetting("Theme", "2");
                    // Removes only names with this prefix, so Theme, which lacks the underscore,
                    // survives.
                    settings.ClearSettingStartsWith("ThemeColor_");
                }
                using (ISettingDBManager settings = MNPlatform.Inst.CreateSettingDBManager())
                {
                    Assert.Equal("O'Neil", settings.LoadSetting("User's"));
                    Assert.Equal(7, settings.LoadSettingInt("Count"));
                    // A missing integer setting reads as -1.
                    Assert.Equal(-1, settings.LoadSettingInt("Missing"));
                    Assert.True(settings.LoadSettingBool("Flag"));
                    Assert.Equal(date, settings.LoadSettingDateTime("Synced"));
                    Assert.Null(settings.LoadSetting("Gone"));
                    Assert.Null(settings.LoadSetting("ThemeColor_A"));
                    Assert.Equal("2", settings.LoadSetting("Theme"));
                }
            }
        }

        [Fact]
        public void CardsAreStoredInTheirPageTableAndUpdatedByTheirKeys()
        {
            using (new TestHost())
            {
                using (var db = MNPlatform.Inst.CreateDatabaseManager(DatabaseType.Live1, null))
                {
                    db.CreateTableForCards(new[] { Customers });
                    db.InsertData(Rows(TestHost.Item(Customers, "K1", "C1", "Alpha", "1.5", "true"), TestHost.Item(Customers, "K2", "C2", "Beta", "0", "false")), Customers, true);
                    // The row is matched by the page key No (C1), not by the item key, so it is
                    // updated and takes the new key K1b.
                    Assert.True(db.UpdateDataItem(TestHost.Item(Customers, "K1b", "C1", "Alpha Ltd", "2.25", "false"), Customers, false));
                    // No row has No C9, so nothing is updated and false comes back.
                    Assert.False(db.UpdateDataItem(TestHost.Item(Customers, "K9", "C9", "None", "0", "false"), Customers, false));
                    // The insert inside the throwing transaction is undone and the exception
                    // reaches the caller, so C3 is absent below.
                    Assert.Throws<InvalidOperationException>(() => db.RunInTransaction(() =>
                    {
                        db.InsertData(Rows(TestHost.Item(Customers, "K3", "C3", "Gamma", "0", "false")), Customers, true);
                        throw new InvalidOperationException();
                    }));
                }
                using (var db = MNPlatform.Inst.CreateDatabaseManager(DatabaseType.Live1, null))
                {
                    Assert.Equal(new[] { "C1|Alpha Ltd|2.25|false", "C2|Beta|0|false" }, Read(db));
                    // Finding the card by No alone yields the updated key K1b.
                    Assert.Equal("K1b", db.GetCard(Customers, db.GetCardIdByKeys(Customers, TestHost.Item(Customers, null, "C1"), true), true).Items.Single().Key);
                    Assert.Null(db.GetCardIdByKeys(Customers, TestHost.Item(Customers, null, "C3"), false));
                }
            }
        }

        [Fact]
        public void OfflineEditsChangeTheCardAndStayPendingInTheChangeLogUntilSynchronized()
        {
            using (var host = new TestHost())
            {
                host.Login();
                SessionManager.Instance.InitWithConfiguration(new Configuration(new List<Page> { Customers }));
                var db = SessionManager.Instance.DatabaseManager;
                db.CreateTableForCards(new[] { Customers });
                db.InsertData(Rows(TestHost.Item(Customers, "K1", "C1", "Alpha", "0", "false"), TestHost.Item(Customers, "K2", "C2", "Beta", "0", "false")), Customers, true);
                // Plain inserts log no offline changes.
                Assert.False(db.ArePendingOfflineChanges());
                var cards = db.GetData(Customers, null, null, false, 100, null, false).CreateCards(Customers, false).OrderBy(c => c.Key).ToList();

                cards[0].GetCardItemByField("Name").SetTextReal("Alpha Ltd");
                // Both the update and the deletion go through ModifyCard with a change log entry.
                db.ModifyCard(new ChangeLogItems(cards[0], CLType.Update, true, null, null, false), DateTime.Now);
                db.ModifyCard(new ChangeLogItems(cards[1], CLType.Deletion, true, null, null, false), DateTime.Now);

                Assert.Equal("Alpha Ltd", db.GetCard(Customers, cards[0].OfflineCardId, true).Items.Single().Values[1]);
                // A deleted card returns no items and drops out of Read.
                Assert.Empty(db.GetCard(Customers, cards[1].OfflineCardId, true).Items);
                Assert.Equal(new[] { "C1|Alpha Ltd|0|false" }, Read(db));
                var log = db.GetChangeLogItems(UploadNeededType.UploadedNeeded, true);
                // The log keeps the order of the edits and marks both entries not synchronized.
                Assert.Equal(new[] { "Update:K1:NotSynchronized", "Deletion:K2:NotSynchronized" }, log.Select(l => l.Type + ":" + l.CardKey + ":" + l.Status));
                var change = log[0].ModifiedValues.Single();
                // Only the changed field is recorded, with its value before and after the edit.
                Assert.Equal("Name:Alpha:Alpha Ltd", change.FieldName + ":" + change.OriginalValue + ":" + change.NewValue);
                Assert.True(db.ArePendingOfflineChanges());

                // Marking each entry synchronized clears the pending state but keeps the entries,
                // as the count of 2 shows.
                foreach (var item in log)
                    db.ModifyChangeLogState(item.Id, CLStatus.Synchronized);
                Assert.False(db.ArePendingOfflineChanges());
                Assert.Equal(2, db.GetChangeLogItems(UploadNeededType.All, false).Count);
            }
        }
    }
}
