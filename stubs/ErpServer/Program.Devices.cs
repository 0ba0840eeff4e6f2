// Stands in for the ERP server: what the card's device actions need of it. A data page's blob function (a Blob field's
// Function_Name, action IMP/EXP/DEL) keeps the field's file in blobs/ and its size in the table's <Field>_Size column,
// and the synchronization then reads the record again (GetRecIdFromKey, ReadByRecId);
// CreateMultiple on a page served from a file (AldeLinCoordinate: the GPS positions) adds its records to that file;
// each user's user info (userinfo.tsv, e.g. GPSTrackingEnabled) goes into the configuration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace ErpServer
{
    static partial class Program
    {
        /// <summary>A page call that is a blob function, a CreateMultiple, or (after a blob's upload) GetRecIdFromKey and ReadByRecId,
        /// which find a record by the record id of its key; null for any other.</summary>
        static XElement DeviceCall(string pageName, XElement call, StringBuilder log, Dictionary<string, string> user)
        {
            string method = call.Name.LocalName;
            XNamespace ns = "urn:microsoft-dynamics-schemas/page/" + pageName.ToLowerInvariant();
            string filePage = SchemaPages().FirstOrDefault(p => Same(p, pageName));
            if (method == "CreateMultiple" && filePage != null)
                return CreateMultiple(filePage, call, log, user, ns);
            var page = Schema("AldeLinPage", QueryId()).FirstOrDefault(p => Same(Get(p, "Name"), pageName));
            var fields = page == null ? null : Schema("AldeLinField", QueryId()).Where(f => Get(f, "PageName") == Get(page, "Name")).ToList();
            var field = fields == null ? null : fields.FirstOrDefault(f => Get(f, "FieldType") == "Blob" && Get(f, "Function_Name") == method);
            if (field == null && (page == null || method != "GetRecIdFromKey" && method != "ReadByRecId"))
                return null;
            string key = Child(call, method == "ReadByRecId" ? "recId" : method == "GetRecIdFromKey" ? "Key" : "key") ?? "";
            lock (Writing)
            {
                var table = TableOf(page);
                var row = table.Rows.FirstOrDefault(r => RecordId(Get(r, "Key")) == RecordId(key));
                if (row == null)
                    throw new Fault(500, "The " + Path.GetFileNameWithoutExtension(table.FileName).Split('_').Last() + " " + RecordId(key) + " does not exist.");
                if (method == "GetRecIdFromKey")
                    return new XElement(ns + "GetRecIdFromKey_Result", new XElement(ns + "return_value", RecordId(key)));
                if (method == "ReadByRecId")
                    return new XElement(ns + "ReadByRecId_Result", new XElement(ns + Get(page, "Name"), Record(page, fields, row, user).Select(kv => new XElement(ns + kv.Key, kv.Value))));
                string name = Get(field, "FieldName"), action = Child(call, "action");
                string folder = DataFile("blobs", RecordId(key).Replace(';', '_').Replace(',', '_') + "_" + name);
                string file = Directory.Exists(folder) ? Directory.GetFiles(folder).FirstOrDefault() : null;
                log.Append(" " + action + " " + name + " of " + RecordId(key));
                if (action == "EXP")
                {
                    if (file == null)
                        throw new Fault(500, "The " + name + " of " + RecordId(key) + " is empty.");
                    return new XElement(ns + (method + "_Result"), new XElement(ns + "base64Result", Convert.ToBase64String(File.ReadAllBytes(file))),
                        new XElement(ns + "fileName", Path.GetFileName(file)));
                }
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                long size = 0;
                if (action == "IMP")
                {
                    var bytes = Convert.FromBase64String(Child(call, "base64Result") ?? "");
                    string given = Path.GetFileName(Child(call, "fileName") ?? "");
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(Path.Combine(folder, given == "" ? name : given), bytes);
                    size = bytes.Length;
                }
                if (table.Head.Contains(name + "_Size"))
                {
                    row[name + "_Size"] = size.ToString();
                    Save(table);
                }
                return new XElement(ns + (method + "_Result"));
            }
        }

        /// <summary>Adds each record of the call's list (the file's columns of it, the user, a new Key) to the page's file.</summary>
        static XElement CreateMultiple(string filePage, XElement call, StringBuilder log, Dictionary<string, string> user, XNamespace ns)
        {
            lock (Writing)
            {
                var table = Table.Load(DataFile("schema", filePage + ".tsv"));
                var records = call.Elements().First().Elements().ToList();
                foreach (var record in records)
                {
                    var row = record.Elements().Where(e => table.Head.Contains(e.Name.LocalName)).ToDictionary(e => e.Name.LocalName, e => e.Value);
                    row["User"] = Get(user, "User");
                    row["Key"] = filePage + ";" + (table.Rows.Count + 1);
                    table.Rows.Add(row);
                    record.AddFirst(new XElement(record.Name.Namespace + "Key", row["Key"]));
                }
                Save(table);
                log.Append(": " + records.Count + " records added");
                return new XElement(ns + "CreateMultiple_Result", new XElement(ns + (filePage + "_List"), records));
            }
        }

        /// <summary>Writes a table file again: its comment lines, its columns and its rows.</summary>
        static void Save(Table table)
        {
            var lines = File.ReadAllLines(table.FileName).Where(l => l.StartsWith("#")).Concat(new[] { string.Join("\t", table.Head) })
                .Concat(table.Rows.Select(r => string.Join("\t", table.Head.Select(c => Get(r, c)))));
            File.WriteAllLines(table.FileName, lines);
        }

        static void AddUserInfo(XElement userInfo, Dictionary<string, string> user)
        {
            foreach (var info in UserRows("userinfo.tsv", user))
                userInfo.SetElementValue(ConfigNs + Get(info, "Name"), Get(info, "Value"));
        }
    }
}
