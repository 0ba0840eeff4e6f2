/*
 * Each test opens a TestHost, hands it a reply function through Serve that turns a request's URL
 * and body into an HTTP status and text, logs in, then calls one of the program's readers
 * (SOAPCaller, SchemaHandler or DataDownloader). Each test then checks the requests the host
 * recorded and what the reader built from the reply. The reply functions read local variables, so
 * a later assignment to such a variable changes the next reply without calling Serve again. The
 * last test uses its own TcpListener that accepts a connection and never answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using AldeLin.List;
using AldeLin.Model;
using AldeLin.Model.AldeLinConfiguration;
using AldeLin.Resources.Strings;
using AldeLin.WebService.Exceptions;
using Xunit;

namespace AldeLin.Tests
{
    /// <summary>
    /// The server's replies, served by a listener and read through the program's callers: configuration, schema pages and
    /// fields, data records, and faults turned into exceptions by AldeLinServiceCaller.
    /// </summary>
    public class ParserTests
    {
        /// <summary>
        /// Namespace of the initConfigXML element, whose child sections the configuration reader
        /// must find under it.
        /// </summary>
        const string Init = "urn:microsoft-dynamics-nav/xmlports/AldeLinInitConfig";

        /// <summary>
        /// Wraps the given ConfigInfo content in a full InitializeConfiguration3 reply with fixed
        /// user, offline page and exchange rate sections. Customer_Card has no LastModDateTime or
        /// RecordCount, and the second exchange rate has an empty currency code; the test below
        /// expects MinValue, null and only the EUR rate for them.
        /// </summary>
        static string Config(string configInfo)
        {
            return TestHost.Envelope("<InitializeConfiguration3_Result xmlns=\"urn:microsoft-dynamics-schemas/codeunit/AldeLinFunctions\"><initConfigXML xmlns=\"" + Init + "\">"
                + "<ConfigInfo>" + configInfo + "</ConfigInfo><UserInfo><UserID>DIAG</UserID><FullName></FullName></UserInfo><KeySelections />"
                + "<OfflinePages><OfflinePage><PageName>Customer_List</PageName><LastModDateTime>2024-05-06T07:08:09Z</LastModDateTime><RecordCount>5</RecordCount><PageLevelSync>true</PageLevelSync></OfflinePage>"
                + "<OfflinePage><PageName>Customer_Card</PageName></OfflinePage></OfflinePages>"
                + "<ExchRates><ExchRate><CurrCode>EUR</CurrCode><CurrExchRate>1.1</CurrExchRate></ExchRate><ExchRate><CurrCode></CurrCode><CurrExchRate>2</CurrExchRate></ExchRate></ExchRates>"
                + "</initConfigXML></InitializeConfiguration3_Result>");
        }

        [Fact]
        public void ConfigurationReplyIsReadSectionBySection()
        {
            using (var host = new TestHost())
            {
                // The expected values show the conversions: the format's "SSS" becomes "fff", and
                // AddOnVersion 4.8.1 yields major 4 and minor 8.
                string reply = Config("<ActQueryID>7</ActQueryID><ServerDateTime>2024-05-06T10:00:00Z</ServerDateTime><UpDateTimeFormat>MM-dd-yyyy HH:mm:ss.SSS</UpDateTimeFormat>"
                    + "<AddOnVersion>4.8.1</AddOnVersion><DBSchemaChanged>false</DBSchemaChanged>");
                // The lambda reads reply on each request, so the reassignment further down is what
                // the second GetConfiguration call receives.
                host.Serve((url, body) => Tuple.Create(200, reply));
                host.Login();

                var config = SessionManager.Instance.SOAPCaller.GetConfiguration("0", "dev", "4.9", true, true, "diag", "", "", 3);

                Assert.Contains("<InitializeConfiguration3 xmlns=\"urn:microsoft-dynamics-schemas/codeunit/AldeLinFunctions\">", host.Requests[0]);
                Assert.Contains("<_IsOnLine>-2</_IsOnLine>", host.Requests[0]);
                Assert.DoesNotContain("_LastSynchDateTimes", host.Requests[0]);
                var info = config.ConfigInfo;
                Assert.Equal("7:4.8:False:MM-dd-yyyy HH:mm:ss.fff", info.QueryID + ":" + info.AddonVersionMajor + "." + info.AddonVersionMinor + ":" + info.IsDbSchemaChanged + ":" + info.UPDateTimeFormat);
                // Both sides are compared in UTC so the check holds whatever the machine's local
                // time zone is.
                Assert.Equal(new DateTime(2024, 5, 6, 10, 0, 0, DateTimeKind.Utc), info.ServerDate.ToUniversalTime());
                Assert.Equal("UserID=DIAG", string.Join(",", config.UserInfo.Select(u => u.Key + "=" + u.Value)));
                var customers = config.OfflinePages["Customer_List"];
                Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), customers.LastModified.ToUniversalTime());
                Assert.True(customers.RecordCount == 5 && customers.IsPageLevelSync);
                Assert.Equal(DateTime.MinValue, config.OfflinePages["Customer_Card"].LastModified);
                Assert.Null(config.OfflinePages["Customer_Card"].RecordCount);
                Assert.Equal("EUR=1.1", string.Join(",", config.ExchangeRates.Select(r => r.Key + "=" + r.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))));

                // A ConfigInfo holding only ActQueryID is expected to be rejected with
                // InvalidSOAPException rather than read with defaults.
                reply = Config("<ActQueryID>7</ActQueryID>");
                Assert.Throws<InvalidSOAPException>(() => SessionManager.Instance.SOAPCaller.GetConfiguration("0", "dev", "4.9", false, false, "diag", "", "", 3));
            }
        }

        [Fact]
        public void SchemaRepliesGiveOneDefinitionPerRecordFromThePageNamespace()
        {
            using (var host = new TestHost())
            {
                // Replies are keyed by the last URL segment; any other page gets a Records reply
                // with no records.
                var replies = new Dictionary<string, string>
                {
                    { "AldeLinPage", TestHost.Records("AldeLinPage", "<Name>Customer_List</Name><Page_Type>Offline</Page_Type><DisplayInMenu>true</DisplayInMenu><ChunkSize>2</ChunkSize><Table_No>18</Table_No>",
                        "<Name>Customer_Card</Name><Page_Type>OfflineCard</Page_Type><Order xmlns=\"urn:other\">9</Order>") },
                    { "AldeLinField", TestHost.Records("AldeLinField", "<PageName>Customer_List</PageName><FieldName>No</FieldName><FieldType>Code</FieldType><Key_Field>true</Key_Field><Field_No>1</Field_No><QuantityIncrement>0.5</QuantityIncrement>") },
                    { "AldeLinRelation", TestHost.Records("AldeLinRelation", "<Relation_No>1</Relation_No><PageName>Customer_List</PageName><FieldName>No</FieldName><RelatedPageName>Customer_Card</RelatedPageName>") },
                };
                host.Serve((url, body) =>
                {
                    string page = url.Substring(url.LastIndexOf('/') + 1);
                    return Tuple.Create(200, replies.ContainsKey(page) ? replies[page] : TestHost.Records(page));
                });
                host.Login();
                XDocument d1, d2, d3, d4, d5, d6;
                List<AldeLinPage> pages; List<AldeLinField> fields; List<AldeLinRelation> relations; List<AldeLinCondition> conditions; List<AldeLinOperation> operations; List<AldeLinFilter> filters;

                // Every request made here must filter Query_ID on "1" with setSize 0, as the
                // assertion below checks.
                new SchemaHandler().DownloadAndParse("1", out d1, out d2, out d3, out d4, out d5, out d6, out pages, out fields, out relations, out conditions, out operations, out filters);

                Assert.All(host.Requests, r => Assert.Contains("<filter><Field>Query_ID</Field><Criteria>1</Criteria></filter><setSize>0</setSize>", r));
                // Missing elements give empty values, and the Order element in the foreign
                // namespace urn:other is ignored, so Customer_Card's OrderIndex stays empty.
                Assert.Equal(new[] { "Customer_List:Offline:True:2:18:", "Customer_Card:OfflineCard::::" }, pages.Select(p => string.Join(":", p.Name, p.TypeName, p.DisplayInMenu, p.ChunkSize, p.TableNo, p.OrderIndex)));
                var field = fields.Single();
                Assert.Equal("Customer_List:No:Code:True:1:0.5:", string.Join(":", field.PageName, field.Name, field.TypeName, field.IsKeyField, field.No, field.QuantityIncrement, field.IsVisible));
                Assert.Equal("1:Customer_List:No:Customer_Card", string.Join(":", relations.Select(r => r.RelationNo + ":" + r.PageName + ":" + r.FieldName + ":" + r.RelatedPageName)));
                // Conditions, operations and filters stay empty because their pages returned no
                // records.
                Assert.Empty(conditions.Concat<object>(operations).Concat(filters));

                // A relation record that has only PageName makes the whole download throw
                // InvalidSOAPException.
                replies["AldeLinRelation"] = TestHost.Records("AldeLinRelation", "<PageName>Customer_List</PageName>");
                Assert.Throws<InvalidSOAPException>(() => new SchemaHandler().DownloadAndParse("1", out d1, out d2, out d3, out d4, out d5, out d6, out pages, out fields, out relations, out conditions, out operations, out filters));
            }
        }

        [Fact]
        public void DataRecordsPlaceEachValueAtItsFieldAndAFieldTheConfigurationLacksIsAMismatch()
        {
            using (var host = new TestHost())
            {
                var page = TestHost.Page("Customer_List", "List", 100, "No:Code*", "Name:Text", "Balance:Decimal");
                // The first record has its elements in a different order from the page's fields
                // and an escaped ampersand; the second has no Key; the third lacks Name and
                // Balance.
                var records = new[] { "<Balance>1.5</Balance><Key>K1</Key><Name>A &amp; B</Name><No>C1</No>", "<No>C2</No>", "<Key>K3</Key><No>C3</No>" };
                host.Serve((url, body) => Tuple.Create(200, TestHost.Records("Customer_List", records)));
                host.Login();

                // The filter value holds & and <, which must be escaped in the request body, as
                // the assertion on the request shows.
                var data = new DataDownloader().DownloadData(page, new[] { new FilterCriteriaCommon("Name", "A&B|<C") });

                Assert.Contains("/AldeLin45/WS/CRONUS%20Ltd./Page/Customer_List <?xml", host.Requests[0]);
                Assert.Contains("<filter><Field>Name</Field><Criteria>A&amp;B|&lt;C</Criteria></filter><setSize>1000</setSize></ReadMultiple>", host.Requests[0]);
                // Values come out in field order (No, Name, Balance) whatever the element order.
                // The record without a Key is dropped, and missing fields give empty strings.
                Assert.Equal(new[] { "K1:C1|A & B|1.5", "K3:C3||" }, data.Items.Select(i => i.Key + ":" + string.Join("|", i.Values)));
                // The Serve lambda rebuilds its reply from records on each call, so this record
                // with Blocked, a field the page lacks, is what the next download gets.
                records = new[] { "<Key>K1</Key><No>C1</No><Blocked>true</Blocked>" };
                Assert.StartsWith(Strings.ERROR_CONFIGURATION_MISMATCH, Assert.Throws<Exception>(() => new DataDownloader().DownloadData(page, null)).Message);
            }
        }

        [Fact]
        public void FaultsBecomeTheExceptionsTheirStatusAndTextName()
        {
            using (var host = new TestHost())
            {
                // Stays null until call sets the status and text for each request.
                Tuple<int, string> reply = null;
                host.Serve((url, body) => reply);
                host.Login();
                // Sets the next reply, makes one GetReadMultiple call and returns the exception it
                // threw, or null if it threw none.
                Func<int, string, Exception> call = (status, text) =>
                {
                    reply = Tuple.Create(status, text);
                    return Record.Exception(() => SessionManager.Instance.SOAPCaller.GetReadMultiple("Customer_List", null));
                };
                // Wraps the text in a SOAP fault sent with status 500.
                Func<string, Exception> fault = text => call(500, TestHost.Fault(text).Item2);

                Assert.IsType<InvalidCompanyException>(fault("Company \"X\" does not exist (AldeLinFunctions)."));
                Assert.IsType<CardNotFoundException>(fault("The Customer does not exist."));
                Assert.IsType<CardModifiedException>(fault("Other user has modified the Customer."));
                var other = fault("Method X is invalid!");
                Assert.Equal(typeof(AldeLinException), other.GetType());
                Assert.Equal("Method X is invalid!", other.Message);
                // With this setting, the German phrase maps to CardNotFoundException and the
                // English "does not exist" falls back to a plain AldeLinException. So the setting
                // takes the place of the default phrase rather than adding to it.
                SessionManager.Instance.SettingsByLogin.SaveSetting("UpMessagePartDoesNotExists", "existiert nicht");
                Assert.IsType<CardNotFoundException>(fault("Der Debitor existiert nicht."));
                Assert.Equal(typeof(AldeLinException), fault("The Customer does not exist.").GetType());

                // For a 500, an HTML body gives HtmlException and an empty body gives
                // WebException.
                Assert.IsType<HtmlException>(call(500, "<HTML><body>Service down</body></HTML>"));
                Assert.IsType<WebException>(call(500, ""));
                Assert.IsType<InvalidCredentialsException>(call(401, ""));
                // Both 404 and 400 give InvalidServerOrInstanceException; IsBadRequest tells them
                // apart.
                Assert.False(((InvalidServerOrInstanceException)call(404, "")).IsBadRequest);
                Assert.True(((InvalidServerOrInstanceException)call(400, "")).IsBadRequest);
                Assert.IsType<InvalidServerOrInstanceException>(call(503, ""));
                Assert.IsType<RequestTimeoutException>(call(504, ""));
                Assert.Equal("Forbidden", call(403, "").Message);

                var page = TestHost.Page("Customer_List", "List", 100, "No:Code*");
                // A status 200 body that is not well-formed XML must surface as
                // InvalidSOAPException from DataDownloader.
                reply = Tuple.Create(200, "<not a reply");
                Assert.IsType<InvalidSOAPException>(Record.Exception(() => new DataDownloader().DownloadData(page, null)));
            }
        }

        [Fact]
        public void ACallTheServerLeavesUnansweredTimesOutAndClosesItsConnection()
        {
            using (var host = new TestHost())
            {
                // This listener accepts the connection and never sends a reply; Login points the
                // session at its port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                host.Login(((IPEndPoint)listener.LocalEndpoint).Port);
                Exception error = null;
                // The call runs on its own thread because this thread must accept and drain the
                // socket at the same time.
                var call = new Thread(() => error = Record.Exception(() => SessionManager.Instance.SOAPCaller.CheckConnection(1)));
                call.Start();
                using (var socket = listener.AcceptSocket())
                {
                    // Bounds each wait at 10 seconds. If the client never closes the connection,
                    // Receive throws and the test fails instead of hanging.
                    socket.ReceiveTimeout = 10000;
                    var buffer = new byte[65536];
                    // Receive returns 0 only once the client has closed its side, which the test
                    // name requires after the timeout.
                    while (socket.Receive(buffer) > 0) { }   // the request, then the client's close
                }
                // Joining before the assertion ensures error has been set by the call thread.
                call.Join();
                Assert.IsType<RequestTimeoutException>(error);
                listener.Stop();
            }
        }
    }
}
