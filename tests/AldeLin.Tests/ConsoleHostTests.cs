using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AldeLin.Tests
{
    public class ConsoleHostTests
    {
        [Fact]
        public void TypedLinesLogInAndOpenListsAndCardsOnlineAndOffline()
        {
            using (var run = new DiagnosticsRun())
            {
                string output = run.Host(run.NewProfile().Concat(new[] {
                    "1", "wrong", "2", "1",                  // a wrong password: the login error, then the login screen again
                    "1", "diag-pass", "2",                   // log in: home
                    "Items", "<Refresh>", "1", "<Navigation panel>", "<NAV_PANEL_BUTTON_ID_NEXT>", "back",   // the first item's card, the next, back to the list
                    "back", "menu", "Go offline", "<Yes>",   // home, go offline and download the offline data
                    "Customers", "<Refresh>", "O'Brien Trading | C0004", "menu", "Log out", "<Log out>",
                    "1", "diag-pass", "Log in", "1", "<No>" }).ToArray());   // log in offline again, keeping the offline data (remembered)
                Assert.Matches(@"== Error\n   Login failed\. [^\n]*\n\[1\] <OK>\n> 1\n== Login\n", output);
                Assert.Contains("== Home\n   All\n[1] Items\n", output);
                Assert.Contains("== Home > Items\n[1] Bicycle | 1000\n[2] Front Wheel | 1100\n[3] Back Wheel | 1200\n", output);
                Assert.Contains("== Home > Items > Item: Bicycle\n[1] No.: 1000\n[2] Description: Bicycle\n", output);
                Assert.Contains("== Home > Items > Item: Front Wheel\n[1] No.: 1100\n", output);
                Assert.Contains("> back\n== Home > Items\n[1] Bicycle | 1000\n", output);
                Assert.Contains("== Home (offline)\n   All\n[1] Customers\n", output);
                Assert.Contains("== Home > Customers > Customer: O'Brien Trading (offline)\n[1] No.: C0004\n[2] Name: O'Brien Trading\n[3] City: Capital City\n", output);
                Assert.Contains("> 1\n== Login\n   Login configuration: Stand-in\n", output);
                Assert.EndsWith("> <No>\n== Home (offline)\n   All\n[1] Customers\n   (menu, back, key)\n", output);
                Assert.Contains("Page/Item_Card ReadMultiple filters=[No='1100']", run.ServerLog);
            }
        }

        [Fact]
        public void AnOfflineLoginIsCheckedAgainstThePasswordOfTheLastLoginThatSucceeded()
        {
            using (var run = new DiagnosticsRun())
            {
                run.Host(run.NewProfile().Concat(new[] { "1", "diag-pass", "2", "menu", "Go offline", "<Yes>", "back", "<Log out>" }).ToArray());
                string output = run.Host("1", "wrong", "2", "1", "<No>", "<OK>",   // offline, a wrong password (no data refresh, remembered)
                    "1", "diag-pass", "2", "back", "<Log out>", "1", "wrong", "2");   // the right one, then the wrong one again
                Assert.Equal(new[] { "Offline data", "Error", "Home (offline)", "Error" },
                    Regex.Matches(output, @"> (?:2|<No>)\n== (.*)\n").Cast<Match>().Select(m => m.Groups[1].Value));
            }
        }
    }
}
