/*
 * Sets up the platform for a test, with its files redirected to a temporary folder, and can run a
 * local HTTP listener whose replies come from the test. The constructor runs the platform creator
 * by reflection and then replaces both file helpers on MNPlatform.Inst. Serve must run before
 * Login with no port, because Port stays 0 until then. The static helpers build pages, items and
 * SOAP replies for the listener to return. Dispose ends the session, closes the listener and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AldeLin.Database;
using AldeLin.Login;
using AldeLin.Model;
using AldeLin.Model.AldeLinConfiguration;
using AldeLin.Model.Configuration;
using AldeLin.Utils;

namespace AldeLin.Tests
{
    /// <summary>
    /// The platform as PlatformCreator builds it, with its files under a temporary folder, and an optional
    /// HTTP listener whose replies the test gives: the program's own web calls reach it.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        /// <summary>
        /// Resolves the local folder to the host's Root instead of the default location.
        /// </summary>
        class Files : SystemFileHelper
        {
            public string Root;
            public override string LocalFolder { get { return Root; } }
        }

        /// <summary>
        /// The GUID in "N" format gives each host its own folder, so hosts never share files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "aldelin-" + Guid.NewGuid().ToString("N"));
        /// <summary>The requests in the order they came: the path, a space and the body.</summary>
        public readonly List<string> Requests = new List<string>();
        public int Port;
        HttpListener _Listener;

        public TestHost()
        {
            // The creator type is looked up by name in the database assembly, and Create is
            // invoked with no arguments on a new instance.
            var creator = typeof(DatabaseManager).Assembly.GetType("AldeLin.PlatformCreator");
            creator.GetMethod("Create").Invoke(Activator.CreateInstance(creator), null);
            var files = new Files { Root = Root };
            typeof(MNPlatform).GetProperty("SystemFileHelper").SetValue(MNPlatform.Inst, files);
            // Both helpers use the same Files instance, so both resolve paths under Root.
            typeof(MNPlatform).GetProperty("FileHelper").SetValue(MNPlatform.Inst, new FileHelper(files));
        }

        /// <summary>Answers each request with reply(url, body): the HTTP status and the reply text.</summary>
        public void Serve(Func<string, string, Tuple<int, string>> reply)
        {
            Port = DiagnosticsRun.FreePort();
            _Listener = new HttpListener();
            _Listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _Listener.Start();
            // The listener runs on a background thread, so it does not keep the test process
            // alive.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, and the catch then ends
                    // the loop and the thread.
                    try { context = _Listener.GetContext(); } catch { return; }
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // The test thread may read Requests while this thread appends to it, hence the
                    // lock. A request is recorded before reply runs, so it appears even when reply
                    // throws.
                    lock (Requests) Requests.Add(context.Request.Url.AbsolutePath + " " + body);
                    Tuple<int, string> answer;
                    try { answer = reply(context.Request.Url.AbsolutePath, body); }
                    catch (Exception ex) { answer = Tuple.Create(599, ex.Message); }
                    context.Response.StatusCode = answer.Item1;
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.Item2);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Opens the session the program opens after a login, against the listener or the given port.</summary>
        public LoginConfiguration Login(int port = 0, string user = "u", string password = "p")
        {
            var config = new LoginConfiguration { Server = "127.0.0.1:" + (port == 0 ? Port : port), Instance = "AldeLin45", Company = "CRONUS Ltd.", Username = user, Password = password, Domain = "aldelin", Language = "ENU" };
            new LoginConfigurationManager().Add(config, "", "T");
            SessionManager.Create(config, DatabaseType.Live1, null);
            return config;
        }

        /// <summary>A page as SchemaHandler assembles it; a field is "Name:Type", a key field ends with "*".</summary>
        public static Page Page(string name, string type, int chunkSize, params string[] fields)
        {
            var page = new Page(new AldeLinPage { Name = name, TypeName = type, ChunkSize = chunkSize });
            foreach (string spec in fields)
            {
                // "No:Code*" trims to "No:Code", which splits into name "No" and type Code, and
                // the trailing "*" makes it a key field. An unknown type name makes Enum.Parse
                // throw.
                string[] parts = spec.TrimEnd('*').Split(':');
                // Index is the count before adding, so fields are numbered from zero in the order
                // given.
                page.AddField(new Field { Name = parts[0], Type = (FieldType)Enum.Parse(typeof(FieldType), parts[1]), IsKeyField = spec.EndsWith("*"),
                    IsVisible = true, Index = page.Fields.Count, AllRelations = new Dictionary<int, Relation>() });
            }
            return page;
        }

        public static DataItem Item(Page page, string key, params string[] values)
        {
            var item = new DataItem(key, page.Fields.Count);
            // Values fill from index 0. Fewer values leave the rest unset, and more values than
            // fields make CopyTo throw.
            values.CopyTo(item.Values, 0);
            return item;
        }

        public static string Envelope(string body)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><Soap:Envelope xmlns:Soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><Soap:Body>" + body + "</Soap:Body></Soap:Envelope>";
        }

        /// <summary>A ReadMultiple reply of the page; each record is its inner XML, in the page's namespace.</summary>
        public static string Records(string page, params string[] records)
        {
            // Only the namespace is lowercased. Records("Customer", "<No>1</No>") yields one
            // Customer element inside two nested ReadMultiple_Result elements.
            string ns = "urn:microsoft-dynamics-schemas/page/" + page.ToLowerInvariant();
            return Envelope("<ReadMultiple_Result xmlns=\"" + ns + "\"><ReadMultiple_Result>" + string.Concat(records.Select(r => "<" + page + ">" + r + "</" + page + ">")) + "</ReadMultiple_Result></ReadMultiple_Result>");
        }

        public static Tuple<int, string> Fault(string text)
        {
            // The text goes into the fault unescaped, with status 500.
            return Tuple.Create(500, Envelope("<Soap:Fault><faultcode>Soap:Client</faultcode><faultstring>" + text + "</faultstring></Soap:Fault>"));
        }

        public void Dispose()
        {
            SessionManager.Destroy();
            if (_Listener != null)
                _Listener.Close();
            // Finalizers run before the delete so they can release files still open under Root. An
            // IOException from the delete is ignored.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
