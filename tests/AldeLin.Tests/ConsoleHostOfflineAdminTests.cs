/*
 * Checks offline changes by the user mobile, which are uploaded for the administrator instead of
 * being synchronized directly, and their status as read back from the server. OfflineCustomers
 * builds the lines that create mobile's profile, log in, go offline and refresh Customers. Each
 * test then edits customers offline and runs the Synchronization page's actions. Some tests also
 * change the server's customer table between two Host calls to provoke conflicts. Results are
 * checked on the Synchronization screens, in the server's customer table and in the offline
 * modifications file that Modifications reads.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AldeLin.Tests
{
    /// <summary>Offline changes of the user "mobile", whose configuration has GeneralSetting/OfflineAdminEnabled, uploaded for the administrator.</summary>
    public class ConsoleHostOfflineAdminTests
    {
        /// <summary>Creates the profile of the user "mobile", logs in, goes offline and refreshes the customers.</summary>
        static string[] OfflineCustomers(DiagnosticsRun run)
        {
            // Renames the profile's user and password from diag to mobile.
            return run.NewProfile().Select(l => l == "diag" ? "mobile" : l == "diag-pass" ? "mobile-pass" : l)
                .Concat(new[] { "1", "mobile-pass", "2", "menu", "Go offline", "<Yes>", "Customers", "<Refresh>" }).ToArray();
        }

        static string[] Modifications(DiagnosticsRun run)
        {
            // The file sits one folder above the server tables; only rows whose Line_No is "0" are
            // kept.
            return run.ServerRows("../offlinemodifications.tsv", "Entry_No", "Line_No", "Operation", "Status", "Checked_Out", "Error_Type").Where(r => r.Split('\t')[1] == "0").ToArray();
        }

        [Fact]
        public void UploadForTheAdministratorAppliesTheChangesAndTheStatusRefreshShowsThemDone()
        {
            using (var run = new DiagnosticsRun())
            {
                // Offline, C0001's City is changed and customer C0100 is created with a name, then
                // the changes are uploaded for the administrator and their status is refreshed.
                string output = run.Host(OfflineCustomers(run).Concat(new[] {
                    "1", "3", "1", "Turku", "ok", "back",                                           // City of C0001
                    "<Add>", "1", "1", "C0100", "ok", "2", "1", "Zeta Oy", "ok", "back", "back",    // a new customer
                    "menu", "Synchronization", "<No>", "<Upload for administrator>", "<OK>", "<Refresh status>", "<Pending only>" }).ToArray());
                // Before the status refresh, both changes show NotSynchronizedServer, and the new
                // customer appears as a Creation.
                Assert.Contains("[1] Update NotSynchronizedServer: Customer: Alpha Ltd. | City : Springfield -> Turku\n[2] Creation NotSynchronizedServer: Customer | Created: Customer\n", output);
                // After the refresh, the new customer's name shows as its own Update entry, and
                // all three entries are SynchronizedServer.
                Assert.Contains("> <Pending only>\n== Home > Synchronization (offline)\n[1] Update SynchronizedServer: Customer: Alpha Ltd. | City : Springfield -> Turku\n"
                    + "[2] Creation SynchronizedServer: Customer | Created: Customer\n[3] Update SynchronizedServer: Customer: Zeta Oy | Name :  -> Zeta Oy\n", output);
                string[] server = run.ServerRows("18_Customer.tsv", "No", "Name", "City");
                Assert.Contains("C0001\tAlpha Ltd.\tTurku", server);
                Assert.Contains("C0100\tZeta Oy\t", server);
                // Every entry ends with NoError and an empty Checked_Out column.
                Assert.Equal(new[] { "1\t0\tUpdate\tSynchronizedServer\t\tNoError", "2\t0\tCreation\tSynchronizedServer\t\tNoError", "3\t0\tUpdate\tSynchronizedServer\t\tNoError" }, Modifications(run));
            }
        }

        [Fact]
        public void ARefusedUploadShowsTheServersErrorAndSyncAppliesTheOneAnotherUserModified()
        {
            using (var run = new DiagnosticsRun())
            {
                // This first run only records the offline changes; nothing is uploaded yet.
                run.Host(OfflineCustomers(run).Concat(new[] { "1", "3", "1", "Turku", "ok", "back", "<Add>", "1", "1", "C0200", "ok", "back", "back" }).ToArray());
                // Another user changes C0001 and creates C0200 on the server before the upload.
                string table = Path.Combine(run.ServerData, "tables", "18_Customer.tsv");
                // The replace alters C0001's key column and city, so the pending City update
                // conflicts. The appended row makes C0200 exist already, so the pending Creation
                // fails.
                File.WriteAllText(table, File.ReadAllText(table).Replace("18;C0001\tC0001\tAlpha Ltd.\tSpringfield", "8;18;C00011;1;\tC0001\tAlpha Ltd.\tLahti") + "18;C0200\tC0200\tOther Ltd.\tLahti\t0\n");
                // A new login in the same run; the first "<No>" answers a prompt shown after
                // logging in.
                string output = run.Host("1", "mobile-pass", "2", "<No>", "menu", "Synchronization", "<No>", "<Upload for administrator>", "<OK>", "<Refresh status>", "<Synchronize>", "<No>");
                // The server's messages appear in parentheses: the conflicting update as a
                // warning, the duplicate creation as an error.
                Assert.Contains("> <Refresh status>\n== Home > Synchronization (offline)\n"
                    + "[1] Update SynchWarningServer: Customer: Alpha Ltd. | City : Springfield -> Turku (Other user has modified Customer 18;C0001 since it was read.)\n"
                    + "[2] Creation SynchErrorServer: Customer | Created: Customer (The Customer 18;C0200 already exists.)\n", output);
                // <Synchronize> applies the update marked with the warning, so only the error
                // stays listed.
                Assert.Contains("> <No>\n== Home > Synchronization (offline)\n[1] Creation SynchErrorServer: Customer | Created: Customer (The Customer 18;C0200 already exists.)\n[2] <Pending only>\n", output);
                Assert.Contains("C0001\tAlpha Ltd.\tTurku", run.ServerRows("18_Customer.tsv", "No", "Name", "City"));
                // The update ends as NoError, while the failed creation keeps SynchErrorServer
                // with NotSpecified.
                Assert.Equal(new[] { "1\t0\tUpdate\tSynchronizedServer\t\tNoError", "2\t0\tCreation\tSynchErrorServer\t\tNotSpecified" }, Modifications(run));
            }
        }

        [Fact]
        public void ARevertedUploadIsDismissedOnTheServer()
        {
            using (var run = new DiagnosticsRun())
            {
                run.Host(OfflineCustomers(run).Concat(new[] { "<Add>", "1", "1", "C0200", "ok", "back", "back" }).ToArray());
                File.AppendAllText(Path.Combine(run.ServerData, "tables", "18_Customer.tsv"), "18;C0200\tC0200\tOther Ltd.\tLahti\t0\n");   // another user's C0200
                string output = run.Host("1", "mobile-pass", "2", "<No>", "menu", "Synchronization", "<No>", "<Synchronize>", "<Yes>", "<No>",   // sync fails, upload for the administrator: yes
                    "Creation SynchErrorServer: Customer | Created: Customer (The Customer 18;C0200 already exists.)", "<Revert>", "<Yes>", "<Pending only>");   // the change's card: revert, refresh the data
                // The failed sync asks whether to upload for the administrator, quoting the
                // server's reason.
                Assert.Contains("   The Customer 18;C0200 already exists.\n   Do you want to upload your changes for the administrator?\n", output);
                Assert.Contains("[1] Creation SynchDismissedServer: Customer | Created: Customer (The Customer 18;C0200 already exists.)\n", output);
                // Reverting marks the creation SynchDismissedServer in the server's modifications
                // file.
                Assert.Equal(new[] { "1\t0\tCreation\tSynchDismissedServer\t\tNotSpecified" }, Modifications(run));
                // LiveRows asks the Customer_List page for Name and No, in that order.
                Assert.Contains("Other Ltd.\tC0200", run.LiveRows("Customer_List", "Name,No"));   // the refresh brought the server's C0200
            }
        }
    }
}
