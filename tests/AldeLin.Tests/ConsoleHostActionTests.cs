/*
 * Scripts the console host against a diagnostics run to check the Item card's page actions: Block
 * with its confirmation, uploading and viewing a blob field, building a report from the card's
 * record, and stepping a workflow wizard. Each test feeds its lines through Lines and then checks
 * three things: the rendered screens in the output text, the server's table rows and the server
 * log.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AldeLin.Tests
{
    public class ConsoleHostActionTests
    {
        /// <summary>
        /// The caller's lines start on the refreshed Items list, after the new profile, the login
        /// with its password and the step to Items, so a leading "1" picks the first row, Bicycle.
        /// </summary>
        static string[] Lines(DiagnosticsRun run, params string[] lines)
        {
            return run.NewProfile().Concat(new[] { "1", "diag-pass", "2", "Items", "<Refresh>" }).Concat(lines).ToArray();
        }

        [Fact]
        public void APageFunctionChangesTheRecordAndItsBlobFormKeepsTheFieldsFile()
        {
            using (var run = new DiagnosticsRun())
            {
                // The sheet sits under the run's DataHome, so Upload can read it by typed path and
                // View's output can end with /sheet.txt.
                string sheet = Path.Combine(run.DataHome, "sheet.txt");
                File.WriteAllText(sheet, "Bicycle data sheet\n");
                string output = run.Host(Lines(run, "1", "<Block>", "<Yes>", "<Refresh>",   // Bicycle: run Block, yes, refresh
                    "<Data Sheet>", "Upload", sheet, "<Data Sheet>", "View"));          // upload its data sheet, view it
                // The card is shown again after the refresh, so Blocked: Yes proves that the Block
                // action changed the record itself.
                Assert.Contains("> <Refresh>\n== Home > Items > Item: Bicycle\n[1] No.: 1000\n[2] Description: Bicycle\n[3] Unit Price: 4,000\n[4] Blocked: Yes\n", output);
                Assert.Contains("1000\tBicycle\ttrue", run.ServerRows("27_Item.tsv", "No", "Description", "Blocked"));
                // The opened path's prefix depends on the run's folder, hence the regex; the
                // file's one line follows, indented by three spaces, and then the card again.
                Assert.Matches(@"> View\n-- Opened [^\n]*/sheet\.txt:\n   Bicycle data sheet\n== Home > Items > Item: Bicycle\n", output);
                Assert.Contains("Page/Item_Card DataSheet IMP sheet.txt -> 200", run.ServerLog);
            }
        }

        [Fact]
        public void AReportOfTheCardIsBuiltFromItsRecordAndOpened()
        {
            using (var run = new DiagnosticsRun())
            {
                // The row is picked by its shown text instead of its number.
                string output = run.Host(Lines(run, "Front Wheel | 1100", "<Item Report>", "<Create report>"));   // Front Wheel, its report, create
                Assert.Contains("> <Item Report>\n== Home > Items > Item: Front Wheel > Item Report: 1100\n[1] No.: 1100 *\n[2] <Create report>\n", output);
                Assert.Matches(@"> <Create report>\n-- Opened [^\n]*/Item_Report\.html:\n   <html>\n", output);
                Assert.Contains("         <tr>\n           <td>1100</td>\n           <td>Front Wheel</td>\n           <td>120.5</td>\n", output);
                // Only record 1100 may appear in the report, matching the "1 records" for filter
                // No=1100 in the server log.
                Assert.DoesNotContain("<td>1000</td>", output);
                Assert.Contains("Codeunit/AldeLinReport Item_Report filters=[No=1100]: 1 records -> 200", run.ServerLog);
            }
        }

        [Fact]
        public void TheWorkflowWizardGoesToTheNextAndPreviousStageAndFinishes()
        {
            using (var run = new DiagnosticsRun())
            {
                string output = run.Host(Lines(run, "1", "<Next>", "<Back>", "<Next>", "<Next>", "<Finish>"));   // Bicycle: next, back, next, next (again the first stage), finish
                Assert.Contains("> <Next>\n== Home > Items > Pricing\n[1] No.: 1000\n", output);
                Assert.Contains("[8] <Back>\n[9] <Next>\n[10] <Ledger Entries>\n[11] <Data Sheet>\n", output);   // Block is hidden on the Pricing stage
                Assert.Contains("> <Back>\n== Home > Items > Item: Bicycle\n", output);
                Assert.Contains("[8] <Next>\n[9] <Finish>\n[10] <Ledger Entries>\n[11] <Block>\n", output);
                // After Finish the wizard's stage buttons are gone: seven field lines without '<',
                // then Ledger Entries as 8 and Block as 9.
                Assert.Matches(@"> <Finish>\n== Home > Items > Item: Bicycle\n(\[\d\] [^<\n]*\n){7}\[8\] <Ledger Entries>\n\[9\] <Block>\n", output);
            }
        }
    }
}
