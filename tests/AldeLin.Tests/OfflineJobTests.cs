/*
 * Runs the diagnostics program in its offline modes through DiagnosticsRun and checks three
 * outputs: the summary text the run returns, the trace file named by the first argument, and the
 * server's request log. The first test logs in offline twice, and the second run is started with
 * cleanup: false so it logs in from the database the first run left behind. The other two tests
 * check the combined online/offline mode and the automatic mode.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace AldeLin.Tests
{
    public class OfflineJobTests
    {
        [Fact]
        public void OfflineRunDownloadsTheOfflinePagesInChunksAndTheNextRunLogsInFromThem()
        {
            using (var run = new DiagnosticsRun())
            {
                string[] args = run.Args("log_offline", "Offline");
                Assert.Contains("Offline first login - user: diag", run.Run(args));
                Assert.DoesNotContain("Login failed", run.Trace(args[0]));
                // Each page is read in three chunks of at most two records: the first without a
                // bookmark ("-"), then two more from the bookmarks the log shows, returning 2 + 2
                // + 1 = 5 records.
                foreach (string page in new[] { "Customer_List", "Customer_Card" })
                    foreach (string chunk in new[] { "-: 2", "18;C0002: 2", "18;C0004: 1" })
                        Assert.Contains("Page/" + page + " ReadMultiple filters=[] setSize=2 bookmark=" + chunk + " records", run.ServerLog);
                string[] card = DiagnosticsRun.StandInRows("18_Customer.tsv", "Key", "No", "Name", "City", "Balance");
                // The list page keeps only its own columns, so its stored rows are compared with
                // the file's rows cut to Key, No, Name and Balance, with City left out.
                Assert.Equal(DiagnosticsRun.StandInRows("18_Customer.tsv", "Key", "No", "Name", "Balance"), run.LiveRows("Customer_List", "NAVKey,No,Name,Balance"));
                Assert.Equal(card, run.LiveRows("Customer_Card", "NAVKey,No,Name,City,Balance"));

                // cleanup: false keeps the first run's files, which the second run needs in order
                // to log in from its offline database.
                args = run.Args("log_offline2", "Offline", cleanup: false);
                Assert.Contains("Offline second login - user: diag", run.Run(args));
                Assert.Contains("hasOfflineDatabase = True", run.Trace(args[0]));
                Assert.DoesNotContain("Login failed", run.Trace(args[0]));
                // Six chunk reads are the first run's three per page times two pages, so this
                // count shows the second run requested no offline chunk again.
                Assert.Equal(6, Regex.Matches(run.ServerLog, "ReadMultiple filters=\\[\\] setSize=2 ").Count);
                Assert.Equal(card, run.LiveRows("Customer_Card", "NAVKey,No,Name,City,Balance"));
            }
        }

        [Fact]
        public void OnlineOfflineRunCleansUpAndLogsInOnlineTwiceThenOfflineTwice()
        {
            using (var run = new DiagnosticsRun())
            {
                string[] args = run.Args("log_onoff", "OnlineOffline", cleanup: false);
                // (?s) lets .* cross line breaks, so this checks only that the four logins appear
                // in this order.
                Assert.Matches("(?s)Online first login.*Online second login.*Offline first login.*Offline second login", run.Run(args));
                Assert.DoesNotContain("Login failed", run.Trace(args[0]));
            }
        }

        [Fact]
        public void AutoOnlineOfflineRunLogsInInThatMode()
        {
            using (var run = new DiagnosticsRun())
            {
                string[] args = run.Args("log_auto", "AutoOnlineOffline");
                Assert.Contains("AutoOnlineOffline first login - user: diag", run.Run(args));
                // In this mode the login request carries _IsOnLine with the value -2.
                Assert.Contains("<_IsOnLine>-2</_IsOnLine>", run.Trace(args[0]));
                Assert.DoesNotContain("Login failed", run.Trace(args[0]));
            }
        }
    }
}
