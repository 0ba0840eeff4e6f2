/*
 * Scripts the console host to find records in list pages: typed filters, saved filters, sorting
 * keys, flow filters, favorites, and lookups from a related page. Online, the filter reaches the
 * server as a ReadMultiple filter expression, which the server log records. Offline, the same
 * filter screens select from the local data, which shows in the order and rows of the "(offline)"
 * lists. Choices saved online must survive a log out and a new login, and those saved offline land
 * in TSV files under DataHome's data folder. Lines puts the new profile, login and "2" before each
 * test's lines, so the tests start on Home.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AldeLin.Tests
{
    /// <summary>The list jobs that find records, typed into the console host against the stand-in, online (server filters) and offline (local SQL).</summary>
    public class ConsoleHostFindTests
    {
        /// <summary>
        /// The caller's first line picks a page from Home.
        /// </summary>
        static string[] Lines(DiagnosticsRun run, params string[] lines)
        {
            return run.NewProfile().Concat(new[] { "1", "diag-pass", "2" }).Concat(lines).ToArray();
        }

        [Fact]
        public void SearchGivesTheRowsOfEachSearchTypeAndARefusedCriterionShowsTheCoresMessage()
        {
            using (var run = new DiagnosticsRun())
            {
                // In each filter, "3" opens the match type and the next digit picks it: "1" gives
                // begins with and "3" gives contains. The server log shows these as B* and
                // *Wheel*.
                string output = run.Host(Lines(run,
                    "Items", "<Filter>", "2", "Bicycle", "ok",            // Items, filter: Description equals Bicycle
                    "<Filter>", "2", "B", "3", "1", "ok",                 // begins with B
                    "<Filter>", "2", "Wheel", "3", "3", "ok",             // contains Wheel
                    "<Filter>", "1", "<>", "ok", "1", "cancel",           // a criterion the expression parser refuses
                    "menu", "Go offline", "<Yes>", "Customers",           // go offline, Customers
                    "<Filter>", "1", "C0001|C0003", "ok",                 // No. equals C0001 or C0003
                    "<Filter>", "1", "", "2", "be", "3", "1", "ok",       // Name begins with be (local SQL ignores case)
                    "<Filter>", "2", "in", "3", "3", "ok"));              // Name contains in
                Assert.Contains("> ok\n== Home > Items\n[1] Bicycle | 1000\n[2] <Add>", output);
                Assert.Contains("> ok\n== Home > Items\n[1] Bicycle | 1000\n[2] Back Wheel | 1200\n[3] <Add>", output);
                Assert.Contains("> ok\n== Home > Items\n[1] Front Wheel | 1100\n[2] Back Wheel | 1200\n[3] <Add>", output);
                // A refused criterion stays in the filter list, marked with "!", while ok shows
                // the core's message as an Error screen.
                Assert.Contains("[1] [x] No. !: <>\n", output);
                Assert.Contains("> ok\n== Error\n   The value has an invalid format.\n", output);
                // A '|' in the value joins alternatives, so C0001|C0003 returns exactly those two
                // rows.
                Assert.Contains("> ok\n== Home > Customers (offline)\n[1] Alpha Ltd. | C0001\n[2] Gamma SA | C0003\n[3] <Add>", output);
                // The typed "be" matches Beta GmbH despite the case difference, because the
                // offline search ignores case.
                Assert.Contains("> ok\n== Home > Customers (offline)\n[1] Beta GmbH | C0002\n[2] <Add>", output);
                // Only O'Brien Trading contains "in", and its apostrophe does not stop the offline
                // search.
                Assert.Contains("> ok\n== Home > Customers (offline)\n[1] O'Brien Trading | C0004\n[2] <Add>", output);
                Assert.Contains("ReadMultiple filters=[Description=Bicycle]", run.ServerLog);
                Assert.Contains("ReadMultiple filters=[Description=B*]", run.ServerLog);
                Assert.Contains("ReadMultiple filters=[Description=*Wheel*]", run.ServerLog);
            }
        }

        [Fact]
        public void ANumberFilterFindsExactlyItsValuesOnlineAndOffline()
        {
            using (var run = new DiagnosticsRun())
            {
                // A number filter must match whole values: 120.5 finds only Front Wheel online,
                // and 42.1|0 finds Beta GmbH and Epsilon Oy offline.
                string output = run.Host(Lines(run,
                    "Items", "<Filter>", "3", "120.5", "ok",                               // Items, filter: Unit Price 120.5
                    "menu", "Go offline", "<Yes>", "Customers", "<Filter>", "3", "42.1|0", "ok"));   // offline Customers: Balance 42.1 or 0
                Assert.Contains("> ok\n== Home > Items\n[1] Front Wheel | 1100\n[2] <Add>", output);
                // The server gets the field name with an underscore and the value with a decimal
                // point, unlike the thousands comma on screen.
                Assert.Contains("ReadMultiple filters=[Unit_Price=120.5]", run.ServerLog);
                Assert.Contains("> ok\n== Home > Customers (offline)\n[1] Beta GmbH | C0002\n[2] Epsilon Oy | C0005\n[3] <Add>", output);
            }
        }

        [Fact]
        public void ASavedFilterIsReappliedFromItsListAfterANewLogin()
        {
            using (var run = new DiagnosticsRun())
            {
                // The filter is saved as Wheels and applied. Then two backs log out and a new
                // login returns to Items, where the saved-filter list must still offer Wheels.
                string output = run.Host(Lines(run,
                    "Items", "<Filter>", "2", "Wheel", "3", "3", "<Save>", "1", "Wheels", "3",   // Items, filter: Description contains Wheel, save as Wheels, apply
                    "back", "back", "1", "1", "diag-pass", "2",                 // log out, log in again
                    "Items", "<Filter>", "3", "1", "5", "3"));                  // Items, filter menu, saved filters, Wheels, save, apply
                Assert.Contains("> 3\n== Home > Items\n[1] Front Wheel | 1100\n[2] Back Wheel | 1200\n[3] <Add>", output);
                Assert.Contains("== Saved filters\n[1] Wheels\n", output);
                // The saved filter keeps which field is checked, its value and its match type,
                // Contains.
                Assert.Contains("== Filter: Wheels\n[1] [ ] No.: \n[2] [x] Description: Wheel\n[3]     Contains\n", output);
                // EndsWith proves that the reapplied filter gives the last screen of the run, with
                // both wheels and no Bicycle.
                Assert.EndsWith("> 3\n== Home > Items\n[1] Front Wheel | 1100\n[2] Back Wheel | 1200\n[3] <Add>\n[4] <Filter>\n[5] <View settings>\n[6] <Refresh>\n   (menu, back, key)\n", output);
            }
        }

        [Fact]
        public void SortingOrdersTheServersRowsByTheSavedKeyAndTheLocalRowsOffline()
        {
            using (var run = new DiagnosticsRun())
            {
                // Descending by Description is set online. After a new login a plain refresh must
                // give the same order. Offline, the Customers list is sorted by Name, ascending.
                string output = run.Host(Lines(run,
                    "Items", "<View settings>", "1", "2", "4",             // Items, view settings, sorting: Description, descending, apply
                    "back", "back", "1", "1", "diag-pass", "2", "Items", "<Refresh>",   // log out, log in again, Items, refresh
                    "menu", "Go offline", "<Yes>", "Customers", "<Refresh>",           // go offline, Customers, refresh
                    "<View settings>", "1", "2", "3", "4"));               // sorting: Name, ascending, apply
                // Descending by Description: Front Wheel, Bicycle, Back Wheel.
                string descending = "== Home > Items\n[1] Front Wheel | 1100\n[2] Bicycle | 1000\n[3] Back Wheel | 1200\n[4] <Add>";
                Assert.Contains("> 4\n" + descending, output);
                // The same order after the new login shows that the key selection was stored on
                // the server (SaveUserKeySelection) and read back.
                Assert.Contains("> <Refresh>\n" + descending, output);
                Assert.EndsWith("> 4\n== Home > Customers (offline)\n[1] Alpha Ltd. | C0001\n[2] Beta GmbH | C0002\n[3] Epsilon Oy | C0005\n[4] Gamma SA | C0003\n[5] O'Brien Trading | C0004\n"
                    + "[6] <Add>\n[7] <Filter>\n[8] <View settings>\n[9] <Refresh>\n   (menu, back, key)\n", output);
                Assert.Contains("SaveUserKeySelection -> 200", run.ServerLog);
                // The offline sort choice is written to userkeys.tsv in a row for user diag.
                Assert.Contains("diag\t50003\t2\tfalse", File.ReadAllText(Path.Combine(run.DataHome, "data", "userkeys.tsv")));
            }
        }

        [Fact]
        public void AFlowFilterSetsTheFlowFieldAndTheRelatedRowsOnlineAndOffline()
        {
            using (var run = new DiagnosticsRun())
            {
                // A date-range flow filter is set online on Items. An offline one is set on
                // Customers, where "2" answers the notice that follows it and <Refresh> applies
                // the filter.
                string output = run.Host(Lines(run,
                    "Items", "<View settings>", "2", "1", "01/01/2024..03/31/2024", "ok",   // Items, view settings, flow filter: first quarter
                    "1", "<Ledger Entries>",                                   // Bicycle, its ledger entries
                    "back", "back", "menu", "Go offline", "<Yes>", "Customers", // go offline, Customers
                    "<View settings>", "2", "1", "02/01/2024..06/30/2024", "ok", "2",   // flow filter, the notice
                    "<Refresh>", "1", "<Ledger Entries>", "menu", "Go online"));        // refresh, Alpha Ltd., its ledger entries, go online
                // Net Change 3 is 5 + (-2), the two ledger entries inside the range; the third
                // entry, -1, falls outside it and is left out.
                Assert.Contains("[1] No.: 1000\n[2] Description: Bicycle\n[3] Unit Price: 4,000\n[4] Blocked: No\n[5] Last Date Modified: 03/01/2024\n[6] Type: Inventory\n[7] Net Change: 3\n", output);
                Assert.Contains("> <Ledger Entries>\n== Home > Items > Item: Bicycle > Item Ledger Entries: Bicycle\n[1] 01/10/2024: 5 | 1000 1\n[2] 02/14/2024: -2 | 1000 2\n[3] <Filter>", output);
                // Offline, a changed flow filter only takes effect after the offline data is
                // refreshed, so the refresh must follow.
                Assert.Contains("== Warning\n   The flow filters have changed. Refresh the offline data to see the effect.\n", output);
                // Offline, the related page keeps only the entries in the range, so INV-1001,
                // shown unfiltered in the last test, is missing.
                Assert.Contains("> <Ledger Entries>\n== Home > Customers > Customer: Alpha Ltd. > Customer Ledger Entries: Alpha Ltd. (offline)\n"
                    + "[1] INV-1002: 250.5 | 03/10/2024 C0001\n[2] PAY-2002: -1,000 | 06/30/2024 C0001\n[3] <Filter>\n[4] <Refresh>\n   (menu, back, key)\n", output);
                Assert.Contains("SaveFlowFilter -> 200", run.ServerLog);
                // The related page's filter carries the card's key in quotes together with the
                // flow filter's range, in the server's date format.
                Assert.Contains("Page/Item_Ledger_Entries ReadMultiple filters=[Item_No='1000'; Posting_Date=01-01-2024..03-31-2024]", run.ServerLog);
                // The offline flow filter is saved per user, page and field, with spaces around
                // the range's "..".
                Assert.Contains("diag\tCustomer_Card\tDate_Filter\t02-01-2024 .. 06-30-2024", File.ReadAllText(Path.Combine(run.DataHome, "data", "userflowfilters.tsv")));
            }
        }

        [Fact]
        public void AFavoriteCardShowsOnHomeOpensAfterANewLoginAndIsRemoved()
        {
            using (var run = new DiagnosticsRun())
            {
                // Three backs go from the card to Home, then the run logs out and in again; the
                // favorite opens as "1" on Home, and "8" in its menu removes it.
                string output = run.Host(Lines(run,
                    "Items", "<Refresh>", "1", "menu", "Add to favorites", "1", "My bike", "ok",   // Items, refresh, Bicycle, add to favorites as My bike
                    "back", "back", "back", "1", "1", "diag-pass", "2",  // home, log out, log in again
                    "1", "menu", "8"));                                  // open My bike, remove it from the favorites
                Assert.Contains("> back\n== Home\n   Favorites\n[1] My bike\n   All\n[2] Items\n", output);
                // After the new login, Home still lists My bike under Favorites, ahead of All.
                Assert.Contains("> 2\n== Home\n   Favorites\n[1] My bike\n   All\n[2] Items\n", output);
                Assert.Contains("> 1\n== Home > My bike\n[1] No.: 1000\n[2] Description: Bicycle\n", output);
                // Once removed, Home has only the All group, so Items moves to "1".
                Assert.EndsWith("> 8\n== Home\n   All\n[1] Items\n   (menu, back, key)\n", output);
            }
        }

        [Fact]
        public void ACardsRelatedPageListsItsRecordsAndALookupFillsAField()
        {
            using (var run = new DiagnosticsRun())
            {
                // On the first ledger entry, "2" opens Item No., "3" looks it up in Items, "3"
                // refreshes, and "3" picks Front Wheel.
                string online = run.Host(Lines(run,
                    "Items", "<Refresh>", "1", "<Ledger Entries>", "1",   // Items, refresh, Bicycle, its ledger entries, the first one
                    "2", "3", "3", "ok", "1"));                 // Item No.: lookup in Items, refresh, Front Wheel, OK
                Assert.Contains("> <Ledger Entries>\n== Home > Items > Item: Bicycle > Item Ledger Entries: Bicycle\n[1] 01/10/2024: 5 | 1000 1\n[2] 02/14/2024: -2 | 1000 2\n[3] 06/01/2024: -1 | 1000 3\n[4] <Filter>", online);
                // The lookup list begins with an <empty> row before the items.
                Assert.Contains("> 3\n== Items\n[1] <empty> | \n[2] Bicycle | 1000\n[3] Front Wheel | 1100\n[4] Back Wheel | 1200\n", online);
                // The field shows the picked record's description, not its number.
                Assert.Contains("[1] Entry No.: 1\n[2] Item No.: Front Wheel", online);
                // The second Host call in the same run reuses the saved profile, so it starts
                // straight at the login.
                string offline = run.Host("1", "diag-pass", "2", "menu", "Go offline", "<Yes>",   // log in, go offline
                    "Customers", "<Refresh>", "1", "<Ledger Entries>", "1",                // Customers, refresh, Alpha Ltd., its ledger entries, the first one
                    "2", "3", "3", "ok");                                            // Customer No.: lookup in Customers, refresh, Beta GmbH, OK
                Assert.Contains("> <Ledger Entries>\n== Home > Customers > Customer: Alpha Ltd. > Customer Ledger Entries: Alpha Ltd. (offline)\n"
                    + "[1] INV-1001: 1,000 | 01/15/2024 C0001\n[2] INV-1002: 250.5 | 03/10/2024 C0001\n[3] PAY-2002: -1,000 | 06/30/2024 C0001\n[4] <Filter>", offline);
                Assert.Contains("> ok\n== Home > Customers > Customer: Alpha Ltd. > Customer Ledger Entries: Alpha Ltd. > Customer Ledger Entry: INV-1001 (offline)\n"
                    + "[1] Entry No.: 1\n[2] Customer No.: Beta GmbH\n", offline);
                // The online ledger page is read with a server filter on the card's Item No.
                Assert.Contains("Page/Item_Ledger_Entries ReadMultiple filters=[Item_No='1000']", run.ServerLog);
            }
        }
    }
}
