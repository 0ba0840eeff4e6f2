/*
 * Runs the diagnostics executable in three jobs: a MAC service that answers SOAP calls until Enter
 * is pressed, a comparison against a CustomSettings.config file, and argument checks. Each job's
 * arguments come from run.Args, whose first element names the summary file. run.Run returns the
 * summary text, and run.Trace reads the trace belonging to that summary.
 */
using System.IO;
using System.Net;
using Xunit;

namespace AldeLin.Tests
{
    public class MacAndSettingsJobTests
    {
        [Theory]
        [InlineData("MACAddressTestWindows", "Codeunit/aldelinfunctions")]
        [InlineData("MACAddressTestAndroid", "codeunit/aldelinfunctions")]
        [InlineData("MACAddressTestiOS", "codeunit/AldeLinFunctions")]
        public void MacServiceLogsTheCallerAndAnswersAFaultUntilEnter(string mode, string contract)
        {
            using (var run = new DiagnosticsRun())
            {
                // Stops the test server so that the diagnostics process can serve on the same
                // port.
                run.StopServer();
                string[] args = run.Args("log_mac", mode);
                using (var process = run.Start("AldeLin.Diagnostics.exe", args))
                {
                    string line;
                    // Reads output until the prompt that shows the service is listening. A null
                    // line means the output ended first.
                    while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Press ENTER to STOP")) { }
                    Assert.NotNull(line);
                    var client = new WebClient();
                    client.Headers["Content-Type"] = "text/xml; charset=utf-8";
                    // Each mode is called with its own casing of the contract path in SOAPAction.
                    client.Headers["SOAPAction"] = "\"urn:microsoft-dynamics-schemas/" + contract + ":InitializeConfiguration3\"";
                    // The service answers with an error status, which WebClient raises as a
                    // WebException, and the response body must hold a SOAP fault.
                    var error = Assert.Throws<WebException>(() => client.UploadString("http://127.0.0.1:" + run.Port + "/AldeLin45/WS/CRONUS%20Ltd./Codeunit/AldeLinFunctions",
                        "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><InitializeConfiguration3 xmlns=\"urn:microsoft-dynamics-schemas/codeunit/AldeLinFunctions\">" +
                        "<_UserName>diag</_UserName><_LanguageCode>ENU</_LanguageCode><_PrevQueryID>0</_PrevQueryID><_DeviceID>d1</_DeviceID><_SchemaID/><_IsOnLine>1</_IsOnLine><initConfigXML/><_SaveFlowFilters/></InitializeConfiguration3></s:Body></s:Envelope>"));
                    Assert.Contains("<s:Fault>", new StreamReader(error.Response.GetResponseStream()).ReadToEnd());
                    // Enter stops the service. Draining the output keeps the process from blocking
                    // on a full pipe while the test waits up to 30 seconds for it to exit.
                    process.StandardInput.WriteLine();
                    process.StandardOutput.ReadToEnd();
                    Assert.True(process.WaitForExit(30000));
                }
                // The trace records the caller's address.
                Assert.Contains("Your IP address is : 127.0.0.1", run.Trace(args[0]));
            }
        }

        [Fact]
        public void CustomSettingsMismatchesAreListedAndAMissingFileEndsTheRun()
        {
            using (var run = new DiagnosticsRun())
            {
                string path = Path.Combine(run.DataHome, "CustomSettings.config");
                // The port value is run.Port without its first digit, so 7047 would become 047 and
                // differ from the real port. The SSL value matches, so no SSL mismatch may be
                // listed.
                File.WriteAllText(path, "<configuration><appSettings><add key=\"ServerInstance\" value=\"OtherInstance\"/>" +
                    "<add key=\"SOAPServicesPort\" value=\"" + run.Port.ToString().Substring(1) + "\"/><add key=\"SOAPServicesSSLEnabled\" value=\"False\"/></appSettings></configuration>");
                string summary = run.Run(run.Args("log_cs", "Online", customSettings: path));
                Assert.Contains("Instance name: OtherInstance", summary);
                Assert.Contains("SSL enabled: False", summary);
                Assert.Contains("Detected errors:", summary);
                Assert.Contains("The specified instance name is different than the ServerInstance setting", summary);
                Assert.Contains("The specified port is different than the SOAPServicesPort setting", summary);
                Assert.DoesNotContain("Use SSL setting is different", summary);

                // A missing file ends the run once the check has started, before any ping.
                string[] args = run.Args("log_missing", "Online", customSettings: path + ".missing");
                summary = run.Run(args);
                Assert.Contains("Checking CustomSettings.config", summary);
                Assert.DoesNotContain("Ping result", summary);
                Assert.Contains("FileNotFoundException", run.Trace(args[0]));
            }
        }

        [Fact]
        public void WrongArgumentsAreLoggedAndEndTheRunWithItsSummary()
        {
            using (var run = new DiagnosticsRun())
            {
                // Index 4 has to hold a boolean, and Maybe fails to parse.
                string[] args = run.Args("log_bool", "Online");
                args[4] = "Maybe";
                string[] type = run.Args("log_type", "Sideways");
                // A wrong argument count, a bad boolean and an unknown enum value each leave an
                // empty summary and put their error in the trace.
                foreach (var c in new[] { new { Args = new[] { "\\log_count_summary.txt", "diag" }, Error = "The argument cound should be 20" },
                    new { Args = args, Error = "String was not recognized as a valid Boolean" }, new { Args = type, Error = "Requested value 'Sideways' was not found" } })
                {
                    Assert.Equal("", run.Run(c.Args));
                    Assert.Contains(c.Error, run.Trace(c.Args[0]));
                }
                type[0] = "\\log_plain.txt";   // a summary name without _summary: the trace goes beside it
                Assert.Equal("", run.Run(type));
                Assert.Contains("Requested value 'Sideways' was not found", File.ReadAllText(run.LogFile("\\log_plain_trace.txt")));
            }
        }
    }
}
