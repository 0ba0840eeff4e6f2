/*
 * Runs the diagnostics program in online mode and checks its summary text: the server checks, the
 * license line, the login, the transfer and disk counters, and each tested page with its record
 * count. A second test uses a wrong password and checks that the run stops before testing pages,
 * with the credential failure written to the trace file.
 */
using Xunit;

namespace AldeLin.Tests
{
    public class OnlineJobTests
    {
        [Fact]
        public void OnlineRunChecksTheServerLogsInAndTestsEveryPage()
        {
            using (var run = new DiagnosticsRun())
            {
                string summary = run.Run(run.Args("log_online", "Online"));
                Assert.Contains("StatusCode: OK - Contains AldeLinFunctions entry codeunit? True", summary);
                Assert.Contains("StatusCode: OK - Contains InitializeConfiguration method? True", summary);
                Assert.Contains("license info... SUCCESS - NAV version: ErpServer stand-in - Add-on version: 4.6 - Serial No: SN-STANDIN-0001", summary);
                Assert.Contains("Online first login - user: diag", summary);
                Assert.Matches(@"Login duration :\s+\d\d:\d\d:\d\d", summary);
                // [1-9]\d* accepts only a nonzero count, so each counter must have recorded some
                // traffic or data.
                Assert.Matches(@"Total bytes sent :\s+[1-9]\d* bytes", summary);
                Assert.Matches(@"Total bytes received :\s+[1-9]\d* bytes", summary);
                Assert.Matches(@"Total size on disk :\s+[1-9]\d* bytes", summary);
                Assert.Contains("Testing page succeeded: Customer_List - record count: 5", summary);
                Assert.Contains("Testing page succeeded: Customer_Card - record count: 1", summary);
                Assert.Contains("Testing page succeeded: Item_List - record count: 3", summary);
                Assert.Contains("Testing page succeeded: Item_Card - record count: 1", summary);
                Assert.DoesNotContain("Login failed", summary);
            }
        }

        [Fact]
        public void WrongPasswordEndsTheRunWithAFailedLogin()
        {
            using (var run = new DiagnosticsRun())
            {
                // Only the password differs from the online run above.
                string[] args = run.Args("log_wrong", "Online", password: "wrong");
                string summary = run.Run(args);
                Assert.Contains("Reading web services... FAILED", summary);
                Assert.Contains("Online first login - user: diag", summary);
                // After the failed login no page is tested.
                Assert.DoesNotContain("Testing pages", summary);
                string trace = run.Trace(args[0]);
                Assert.Contains("InvalidCredentialsException", trace);
                Assert.Contains("Login failed", trace);
            }
        }
    }
}
