/*
 * Drives the console host through whole sessions and checks the screen transcript for the
 * settings, printers, barcode scanner, about and help screens, key shortcuts and login profiles.
 * Each test owns a DiagnosticsRun, passes Host its typed lines in order, and asserts on each
 * echoed choice ("> 2") followed by the screen it opened. Most inputs are a new profile, the LogIn
 * answers and the test's own steps. Persistence is proved by logging out and back in within the
 * same Host call, then finding the changed state on the second visit. Menu choices are positional
 * numbers, so reordering a screen's entries changes which numbers the steps need.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AldeLin.Resources.Strings;
using Xunit;

namespace AldeLin.Tests
{
    /// <summary>The settings, about, help, shortcut and login profile screens, driven through the console host.</summary>
    public class ConsoleHostSettingsTests
    {
        /// <summary>
        /// Login screen answers that enter the password diag-pass and submit it, typed right after
        /// the profile from NewProfile.
        /// </summary>
        static readonly string[] LogIn = { "1", "diag-pass", "2" };
        /// <summary>
        /// Leaves the current screen with back, then picks the first entry before logging in again,
        /// so any state read afterwards must have come from what was stored for the profile.
        /// </summary>
        static readonly string[] LogOutAndIn = { "back", "1", "1", "diag-pass", "2" };

        /// <summary>
        /// Runs one host session of a fresh profile, a login and the test's own lines, and returns
        /// the whole transcript.
        /// </summary>
        static string LoggedIn(DiagnosticsRun run, params string[] lines)
        {
            return run.Host(run.NewProfile().Concat(LogIn).Concat(lines).ToArray());
        }

        [Fact]
        public void ChangedSettingHoldsAfterNewLogin()
        {
            using (var run = new DiagnosticsRun())
            {
                // Opens settings, toggles the first option and leaves, then opens settings again
                // after a new login.
                string output = LoggedIn(run, new[] { "menu", "2", "1", "17" }.Concat(LogOutAndIn).Concat(new[] { "menu", "2" }).ToArray());
                // Both states must be in the one transcript: unchecked on the first visit and
                // checked after the new login.
                Assert.Contains("> 2\n== Settings\n[1] [ ] Play a sound on change\n", output);
                Assert.Contains("> 2\n== Settings\n[1] [x] Play a sound on change\n", output);
            }
        }

        [Fact]
        public void TheDemoServersInformationShowsItsContentAtLoginAndFromTheMenu()
        {
            using (var run = new DiagnosticsRun())
            {
                string output = run.Host("Log in", "<Close>", "menu", Strings.MENU_ATTENTION);   // the demo profile, on this run's stand-in
                string information = "== " + Strings.MENU_ATTENTION + "\n   " + Strings.ATTENTION_PRE + "\n   " + Strings.ATTENTION_QUESTION + "\n";
                // The same information text has to appear right after logging in with the demo
                // profile and again when it is opened from the menu by its title.
                Assert.Contains("> Log in\n" + information, output);
                Assert.Contains("> " + Strings.MENU_ATTENTION + "\n" + information, output);
                // The server log shows that the login asked the server for its configuration and
                // got status 200.
                Assert.Contains("/MNClientDev/WS/CRONUS Rt/Codeunit/AldeLinFunctions InitializeConfiguration3 -> 200", run.ServerLog);
            }
        }

        [Fact]
        public void PrinterAddedInSettingsIsThereAfterNewLogin()
        {
            using (var run = new DiagnosticsRun())
            {
                string output = LoggedIn(run, new[] { "menu", "2", "12", "1", "1", "Shelf", "3", "4", "127.0.0.1", "7", "4", "18" }
                    .Concat(LogOutAndIn).Concat(new[] { "menu", "2", "12" }).ToArray());
                // Before the add, the list holds only the empty notice.
                Assert.Contains("> 12\n== Printers\n   (No printer is set up. Please add a printer in the settings.)\n", output);
                Assert.Contains("> 12\n== Printers\n[1] Shelf | 127.0.0.1:9100\n", output);
            }
        }

        [Fact]
        public void PrinterRenamedToAnotherPrintersNameStaysAsItWas()
        {
            using (var run = new DiagnosticsRun())
            {
                // Adds Shelf and Door, then tries to rename Door to Shelf and closes the list.
                string output = LoggedIn(run, "menu", "2", "12", "1", "1", "Shelf", "3", "4", "127.0.0.1", "7", "3", "1", "Door", "3", "4", "127.0.0.2", "7",
                    "3", "1", "Shelf", "7", "1", "8", "6", "12");
                Assert.Contains("== Error\n   A printer with this name already exists.\n", output);
                // After the refused rename, both printers keep their names and addresses, each
                // followed by its own delete entry.
                Assert.EndsWith("== Printers\n[1] Shelf | 127.0.0.1:9100\n[2]   Delete Shelf\n[3] Door | 127.0.0.2:9100\n[4]   Delete Door\n[5] <Add printer>\n[6] <Close>\n   (ok, cancel, back, key)\n", output);
            }
        }

        [Fact]
        public void BarcodeScannerConfiguredWithScansIsSavedWithTheSettings()
        {
            using (var run = new DiagnosticsRun())
            {
                // Chooses character mode, opens the scanner setup and feeds three scans, the first
                // given in quotes with spaces around the digits.
                string output = LoggedIn(run, new[] { "menu", "2", "11", "12", "scan", "\" 1234567890 \"", "1", "scan", "abcdefghijklmnopqrstuvwxyz",
                    "scan", "ABCDEFGHIJKLMNOPQRSTUVWXYZ", "1", "1", "2", "21" }.Concat(LogOutAndIn).Concat(new[] { "menu", "2" }).ToArray());
                // From the scans, the setup derives the prefix and postfix key sequences and lists
                // them in its closing summary.
                Assert.Contains("The configuration is finished.\n   \n   Prefix = KD 2, KP 2, KU 2\n   Postfix = KD 13, KP 13, KU 13\n", output);
                // Only the last settings screen is searched, so this checks the state after the
                // new login.
                Assert.Contains("[11] (*) Character mode\n[12] Configure barcode scanner\n", output.Substring(output.LastIndexOf("== Settings")));
                // No screen in the whole run may report the scanner as not configured.
                Assert.DoesNotContain("not configured", output);
            }
        }

        [Fact]
        public void BarcodeScannerConfigurationOutlastsSettingsSavedWithTheScannerOff()
        {
            using (var run = new DiagnosticsRun())
            {
                // Configures the scanner as above, saves settings again after choosing entry 9,
                // then chooses character mode again after a new login and opens Home.
                string output = LoggedIn(run, new[] { "menu", "2", "11", "12", "scan", "\" 1234567890 \"", "1", "scan", "abcdefghijklmnopqrstuvwxyz",
                    "scan", "ABCDEFGHIJKLMNOPQRSTUVWXYZ", "1", "1", "2", "21", "menu", "2", "9", "17" }.Concat(LogOutAndIn).Concat(new[] { "menu", "2", "11", "21" }).ToArray());
                Assert.DoesNotContain("not configured", output);
                // Home offers scan among its commands, so the stored scanner configuration still
                // applied after the second save.
                Assert.EndsWith("> 21\n== Home\n   All\n[1] Items\n   (menu, back, key, scan)\n", output);
            }
        }

        [Fact]
        public void AboutLicencesHelpAndAboutThisPageShowTheCoreContent()
        {
            using (var run = new DiagnosticsRun())
            {
                // Visits About, the licences and the help screens from the menu before logging in,
                // then opens a page and its page information from the menu, and finally the
                // settings.
                string output = run.Host(run.NewProfile().Concat(new[] { "menu", "1", "1", "1", "2", "3", "4", "12", "1", "15", "7" })
                    .Concat(LogIn).Concat(new[] { "1", "menu", "1", "1", "menu", "2" }).ToArray());
                Assert.Contains("== About\n   App version: 0.0.0.0b\n   Schema version: 4.9\n   Device ID: Diagnostics\n[1] Licences\n", output);
                Assert.Contains("== Open source licences\n   AldeLin uses the following open source software.\n", output);
                Assert.Contains("   The address of the server.\n", output);
                Assert.Contains("== Help\n   Creates a new record.\n", output);
                // The web service URL is built from this run's port, the instance, the company
                // with its space escaped as %20, and the page's service name.
                Assert.Contains("== About this page\n   Object ID: 50003\n   Service name: Item_List\n   Web service URL: http://127.0.0.1:" + run.Port + "/AldeLin45/WS/CRONUS%20Ltd./Page/Item_List\n   User name: diag\n", output);
            }
        }

        [Fact]
        public void KeyAssignedToAShortcutRunsItAlsoAfterNewLogin()
        {
            using (var run = new DiagnosticsRun())
            {
                // Gives shortcut entry 4 key code 40 and leaves settings. The same key presses on
                // the item list run once before logging out and again after the new login.
                string output = LoggedIn(run, new[] { "menu", "2", "4", "17", "menu", "3", "4", "key", "40", "13", "Items", "<Refresh>", "key", "40", "key", "13", "back", "back" }
                    .Concat(LogOutAndIn).Concat(new[] { "Items", "<Refresh>", "key", "40", "key", "13" }).ToArray());
                Assert.Contains("[4] Down: 40\n", output);
                // Each pattern must match twice, once per session, which shows the assignment
                // outlived the login.
                Assert.Equal(2, Regex.Matches(output, @"Key code: 40\n== Home > Items\n\[1\] Bicycle").Count);   // Down moves the focus
                Assert.Equal(2, Regex.Matches(output, @"Key code: 13\n== Home > Items > Item: Front Wheel\n").Count);   // OK opens the focused row's card
            }
        }

        [Fact]
        public void ProfilesAreCopiedRenamedSelectedAndTheSelectedOneDeleted()
        {
            using (var run = new DiagnosticsRun())
            {
                // Copies the profile as Copy, renames it to Renamed, selects it and deletes it,
                // typing the password at each save.
                string output = run.Host(run.NewProfile().Concat(new[] { "3", "4", "11", "1", "Copy", "8", "diag-pass", "13",
                    "4", "1", "Renamed", "8", "diag-pass", "13", "3", "3", "4", "14", "1", "7" }).ToArray());
                Assert.Contains("[3] Renamed\n[4]   edit Renamed\n[5] Stand-in\n", output);
                Assert.Contains("> 3\n== Login\n   Login configuration: Renamed\n", output);
                // Deleting the selected profile leaves the login screen on the demo server.
                Assert.Contains("> 7\n== Login\n   Login configuration: <Demo server>\n", output);
            }
        }

        [Fact]
        public void ProfileInExportedAppDataImportsWithItsFields()
        {
            using (var run = new DiagnosticsRun())
            {
                string zip = Path.Combine(run.DataHome, "export.zip");
                // Exports the app data from settings to a zip in the run's data folder.
                LoggedIn(run, "menu", "2", "16", zip, "18");
                // Only the login configurations file is extracted. The last argument is a regular
                // expression file filter, hence the escaped dot and anchors.
                new ICSharpCode.SharpZipLib.Zip.FastZip().ExtractZip(zip, run.DataHome, @"^LoginConfigurations\.xml$");
                // A second session imports that file from the login screen, names the profile
                // Imported, types the password again and logs in with it.
                string output = run.Host("3", "6", Path.Combine(run.DataHome, "LoginConfigurations.xml"), "1", "Imported", "8", "diag-pass", "13", "3", "1", "diag-pass", "2");
                // The imported fields keep the exported server with this run's port, instance,
                // company, user and domain. The password field is empty until it is typed.
                Assert.Contains("== Login configurations\n[1] Login configuration: Stand-in\n[2] Server: 127.0.0.1:" + run.Port +
                    "\n[3] Instance: AldeLin45\n[4] Tenant: \n[5] Company: CRONUS Ltd.\n[6] User name: diag\n[7] Domain: aldelin\n[8] Password: \n", output);
                Assert.Contains("> 3\n== Login\n   Login configuration: Imported\n", output);
                // The session ends on Home, so the login with the imported profile succeeded.
                Assert.EndsWith("== Home\n   All\n[1] Items\n   (menu, back, key)\n", output);
            }
        }
    }
}
