// Stands in for the ERP server: the card actions. A page function (a field's Function_Name) sets fields of the record
// as functions.tsv says and returns its text; a Blob field's function keeps the field's file under blobs/; a report
// (codeunit AldeLinReport) is an HTML table of its page's table, filtered by the report's request fields.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ErpServer
{
    static partial class Program
    {
        static readonly XNamespace ReportNs = "urn:microsoft-dynamics-schemas/codeunit/AldeLinReport";

        static bool IsReport(Dictionary<string, string> page)
        {
            return Same(Get(page, "Page_Type"), "Report");
        }

        // A report page's one record is its request page: the report's filter fields, empty.
        static List<Dictionary<string, string>> RowsOf(Dictionary<string, string> page)
        {
            return IsReport(page) ? new List<Dictionary<string, string>> { new Dictionary<string, string> { { "Key", Get(page, "Name") } } } : TableOf(page).Rows;
        }

        // Null when the method is no function of a field of the page.
        static XElement PageFunction(string pageName, XElement call, StringBuilder log, Dictionary<string, string> user)
        {
            string name = call.Name.LocalName, queryId = QueryId(), key = Child(call, "key") ?? "";
            var page = Schema("AldeLinPage", queryId).FirstOrDefault(p => Same(Get(p, "Name"), pageName));
            var field = page == null ? null : Schema("AldeLinField", queryId).FirstOrDefault(f => Get(f, "PageName") == Get(page, "Name") && Get(f, "Function_Name") == name);
            if (field == null)
                return null;
            XNamespace ns = call.Name.Namespace;
            XName result = ns + (name + "_Result");
            if (!TableOf(page).Rows.Any(r => RecordId(Get(r, "Key")) == RecordId(key)))
                throw new Fault(500, "The " + Get(page, "LocalizedName") + " " + RecordId(key) + " does not exist.");
            if (Get(field, "FieldType") == "Blob")
                return BlobFunction(page, Get(field, "FieldName"), RecordId(key), call, result, log);
            var function = Table.Load(DataFile("functions.tsv")).Rows.FirstOrDefault(f => Get(f, "Page") == Get(page, "Name") && Get(f, "Function") == name);
            if (function == null)
                throw new Fault(500, "Method " + name + " is invalid!");
            var update = new XElement(ns + Get(page, "Name"), new XElement(ns + "Key", key));
            foreach (var set in Get(function, "Set").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                update.Add(new XElement(ns + set.Split('=')[0], set.Substring(set.IndexOf('=') + 1)));
            Edit(Get(page, "Name"), new XElement(ns + "Update", update), log, user);
            var row = TableOf(page).Rows.First(r => RecordId(Get(r, "Key")) == RecordId(key));
            return new XElement(result, new XElement(ns + "return_value", Regex.Replace(Get(function, "Return"), @"\{(\w+)\}", m => Get(row, m.Groups[1].Value))));
        }

        // action IMP keeps the sent file (base64Result, fileName) as the field's one file (blobs/<record id>_<field>/, ';'
        // and ',' of the id as '_'), EXP returns it, DEL removes it; a <Field>_Size column of the table gets its size.
        static XElement BlobFunction(Dictionary<string, string> page, string field, string recordId, XElement call, XName result, StringBuilder log)
        {
            string folder = DataFile("blobs", recordId.Replace(';', '_').Replace(',', '_') + "_" + field);
            string action = Child(call, "action"), name = Path.GetFileName(Child(call, "fileName") ?? "");
            var file = Directory.Exists(folder) ? Directory.GetFiles(folder).FirstOrDefault() : null;
            log.Append(" " + action + " " + (action == "IMP" ? name : file == null ? "-" : Path.GetFileName(file)));
            if (action == "DEL" || action == "IMP")
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                var bytes = Convert.FromBase64String(action == "IMP" ? Child(call, "base64Result") ?? "" : "");
                if (action == "IMP")
                    File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(folder).FullName, name == "" ? field : name), bytes);
                lock (Writing)
                {
                    var table = TableOf(page);
                    if (table.Head.Contains(field + "_Size"))
                    {
                        table.Rows.First(r => RecordId(Get(r, "Key")) == recordId)[field + "_Size"] = bytes.Length.ToString();
                        Save(table);
                    }
                }
                return new XElement(result);
            }
            if (action != "EXP")
                throw new Fault(500, "The action " + action + " is invalid.");
            if (file == null)
                throw new Fault(500, "There is no file to export.");
            return new XElement(result, new XElement(result.Namespace + "base64Result", Convert.ToBase64String(File.ReadAllBytes(file))),
                new XElement(result.Namespace + "fileName", Path.GetFileName(file)));
        }

        // Each child of the call but base64Result and fileName is a report field's filter on the report page's table.
        static XElement Report(string name, XElement call, StringBuilder log)
        {
            string queryId = QueryId();
            var page = Schema("AldeLinPage", queryId).FirstOrDefault(p => Get(p, "Name") == name && IsReport(p));
            if (page == null)
                throw new Fault(500, "Report " + name + " is not in the data.");
            var types = Schema("AldeLinField", queryId).Where(f => Get(f, "PageName") == name).ToDictionary(f => Get(f, "FieldName"), f => Get(f, "FieldType"));
            var filters = call.Elements().Where(e => e.Name.LocalName != "base64Result" && e.Name.LocalName != "fileName" && e.Value != "").ToList();
            foreach (var f in filters.Where(f => !types.ContainsKey(f.Name.LocalName)))
                throw new Fault(500, "Field " + f.Name.LocalName + " is not a field of report " + name + ".");
            var filter = NewFilter();
            var table = TableOf(page);
            var rows = table.Rows.Where(r => filters.All(f => filter.Match(Get(r, f.Name.LocalName), f.Value, types[f.Name.LocalName]))).ToList();
            var columns = table.Head.Where(c => c != "Key").ToList();
            var html = new XElement("html", new XElement("body", new XElement("h1", Get(page, "LocalizedName")),
                new XElement("p", string.Join(", ", filters.Select(f => f.Name.LocalName + ": " + f.Value))),
                new XElement("table", new XElement("tr", columns.Select(c => new XElement("th", c))),
                    rows.Select(r => new XElement("tr", columns.Select(c => new XElement("td", Get(r, c))))))));
            log.AppendFormat(" filters=[{0}]: {1} records", string.Join("; ", filters.Select(f => f.Name.LocalName + "=" + f.Value)), rows.Count);
            return new XElement(ReportNs + (name + "_Result"), new XElement(ReportNs + "base64Result", Convert.ToBase64String(Encoding.UTF8.GetBytes(html.ToString()))),
                new XElement(ReportNs + "fileName", name + ".html"));
        }
    }
}
