// Stands in for the ERP server: answers the AldeLin SOAP web services (codeunit AldeLinFunctions and pages) from the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace ErpServer
{
    // A tab-separated data file: '#' lines are comments, the first other line names the columns, an empty cell is no value.
    class Table
    {
        public string[] Head;
        public List<Dictionary<string, string>> Rows = new List<Dictionary<string, string>>();
        public DateTime Modified;
        public string FileName;

        public static Table Load(string file)
        {
            var lines = File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).ToList();
            var table = new Table { Head = lines[0].Split('\t'), Modified = File.GetLastWriteTimeUtc(file), FileName = file };
            foreach (var line in lines.Skip(1))
            {
                var cells = line.Split('\t');
                var row = new Dictionary<string, string>();
                for (int i = 0; i < table.Head.Length && i < cells.Length; i++)
                    if (cells[i] != "")
                        row[table.Head[i]] = cells[i];
                table.Rows.Add(row);
            }
            return table;
        }
    }

    class Fault : Exception
    {
        public int Status;
        public Fault(int status, string message) : base(message) { Status = status; }
    }

    // ERP filter expressions: a|b, a&b, a..b (open ends, spaces around .. ignored), <> <= >= < > =, * and ? wildcards, @ (ignore case), '...' quoting.
    class Filter
    {
        static readonly string[] Ops = { "<>", "<=", ">=", "<", ">", "=" };
        readonly string[] _DateFormats;

        public Filter(IEnumerable<string> dateFormats)
        {
            _DateFormats = dateFormats.Concat(new[] { "MM-dd-yyyy", "MM-dd-yyyy HH:mm:ss.fff", "MM-dd-yyyy HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK" }).ToArray();
        }

        public bool Match(string value, string criteria, string type)
        {
            return Split(criteria, "|").Any(alt => Split(alt, "&").All(term => Term(value, term, type)));
        }

        static List<string> Split(string s, string separator)
        {
            var parts = new List<string>();
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\'')
                    quoted = !quoted;
                else if (!quoted && string.CompareOrdinal(s, i, separator, 0, separator.Length) == 0)
                {
                    parts.Add(s.Substring(start, i - start));
                    start = i + separator.Length;
                    i = start - 1;
                }
            }
            parts.Add(s.Substring(start));
            return parts;
        }

        bool Term(string value, string term, string type)
        {
            var range = Split(term, "..").Select(s => s.Trim()).ToList();
            if (range.Count == 2)
                return (range[0] == "" || Compare(value, range[0], type) >= 0) && (range[1] == "" || Compare(value, range[1], type) <= 0);
            string op = Ops.FirstOrDefault(o => term.StartsWith(o)) ?? "";
            string literal = term.Substring(op.Length);
            if (op == "" || op == "=" || op == "<>")
            {
                bool ignoreCase;
                Regex wildcard;
                string text = Literal(literal, out ignoreCase, out wildcard);
                bool equal = wildcard != null ? wildcard.IsMatch(value) : Compare(value, text, type, ignoreCase) == 0;
                return equal == (op != "<>");
            }
            int c = Compare(value, literal, type);
            return op == "<" ? c < 0 : op == ">" ? c > 0 : op == "<=" ? c <= 0 : c >= 0;
        }

        static string Literal(string s, out bool ignoreCase, out Regex wildcard)
        {
            ignoreCase = s.StartsWith("@");
            if (ignoreCase)
                s = s.Substring(1);
            var text = new StringBuilder();
            var pattern = new StringBuilder("^");
            bool quoted = false, wild = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\'' && quoted && i + 1 < s.Length && s[i + 1] == '\'')
                    i++;
                else if (c == '\'')
                {
                    quoted = !quoted;
                    continue;
                }
                else if (!quoted && (c == '*' || c == '?'))
                {
                    wild = true;
                    pattern.Append(c == '*' ? ".*" : ".");
                    continue;
                }
                text.Append(c);
                pattern.Append(Regex.Escape(c.ToString()));
            }
            wildcard = wild ? new Regex(pattern + "$", RegexOptions.Singleline | (ignoreCase ? RegexOptions.IgnoreCase : 0)) : null;
            return text.ToString();
        }

        int Compare(string value, string literal, string type)
        {
            bool ignoreCase;
            Regex wildcard;
            return Compare(value, Literal(literal, out ignoreCase, out wildcard), type, ignoreCase);
        }

        internal int Compare(string a, string b, string type, bool ignoreCase)
        {
            type = (type ?? "").ToLowerInvariant();
            decimal x, y;
            DateTime d, e;
            TimeSpan s, t;
            var inv = CultureInfo.InvariantCulture;
            if ((type == "" || type == "integer" || type == "decimal" || type == "biginteger")
                && decimal.TryParse(a, NumberStyles.Number, inv, out x) && decimal.TryParse(b, NumberStyles.Number, inv, out y))
                return x.CompareTo(y);
            if ((type == "date" || type == "datetime")
                && DateTime.TryParseExact(a, _DateFormats, inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)
                && DateTime.TryParseExact(b, _DateFormats, inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out e))
                return d.CompareTo(e);
            if (type == "time" && TimeSpan.TryParse(a, inv, out s) && TimeSpan.TryParse(b, inv, out t))
                return s.CompareTo(t);
            if (type == "boolean")
                return IsTrue(a).CompareTo(IsTrue(b));
            return string.Compare(a, b, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        static bool IsTrue(string s)
        {
            return new[] { "true", "yes", "1" }.Contains(s.ToLowerInvariant());
        }
    }

    static partial class Program
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace CodeunitNs = "urn:microsoft-dynamics-schemas/codeunit/AldeLinFunctions";
        static readonly XNamespace ConfigNs = "urn:microsoft-dynamics-nav/xmlports/AldeLinInitConfig";
        static readonly string[] Functions = { "InitializeConfiguration3", "InitializeConfiguration4", "GetSchemaID", "GetUserID", "GetLicenseInfo", "Logout", "CheckConfiguration", "GetLogoPicture", "GetMenuPicture", "GetFunctionPicture", "SaveUserKeySelection", "SaveFlowFilter", "CheckoutChangeLogItem", "RevertChangeLogItem" };
        static string Data;

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: mono ErpServer.exe <port> [datadir]");
                return;
            }
            Data = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("ErpServer (stand-in ERP server) listening on http://127.0.0.1:{0}/ with data {1}", args[0], Data);
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Handle(ctx);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("{0:HH:mm:ss.fff} {1} {2} failed: {3}", DateTime.Now, ctx.Request.HttpMethod, ctx.Request.RawUrl, ex.Message);
                    }
                });
            }
        }

        static string DataFile(params string[] parts)
        {
            return Path.Combine(Data, Path.Combine(parts));
        }

        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        static string Get(Dictionary<string, string> row, string column)
        {
            string value;
            return row.TryGetValue(column, out value) ? value : "";
        }

        static string Child(XElement parent, string name)
        {
            var element = parent.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            return element == null ? null : element.Value;
        }

        static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            string[] raw = req.RawUrl.Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string[] seg = raw.Select(Uri.UnescapeDataString).ToArray();
            var log = new StringBuilder(req.HttpMethod + " /" + string.Join("/", seg));
            int status = 200;
            string reply;
            try
            {
                var servers = Table.Load(DataFile("server.txt")).Rows;
                if (seg.Length < 3 || !Same(seg[1], "WS") || !servers.Any(s => Same(Get(s, "Instance"), seg[0])))
                    throw new Fault(404, "not found");
                string login;
                var user = Authenticate(req.Headers["Authorization"], out login);
                if (user == null)
                    throw new Fault(401, "no valid credentials" + (login == null ? "" : " for " + login));
                log.Insert(0, Get(user, "Domain") + "\\" + Get(user, "User") + " ");
                var server = servers.FirstOrDefault(s => Same(Get(s, "Instance"), seg[0]) && seg.Length == 5 && Same(Get(s, "Company"), seg[2]));
                if (seg.Length == 3 && Same(seg[2], "Services") && req.HttpMethod == "GET")
                    reply = Services("http://" + (req.Headers["Host"] ?? req.Url.Authority) + "/" + raw[0] + "/WS/", servers.Where(s => Same(Get(s, "Instance"), seg[0])));
                else if (seg.Length != 5 || !(Same(seg[3], "Codeunit") && (Same(seg[4], "AldeLinFunctions") || Same(seg[4], "AldeLinReport")) || Same(seg[3], "Page")))
                    throw new Fault(404, "not found");
                else if (server == null)
                    throw new Fault(500, "Company \"" + seg[2] + "\" does not exist (AldeLinFunctions).");
                else if (Same(seg[3], "Page") && !PageNames().Concat(new[] { ModificationPage }).Any(p => Same(p, seg[4])))
                    throw new Fault(404, "not found");
                else if (req.HttpMethod == "GET")
                    reply = Same(seg[3], "Page") ? Describe(seg[4], "page/" + seg[4].ToLowerInvariant(), new[] { "ReadMultiple", "Create", "Update", "Delete" }) : Describe("AldeLinFunctions", "codeunit/AldeLinFunctions", Functions);
                else
                {
                    XElement call;
                    try
                    {
                        call = XDocument.Parse(body).Root.Element(Soap + "Body").Elements().First();
                    }
                    catch (Exception)
                    {
                        throw new Fault(500, "The request is not a SOAP envelope.");
                    }
                    log.Append(" " + call.Name.LocalName);
                    XElement result;
                    if (Same(seg[3], "Codeunit"))
                        result = Same(seg[4], "AldeLinReport") ? Report(call.Name.LocalName, call, log) : Function(call.Name.LocalName, call, user, server);
                    else if (Same(seg[4], ModificationPage))
                        result = Modification(call, log, user);
                    else if (call.Name.LocalName == "GetRecIdFromKey" || call.Name.LocalName == "ReadByRecId")
                        result = RecordById(seg[4], call, log, user);
                    else if (call.Name.LocalName == "ReadMultiple")
                        result = ReadMultiple(seg[4], call, log, user);
                    else
                        result = PageFunction(seg[4], call, log, user) ?? DeviceCall(seg[4], call, log, user) ?? Edit(seg[4], call, log, user);
                    reply = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", result)).ToString(SaveOptions.DisableFormatting);
                }
            }
            catch (Exception ex)
            {
                var fault = ex as Fault;
                status = fault == null ? 500 : fault.Status;
                reply = status != 500 ? "" : new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                    new XElement(Soap + "Body", new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", ex.Message)))).ToString(SaveOptions.DisableFormatting);
                log.Append(" (" + ex.Message + ")");
            }
            Console.WriteLine("{0:HH:mm:ss.fff} {1} -> {2}", DateTime.Now, log, status);
            var res = ctx.Response;
            res.StatusCode = status;
            if (status == 401)
                res.AddHeader("WWW-Authenticate", "Basic realm=\"ErpServer\"");
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            res.ContentType = "text/xml; charset=utf-8";
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        // Basic credentials "[domain\]user:password", checked against users.txt (user and domain ignore case).
        static Dictionary<string, string> Authenticate(string header, out string login)
        {
            login = null;
            // Only Basic credentials are accepted, with the password compared as plain text
            // against users.txt. A real server set to Windows credentials challenges with
            // Negotiate or NTLM instead.
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            string text;
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return null;
            }
            int colon = text.IndexOf(':');
            if (colon < 0)
                return null;
            login = text.Substring(0, colon);
            string user = login, password = text.Substring(colon + 1), domain = "";
            int slash = user.IndexOf('\\');
            if (slash >= 0)
            {
                domain = user.Substring(0, slash);
                user = user.Substring(slash + 1);
            }
            return Table.Load(DataFile("users.txt")).Rows.FirstOrDefault(u => Same(Get(u, "User"), user) && Same(Get(u, "Domain"), domain) && Get(u, "Password") == password);
        }

        static string Services(string prefix, IEnumerable<Dictionary<string, string>> servers)
        {
            var refs = servers.Select(s => prefix + Uri.EscapeDataString(Get(s, "Company")) + "/Codeunit/AldeLinFunctions").Concat(PageNames().Select(p => prefix + "Page/" + p));
            return "<discovery xmlns=\"http://schemas.xmlsoap.org/disco/\">"
                + string.Concat(refs.Select(r => "<contractRef ref=\"" + SecurityElement.Escape(r) + "\" xmlns=\"http://schemas.xmlsoap.org/disco/scl/\" />"))
                + "</discovery>";
        }

        static string Describe(string service, string urn, IEnumerable<string> operations)
        {
            XNamespace wsdl = "http://schemas.xmlsoap.org/wsdl/";
            // The WSDL built here holds only a port type with bare operation names, with no types,
            // messages, bindings or service address. The WSDL a real SOAP service serves describes
            // all of these, so tools that build proxies from it find nothing usable here.
            return new XElement(wsdl + "definitions", new XAttribute("name", service), new XAttribute("targetNamespace", "urn:microsoft-dynamics-schemas/" + urn),
                new XElement(wsdl + "portType", new XAttribute("name", service + "_Port"), operations.Select(o => new XElement(wsdl + "operation", new XAttribute("name", o))))).ToString();
        }

        static XElement ConfigTemplate()
        {
            return XDocument.Load(DataFile("config.xml")).Root;
        }

        static string QueryId()
        {
            return (string)ConfigTemplate().Element(ConfigNs + "ConfigInfo").Element(ConfigNs + "ActQueryID");
        }

        static IEnumerable<string> SchemaPages()
        {
            return Directory.GetFiles(DataFile("schema"), "*.tsv").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal);
        }

        static List<Dictionary<string, string>> Schema(string page, string queryId)
        {
            return Table.Load(DataFile("schema", page + ".tsv")).Rows.Where(r => Get(r, "Query_ID") == queryId).OrderBy(r => Get(r, "Key"), StringComparer.Ordinal).ToList();
        }

        static IEnumerable<string> PageNames()
        {
            return SchemaPages().Concat(Schema("AldeLinPage", QueryId()).Select(p => Get(p, "Name")));
        }

        static Table TableOf(Dictionary<string, string> page)
        {
            string file = Directory.GetFiles(DataFile("tables"), Get(page, "Table_No") + "_*.tsv").FirstOrDefault();
            if (file == null)
                throw new Fault(500, "Table " + Get(page, "Table_No") + " of page " + Get(page, "Name") + " is not in the data.");
            return Table.Load(file);
        }

        static XElement Function(string name, XElement call, Dictionary<string, string> user, Dictionary<string, string> server)
        {
            XName result = CodeunitNs + (name + "_Result");
            Func<string, XElement> returnValue = v => new XElement(result, new XElement(CodeunitNs + "return_value", v));
            switch (name)
            {
                case "InitializeConfiguration3":
                case "InitializeConfiguration4":
                    StoreFlowFilters(user, Child(call, "_SaveFlowFilters"));
                    return new XElement(result, Configuration(user));
                case "GetSchemaID":
                    return returnValue(Get(server, "SchemaID"));
                case "GetUserID":
                    return returnValue(Get(user, "User").ToUpperInvariant());
                case "CheckConfiguration":
                    return returnValue(QueryId());
                case "GetLicenseInfo":
                    return new XElement(result, XDocument.Load(DataFile("license.xml")).Root);
                case "Logout":
                    return new XElement(result);
                case "GetLogoPicture":
                    return Picture(result, "Logo_" + Child(call, "size"));
                case "GetMenuPicture":
                    return Picture(result, "Menu_" + Child(call, "serviceName"));
                case "GetFunctionPicture":
                    return Picture(result, "Function_" + Child(call, "serviceName") + "_" + Child(call, "fieldName"));
            }
            return FindFunction(name, call, user) ?? AdminFunction(name, call, user) ?? throw new Fault(500, "Method " + name + " is invalid!");
        }

        // config.xml plus the server time, the user and one OfflinePages item per Offline/OfflineCard page of the current query.
        static XElement Configuration(Dictionary<string, string> user)
        {
            var config = ConfigTemplate();
            var info = config.Element(ConfigNs + "ConfigInfo");
            info.SetElementValue(ConfigNs + "ServerDateTime", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc));
            var userInfo = config.Element(ConfigNs + "UserInfo");
            userInfo.SetElementValue(ConfigNs + "UserID", Get(user, "User").ToUpperInvariant());
            userInfo.SetElementValue(ConfigNs + "FullName", Get(user, "FullName"));
            AddUserInfo(userInfo, user);
            var offlinePages = new XElement(ConfigNs + "OfflinePages");
            foreach (var page in Schema("AldeLinPage", (string)info.Element(ConfigNs + "ActQueryID")))
            {
                if (!OfflinePage(page))
                    continue;
                var table = TableOf(page);
                offlinePages.Add(new XElement(ConfigNs + "OfflinePage",
                    new XElement(ConfigNs + "PageName", Get(page, "Name")),
                    new XElement(ConfigNs + "LastModDateTime", XmlConvert.ToString(table.Modified, XmlDateTimeSerializationMode.Utc)),
                    new XElement(ConfigNs + "RecordCount", table.Rows.Count),
                    new XElement(ConfigNs + "PageLevelSync", Get(page, "Check_for_Synchronization") == "" ? "true" : "false")));
            }
            config.Elements(ConfigNs + "OfflinePages").Remove();
            config.Add(offlinePages);
            AddUserSettings(config, user);
            AddGeneralSetting(config, user);
            return config;
        }

        static XElement Picture(XName result, string name)
        {
            string file = Directory.Exists(DataFile("pictures")) ? Directory.GetFiles(DataFile("pictures"), name + ".*").FirstOrDefault() : null;
            if (file == null)
                throw new Fault(500, "There is no picture " + name + " in the data.");
            return new XElement(result, new XElement(CodeunitNs + "base64Result", Convert.ToBase64String(File.ReadAllBytes(file))));
        }

        // A record of a data page: its Key, then each field of the page (a FlowField calculated for the user, a missing number 0,
        // a missing boolean false).
        static List<KeyValuePair<string, string>> Record(Dictionary<string, string> page, List<Dictionary<string, string>> fields, Dictionary<string, string> row, Dictionary<string, string> user)
        {
            var record = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Key", Get(row, "Key")) };
            foreach (var field in fields)
            {
                string name = Get(field, "FieldName"), type = Get(field, "FieldType"), cell = Get(field, "FieldClass") == "FlowField" ? FlowField(page, name, row, user, fields) : Get(row, name);
                if (cell == "")
                    cell = new[] { "Integer", "Decimal", "BigInteger" }.Contains(type) ? "0" : type == "Boolean" ? "false" : null;
                if (cell != null)
                    record.Add(new KeyValuePair<string, string>(name, cell));
            }
            return record;
        }

        // A schema page serves its file; a data page projects its table onto its AldeLinField list (missing numbers 0, booleans false).
        static XElement ReadMultiple(string pageName, XElement call, StringBuilder log, Dictionary<string, string> user)
        {
            var records = new List<List<KeyValuePair<string, string>>>();
            var types = new Dictionary<string, string>();
            Dictionary<string, string> page = null;
            string schemaPage = SchemaPages().FirstOrDefault(p => Same(p, pageName));
            if (schemaPage != null)
            {
                var table = Table.Load(DataFile("schema", schemaPage + ".tsv"));
                pageName = schemaPage;
                foreach (var column in table.Head)
                    types[column] = null;
                foreach (var row in table.Rows)
                    records.Add(table.Head.Where(row.ContainsKey).Select(c => new KeyValuePair<string, string>(c, row[c])).ToList());
            }
            else
            {
                string queryId = QueryId();
                page = Schema("AldeLinPage", queryId).First(p => Same(Get(p, "Name"), pageName));
                pageName = Get(page, "Name");
                var fields = Schema("AldeLinField", queryId).Where(f => Get(f, "PageName") == pageName).ToList();
                foreach (var field in fields)
                    types[Get(field, "FieldName")] = Get(field, "FieldType");
                foreach (var row in RowsOf(page))
                    records.Add(Record(page, fields, row, user));
            }
            var filters = call.Elements().Where(e => e.Name.LocalName == "filter").Select(f => new[] { Child(f, "Field"), Child(f, "Criteria") ?? "" }).ToList();
            int size = int.Parse(Child(call, "setSize") ?? "0");
            string bookmark = Child(call, "bookmarkKey");
            log.AppendFormat(" filters=[{0}] setSize={1} bookmark={2}", string.Join("; ", filters.Select(f => f[0] + "=" + f[1])), size, bookmark ?? "-");
            foreach (var f in filters)
                if (f[0] == null || !types.ContainsKey(f[0]))
                    throw new Fault(500, "Field " + f[0] + " is not a field of page " + pageName + ".");
            var filter = NewFilter();
            Func<List<KeyValuePair<string, string>>, string, string> value = (r, n) => r.FirstOrDefault(kv => kv.Key == n).Value ?? "";
            var selected = After(UserOrder(page, user, records.Where(r => filters.All(f => filter.Match(value(r, f[0]), f[1], types[f[0]])))
                .OrderBy(r => RecordId(value(r, "Key")), StringComparer.Ordinal)), bookmark);
            if (size > 0)
                selected = selected.Take(size);
            XNamespace ns = "urn:microsoft-dynamics-schemas/page/" + pageName.ToLowerInvariant();
            var result = selected.Select(r => new XElement(ns + pageName, r.Select(kv => new XElement(ns + kv.Key, kv.Value)))).ToList();
            log.Append(": " + result.Count + " records");
            return new XElement(ns + "ReadMultiple_Result", new XElement(ns + "ReadMultiple_Result", result));
        }
    }
}
