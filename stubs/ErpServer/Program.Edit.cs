// Stands in for the ERP server: the page calls that write a data page's table file (Create, Update, Delete).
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
        static readonly object Writing = new object();

        // A written record's key is "<n>;<id><m>;<version>;" (n and m count the characters of id and version), so that the
        // client finds the record id in it; a key without that form is all id, of version 0.
        static string RecordId(string key)
        {
            int separator = key.IndexOf(';'), length;
            return separator > 0 && int.TryParse(key.Substring(0, separator), out length) && separator + 1 + length < key.Length
                ? key.Substring(separator + 1, length) : key;
        }

        static string VersionedKey(string id, int version)
        {
            return id.Length + ";" + id + version.ToString().Length + ";" + version + ";";
        }

        // Create takes <Page> with field values; Update takes <Page> with Key and the changed values; Delete takes Key.
        // Each gives the record as it is then (Delete: true); a record is found by its id, and a key of an older version is refused.
        static XElement Edit(string pageName, XElement call, StringBuilder log, Dictionary<string, string> user)
        {
            string method = call.Name.LocalName, queryId = QueryId();
            var page = Schema("AldeLinPage", queryId).FirstOrDefault(p => Same(Get(p, "Name"), pageName));
            if (page == null || !new[] { "Create", "Update", "Delete" }.Contains(method))
                throw new Fault(500, "Method " + method + " is invalid!");
            pageName = Get(page, "Name");
            var fields = Schema("AldeLinField", queryId).Where(f => Get(f, "PageName") == pageName).ToList();
            XNamespace ns = "urn:microsoft-dynamics-schemas/page/" + pageName.ToLowerInvariant();
            var values = (method == "Delete" ? call : call.Elements().First()).Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
            lock (Writing)
            {
                var table = TableOf(page);
                string tableName = Path.GetFileNameWithoutExtension(table.FileName).Split('_').Last(), key = Get(values, "Key");
                var row = method == "Create" ? new Dictionary<string, string>() : table.Rows.FirstOrDefault(r => RecordId(Get(r, "Key")) == RecordId(key));
                if (row == null)
                    throw new Fault(500, "The " + tableName + " " + RecordId(key) + " does not exist.");
                if (method != "Create" && Get(row, "Key") != key)
                    throw new Fault(500, "Other user has modified " + tableName + " " + RecordId(key) + " since it was read.");
                if (method == "Delete")
                    table.Rows.Remove(row);
                else
                {
                    foreach (var value in values.Where(v => v.Key != "Key"))
                    {
                        if (!fields.Any(f => Get(f, "FieldName") == value.Key) || !table.Head.Contains(value.Key))
                            throw new Fault(500, "Field " + value.Key + " is not a field of page " + pageName + ".");
                        row[value.Key] = value.Value;
                    }
                    string id = Get(page, "Table_No") + ";" + string.Join(",", fields.Where(f => Get(f, "Key_Field") == "true").Select(f => Get(row, Get(f, "FieldName"))));
                    if (table.Rows.Any(r => r != row && RecordId(Get(r, "Key")) == id))
                        throw new Fault(500, "The " + tableName + " " + id + " already exists.");
                    int version;
                    // The version stands before the key's last ';'.
                    int.TryParse(key.Split(';').Reverse().Skip(1).FirstOrDefault(), out version);
                    row["Key"] = VersionedKey(id, RecordId(key) == key ? 1 : version + 1);
                    if (method == "Create")
                        table.Rows.Add(row);
                }
                Save(table);
                log.Append(" " + (key == "" ? "new" : key) + " -> " + (method == "Delete" ? "deleted" : Get(row, "Key")));
                if (method == "Delete")
                    return new XElement(ns + "Delete_Result", new XElement(ns + "Delete_Result", true));
                return new XElement(ns + (method + "_Result"), new XElement(ns + pageName, Record(page, fields, row, user).Select(kv => new XElement(ns + kv.Key, kv.Value))));
            }
        }
    }
}
