using System.IO;
using System.Linq;
using Xunit;

namespace AldeLin.Tests
{
    public class ConsoleHostEditTests
    {
        [Fact]
        public void OnlineEditsCreationAndDeletionGoToTheServerAtOnce()
        {
            using (var run = new DiagnosticsRun())
            {
                string output = run.Host(run.NewProfile().Concat(new[] {
                    "1", "diag-pass", "2", "Items", "<Refresh>", "1",   // log in, Items, refresh, the card of item 1000
                    "2", "1", "Mountain Bike", "ok",         // text editor
                    "4", "1", "ok",                          // boolean editor
                    "5", "1", "2025-02-03", "ok",            // date editor
                    "6", "2", "ok", "back",                  // option check list, back to the list
                    "<Add>", "1", "ok", "<Navigation panel>", "1",   // add, leave the required No. empty, navigation panel: the core's warning
                    "1", "1", "2000", "ok", "2", "1", "Tandem", "ok", "back",   // the key typed creates the record, a description
                    "Front Wheel | 1100", "<Delete>", "<Yes>" }).ToArray());   // item 1100: delete from the card, yes
                Assert.Contains("== Warning\n   Please fill in the key fields first.\n", output);
                Assert.Contains("> back\n== Home > Items\n[1] Mountain Bike | 1000\n[2] Front Wheel | 1100\n[3] Back Wheel | 1200\n[4] Tandem | 2000\n", output);
                Assert.EndsWith("== Home > Items\n[1] Mountain Bike | 1000\n[2] Back Wheel | 1200\n[3] Tandem | 2000\n[4] <Add>\n[5] <Filter>\n[6] <View settings>\n[7] <Refresh>\n   (menu, back, key)\n", output);
                Assert.Equal(new[] { "1000\tMountain Bike\ttrue\t2025-02-03\tService", "1200\tBack Wheel\ttrue\t2024-11-30\tService", "2000\tTandem\t\t\t" },
                    run.ServerRows("27_Item.tsv", "No", "Description", "Blocked", "Last_Date_Modified", "Type"));
            }
        }

        [Fact]
        public void AfterASynchronizedOfflineDeletionAndADataRefreshTheProfileGoesOnline()
        {
            using (var run = new DiagnosticsRun())
            {
                string output = run.Host(run.NewProfile().Concat(new[] {
                    "1", "diag-pass", "2", "menu", "Go offline", "<Yes>", "Customers", "<Refresh>", "1", "<Delete>", "<Yes>", "back",   // delete C0001 offline
                    "menu", "Synchronization", "<No>", "<Synchronize>", "<Yes>", "back", "menu", "Go online" }).ToArray());   // sync, refresh the data, go online
                Assert.EndsWith("> Go online\n== Home\n   All\n[1] Items\n   (menu, back, key)\n", output);
                Assert.DoesNotContain("C0001", run.LiveRows("Customer_List", "No"));
            }
        }

        [Fact]
        public void OfflineChangesArePendingUntilSyncUploadsThemAndARefusedOneShowsItsError()
        {
            using (var run = new DiagnosticsRun())
            {
                string output = run.Host(run.NewProfile().Concat(new[] {
                    "1", "diag-pass", "2", "menu", "Go offline", "<Yes>", "Customers", "<Refresh>",   // log in, go offline (download), Customers, refresh
                    "1", "3", "1", "Turku", "ok", "back",               // City of C0001
                    "<Add>", "1", "1", "C0100", "ok", "2", "1", "Zeta Oy", "ok", "back", "back",   // a new customer
                    "menu", "Synchronization", "<No>", "<Synchronize>", "<Yes>", "<Pending only>", "back",   // no background sync; sync, refresh the data: yes, all items
                    "Customers", "<Refresh>", "<Add>", "1", "1", "C0200", "ok" }).ToArray());   // Customers, refresh, another new customer
                Assert.Contains("[1] Update NotSynchronized: Customer: Alpha Ltd. | City : Springfield -> Turku\n[2] Creation NotSynchronized: Customer | Created: Customer\n", output);
                Assert.Contains("   Synchronization finished successfully.\n", output);
                Assert.Contains("[1] Update Synchronized: Customer: Alpha Ltd. | City : Springfield -> Turku\n[2] Creation Synchronized: Customer | Created: Customer\n", output);
                string[] server = run.ServerRows("18_Customer.tsv", "No", "Name", "City");
                Assert.Contains("C0001\tAlpha Ltd.\tTurku", server);
                Assert.Contains("C0100\tZeta Oy\t", server);
                Assert.Contains("C0100", run.LiveRows("Customer_List", "No"));   // the refresh downloaded the new customer into the list page
                Assert.Contains("C0200", run.LiveRows("Customer_Card", "No"));

                // Another user creates C0200 on the server before the sync.
                File.AppendAllText(Path.Combine(run.ServerData, "tables", "18_Customer.tsv"), "18;C0200\tC0200\tOther Ltd.\tLahti\t0\n");
                output = run.Host("1", "diag-pass", "2", "<No>", "menu", "Synchronization", "<No>", "<Synchronize>", "<No>");   // log in offline, no refresh, synchronization, sync, no refresh
                Assert.Contains("   Synchronization finished with errors.\n   The Customer 18;C0200 already exists.\n", output);
                Assert.EndsWith("[1] Creation SynchError: Customer | Created: Customer (The Customer 18;C0200 already exists.)\n[2] <Pending only>\n[3] <Synchronize>\n[4] <Revert all>\n   (menu, back, key)\n", output);
            }
        }
    }
}
