// Stands in for the ERP server: offline administration, for a user whose configuration has
// GeneralSetting/OfflineAdminEnabled (users.txt column OfflineAdmin). The client uploads its offline changes
// (page AldeLinOfflineModification, CreateMultiple) into offlinemodifications.tsv, and the server, as the administrator
// would, applies each change to its page's table at once: the change is then SynchronizedServer with the record's key,
// or SynchErrorServer (SynchWarningServer when another user modified the record) with the fault. The client reads the
// statuses back (ReadMultiple), reports its own sync of a change (Update), checks changes out while it syncs them
// (CheckoutChangeLogItem) and dismisses them (RevertChangeLogItem).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace ErpServer
{
    static partial class Program
    {
        const string ModificationPage = "AldeLinOfflineModification", ModificationLine = "Offline_Modification_Line", Modifications = "offlinemodifications.tsv";
        static readonly XNamespace ModificationNs = "urn:microsoft-dynamics-schemas/page/aldelinofflinemodification";
        static readonly string[] LineColumns = { "Field_Name", "Original_Value", "Original_Visible_Value", "New_Value", "New_Visible_Value" };
        static readonly object Modifying = new object();

        static void AddGeneralSetting(XElement config, Dictionary<string, string> user)
        {
            if (Get(user, "OfflineAdmin") == "true")
                config.Add(new XElement(ConfigNs + "GeneralSetting", new XElement(ConfigNs + "OfflineAdminEnabled", "true")));
        }

        static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>The columns of a change that the client reads and writes (those of offlinemodifications.tsv but the server's own and the lines').</summary>
        static string[] HeaderColumns()
        {
            return Table.Load(DataFile(Modifications)).Head.Where(c => c != "User" && c != "Entry_No" && c != "Line_No" && !LineColumns.Contains(c)).ToArray();
        }

        /// <summary>The page calls on AldeLinOfflineModification: CreateMultiple, ReadMultiple and Update of the user's changes.</summary>
        static XElement Modification(XElement call, StringBuilder log, Dictionary<string, string> user)
        {
            string method = call.Name.LocalName;
            lock (Modifying)
            {
                var rows = UserRows(Modifications, user);
                var columns = HeaderColumns();
                XElement result;
                if (method == "CreateMultiple")
                {
                    int entryNo = Table.Load(DataFile(Modifications)).Rows.Select(r => int.Parse(Get(r, "Entry_No"))).DefaultIfEmpty(0).Max();
                    var created = new List<XElement>();
                    foreach (var element in call.Elements().First().Elements())
                    {
                        var header = Row("Entry_No", (++entryNo).ToString(), "Line_No", "0", "Last_Modified_DateTime", Now());
                        SetColumns(header, element, columns);
                        var lines = Lines(element).Select((source, i) =>
                        {
                            var line = Row("Entry_No", header["Entry_No"], "Line_No", (i + 1).ToString());
                            SetColumns(line, source, LineColumns);
                            return line;
                        }).ToList();
                        Apply(header, lines, rows, log, user);
                        rows.Add(header);
                        rows.AddRange(lines);
                        created.Add(Record(header, rows, columns));
                    }
                    result = new XElement(ModificationNs + "CreateMultiple_Result", new XElement(ModificationNs + (ModificationPage + "_List"), created));
                }
                else if (method == "Update")
                {
                    var element = call.Elements().First();
                    var header = rows.FirstOrDefault(r => Get(r, "Line_No") == "0" && Get(r, "Entry_No") == Child(element, "Key"));
                    if (header == null)
                        throw new Fault(500, "The offline modification " + Child(element, "Key") + " does not exist.");
                    SetColumns(header, element, columns);
                    header["Last_Modified_DateTime"] = Now();
                    foreach (var source in Lines(element))
                    {
                        var line = rows.FirstOrDefault(r => Get(r, "Entry_No") + ";" + Get(r, "Line_No") == Child(source, "Key"));
                        if (line == null)
                            rows.Add(line = Row("Entry_No", header["Entry_No"], "Line_No", (rows.Where(r => Get(r, "Entry_No") == header["Entry_No"]).Max(r => int.Parse(Get(r, "Line_No"))) + 1).ToString()));
                        SetColumns(line, source, LineColumns);
                    }
                    log.Append(" " + header["Entry_No"] + " -> " + Get(header, "Status"));
                    result = new XElement(ModificationNs + "Update_Result", Record(header, rows, columns));
                }
                else if (method == "ReadMultiple")
                    return ReadModifications(call, log, rows, columns);
                else
                    throw new Fault(500, "Method " + method + " is invalid!");
                Store(Modifications, user, r => true, rows);
                return result;
            }
        }

        static IEnumerable<XElement> Lines(XElement element)
        {
            var lines = element.Elements().FirstOrDefault(e => e.Name.LocalName == ModificationLine);
            return lines == null ? new XElement[0] : lines.Elements().Where(e => e.Name.LocalName == ModificationLine);
        }

        static void SetColumns(Dictionary<string, string> row, XElement source, string[] columns)
        {
            foreach (var value in source.Elements().Where(e => e.Name.LocalName != "Key" && e.Name.LocalName != ModificationLine))
            {
                if (!columns.Contains(value.Name.LocalName))
                    throw new Fault(500, "Field " + value.Name.LocalName + " is not a field of page " + ModificationPage + ".");
                row[value.Name.LocalName] = value.Value;
            }
        }

        /// <summary>Applies an uploaded creation, update or deletion to its page's table (page Create, Update, Delete) and sets its status;
        /// other changes are left for an administrator. A change without WS_Key (of a record created offline) takes the key of the
        /// device's last earlier change of the same record that has one.</summary>
        static void Apply(Dictionary<string, string> header, List<Dictionary<string, string>> lines, List<Dictionary<string, string>> rows, StringBuilder log, Dictionary<string, string> user)
        {
            string operation = Get(header, "Operation"), page = Get(header, "Service_Name"), method = operation == "Creation" ? "Create" : operation == "Update" ? "Update" : "Delete";
            if (!new[] { "Creation", "Update", "Deletion" }.Contains(operation))
                return;
            if (Get(header, "WS_Key") == "" && method != "Create")
                header["WS_Key"] = rows.Where(r => Get(r, "Line_No") == "0" && Get(r, "WS_Key") != "" && new[] { "Device_ID", "Service_Name", "Offline_ID" }.All(c => Get(r, c) == Get(header, c)))
                    .Select(r => r["WS_Key"]).LastOrDefault() ?? "";
            var values = lines.Select(l => new XElement(Get(l, "Field_Name"), Get(l, "New_Value")));
            var call = method == "Delete" ? new XElement(method, new XElement("Key", Get(header, "WS_Key")))
                : new XElement(method, new XElement(page, method == "Update" ? new XElement("Key", Get(header, "WS_Key")) : null, values));
            try
            {
                var result = Edit(page, call, log, user);
                header["Status"] = "SynchronizedServer";
                header["Error_Type"] = "NoError";
                header["Error_Message"] = "";
                if (method != "Delete")
                    header["WS_Key"] = Child(result.Elements().First(), "Key");
            }
            catch (Fault fault)
            {
                bool modified = fault.Message.Contains("Other user has modified");
                header["Status"] = modified ? "SynchWarningServer" : "SynchErrorServer";
                header["Error_Type"] = modified ? "OtherUserHasModified" : fault.Message.Contains("does not exist.") ? "Deleted" : "NotSpecified";
                header["Error_Message"] = fault.Message;
            }
            log.Append(" " + operation + " " + page + " -> " + header["Status"]);
        }

        /// <summary>A change with its lines as a record of the page: Key (its Entry_No), its columns, Created_DateTime2 (= Created_DateTime)
        /// and its lines, each with its Key (Entry_No;Line_No).</summary>
        static XElement Record(Dictionary<string, string> header, List<Dictionary<string, string>> rows, string[] columns)
        {
            XNamespace ns = ModificationNs;
            var lines = rows.Where(r => Get(r, "Entry_No") == header["Entry_No"] && Get(r, "Line_No") != "0");
            return new XElement(ns + ModificationPage, new XElement(ns + "Key", header["Entry_No"]),
                new[] { "Line_No" }.Concat(columns).Where(c => Get(header, c) != "").Select(c => new XElement(ns + c, header[c])),
                new XElement(ns + "Created_DateTime2", Get(header, "Created_DateTime")),
                new XElement(ns + ModificationLine, lines.Select(l => new XElement(ns + ModificationLine, new XElement(ns + "Key", l["Entry_No"] + ";" + l["Line_No"]),
                    LineColumns.Select(c => new XElement(ns + c, Get(l, c)))))));
        }

        /// <summary>The user's changes that match the filters (on their columns or Created_DateTime2), by Entry_No, after the bookmark.</summary>
        static XElement ReadModifications(XElement call, StringBuilder log, List<Dictionary<string, string>> rows, string[] columns)
        {
            var filters = call.Elements().Where(e => e.Name.LocalName == "filter").Select(f => new[] { Child(f, "Field"), Child(f, "Criteria") ?? "" }).ToList();
            int size = int.Parse(Child(call, "setSize") ?? "0");
            string bookmark = Child(call, "bookmarkKey");
            log.AppendFormat(" filters=[{0}] setSize={1} bookmark={2}", string.Join("; ", filters.Select(f => f[0] + "=" + f[1])), size, bookmark ?? "-");
            foreach (var f in filters)
                if (!columns.Concat(new[] { "Line_No", "Created_DateTime2" }).Contains(f[0]))
                    throw new Fault(500, "Field " + f[0] + " is not a field of page " + ModificationPage + ".");
            var filter = NewFilter();
            var selected = rows.Where(r => Get(r, "Line_No") == "0" && filters.All(f => filter.Match(Get(r, f[0] == "Created_DateTime2" ? "Created_DateTime" : f[0]), f[1], f[0].Contains("DateTime") ? "datetime" : "")))
                .OrderBy(r => int.Parse(r["Entry_No"])).SkipWhile(r => bookmark != null && int.Parse(r["Entry_No"]) <= int.Parse(bookmark));
            if (size > 0)
                selected = selected.Take(size);
            var result = selected.Select(r => Record(r, rows, columns)).ToList();
            log.Append(": " + result.Count + " records");
            return new XElement(ModificationNs + "ReadMultiple_Result", new XElement(ModificationNs + "ReadMultiple_Result", result));
        }

        /// <summary>Page GetRecIdFromKey gives the record id in a key of any version; ReadByRecId gives the record of an id as it is now.</summary>
        static XElement RecordById(string pageName, XElement call, StringBuilder log, Dictionary<string, string> user)
        {
            string method = call.Name.LocalName, queryId = QueryId();
            var page = Schema("AldeLinPage", queryId).FirstOrDefault(p => Same(Get(p, "Name"), pageName));
            if (page == null)
                throw new Fault(500, "Method " + method + " is invalid!");
            pageName = Get(page, "Name");
            XNamespace ns = "urn:microsoft-dynamics-schemas/page/" + pageName.ToLowerInvariant();
            if (method == "GetRecIdFromKey")
                return new XElement(ns + "GetRecIdFromKey_Result", new XElement(ns + "return_value", RecordId(Child(call, "Key") ?? "")));
            var table = TableOf(page);
            string id = Child(call, "recId"), name = Path.GetFileNameWithoutExtension(table.FileName);
            var row = table.Rows.FirstOrDefault(r => RecordId(Get(r, "Key")) == id);
            if (row == null)
                throw new Fault(500, "The " + name.Substring(name.IndexOf('_') + 1) + " " + id + " does not exist.");
            log.Append(" " + id + " -> " + row["Key"]);
            var fields = Schema("AldeLinField", queryId).Where(f => Get(f, "PageName") == pageName).ToList();
            return new XElement(ns + "ReadByRecId_Result", new XElement(ns + pageName, Record(page, fields, row, user).Select(kv => new XElement(ns + kv.Key, kv.Value))));
        }

        /// <summary>CheckoutChangeLogItem marks the device's change checkOut... as checked out and checkIn... as checked in (an id 0 is none);
        /// RevertChangeLogItem dismisses the device's change (with revertRelated or a creation, every open change of its record too;
        /// changeLogId 0: every open change of the device); a synchronized change can't be dismissed.</summary>
        static XElement AdminFunction(string name, XElement call, Dictionary<string, string> user)
        {
            if (name != "CheckoutChangeLogItem" && name != "RevertChangeLogItem")
                return null;
            lock (Modifying)
            {
                var rows = UserRows(Modifications, user);
                string device = Child(call, "deviceId");
                Func<string, string, Dictionary<string, string>> change = (id, created) => id == "0" ? null
                    : rows.FirstOrDefault(r => Get(r, "Line_No") == "0" && Get(r, "Device_ID") == device && Get(r, "Entry_ID") == id && Get(r, "Created_DateTime") == created)
                        ?? throw new Fault(500, "The offline modification " + id + " of device " + device + " does not exist.");
                var changed = new List<Dictionary<string, string>>();
                if (name == "CheckoutChangeLogItem")
                {
                    var checkOut = change(Child(call, "checkOutChangeLogId"), Child(call, "checkOutCreatedDateTime"));
                    var checkIn = change(Child(call, "checkInChangeLogId"), Child(call, "checkInCreatedDateTime"));
                    if (checkIn != null)
                        changed.Add(checkIn);
                    if (checkOut != null)
                        changed.Add(checkOut);
                    foreach (var row in changed)
                        row["Checked_Out"] = row == checkOut ? "true" : "";
                }
                else
                {
                    Func<Dictionary<string, string>, bool> open = r => Get(r, "Line_No") == "0" && Get(r, "Device_ID") == device
                        && new[] { "NotSynchronizedServer", "SynchErrorServer", "SynchWarningServer" }.Contains(Get(r, "Status"));
                    var reverted = change(Child(call, "changeLogId"), Child(call, "createdDateTime"));
                    if (reverted != null && Get(reverted, "Status") == "SynchronizedServer")
                        throw new Fault(500, "The offline modification " + Get(reverted, "Entry_ID") + " of device " + device + " is synchronized already.");
                    changed.AddRange(rows.Where(r => reverted == null ? open(r) : r == reverted || (Child(call, "revertRelated") == "true" || Get(reverted, "Operation") == "Creation")
                        && open(r) && Get(r, "Service_Name") == Get(reverted, "Service_Name") && Get(r, "Offline_ID") == Get(reverted, "Offline_ID")));
                    foreach (var row in changed)
                        row["Status"] = "SynchDismissedServer";
                }
                foreach (var row in changed)
                    row["Last_Modified_DateTime"] = Now();
                Store(Modifications, user, r => true, rows);
            }
            return new XElement(CodeunitNs + (name + "_Result"));
        }
    }
}
