/*
 * Runs the diagnostics program as a separate process against the test server and checks its trace,
 * its output and the server's request log. The connection test must keep checking through a server
 * outage and recover, and the demo login job must log in each demo user.
 */
using System.Threading;
using Xunit;

namespace AldeLin.Tests
{
    public class ConnectionAndDemoJobTests
    {
        [Fact]
        public void ConnectionTestLogsEachCheckUntilStoppedAndRecoversAfterAServerOutage()
        {
            using (var run = new DiagnosticsRun())
            {
                string[] args = run.Args("log_conn", "ConnectionTest");
                using (var process = run.Start("AldeLin.Diagnostics.exe", args))
                {
                    // Output is drained in the background so the child never blocks on a full
                    // pipe; the text itself is not used.
                    process.StandardOutput.ReadToEndAsync();
                    // About six seconds of checks, a one-second outage, then three seconds for the
                    // connection to come back before the test checks that the process is still
                    // running.
                    Thread.Sleep(6000);
                    run.StopServer();
                    Thread.Sleep(1000);
                    run.StartServer();
                    Thread.Sleep(3000);
                    Assert.False(process.HasExited);
                    process.Kill();
                    process.WaitForExit();
                }
                // Killed, so only a trace flushed after each try holds these lines.
                string trace = run.Trace(args[0]);
                int firstOk = trace.IndexOf("Connection OK"), down = trace.IndexOf("ConnectFailure (Connection refused)");
                // This also fails when no refusal was logged, since down is then -1, and it
                // requires a success to come before the first refusal.
                Assert.InRange(firstOk, 0, down);
                // A success logged after the last failure shows that the checks recovered once the
                // server was back.
                Assert.True(trace.LastIndexOf("Connection OK") > trace.LastIndexOf("ConnectFailure"));
                Assert.Contains("aldelin\\diag POST /AldeLin45/WS/CRONUS Ltd./Codeunit/AldeLinFunctions GetSchemaID -> 200", run.ServerLog);
            }
        }

        [Fact]
        public void DemoServerLoginLogsInAllTwentyDemoUsers()
        {
            using (var run = new DiagnosticsRun())
            {
                string[] args = run.Args("log_demo", "DemoServerLogin", password: "secret");
                args[1] = "demo_en";
                string summary = run.Run(args, 240);
                // Each of the twenty suffixes must appear as a first login in the summary and as a
                // successful InitializeConfiguration call in the server log.
                foreach (string user in "en da de es fr hr hu is it ja nb nl pl pt ro sk sv tr vi zh".Split(' '))
                {
                    Assert.Contains("AutoOnlineOffline first login - user: demo_" + user, summary);
                    Assert.Matches(@"aldelin\\demo_" + user + @" POST .*/AldeLinFunctions InitializeConfiguration\d -> 200", run.ServerLog);
                }
                Assert.Contains("DemoServerLogin finished", summary);
            }
        }
    }
}
