// Stands in for the ERP server: what the card's device actions need of it beside the blob functions (Program.Actions.cs).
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
        /// <summary>A CreateMultiple on a page served from a file; null for any other page call.</summary>
        static XElement DeviceCall(string pageName, XElement call, StringBuilder log, Dictionary<string, string> user)
        {
            XNamespace ns = "urn:microsoft-dynamics-schemas/page/" + pageName.ToLowerInvariant();
            string filePage = SchemaPages().FirstOrDefault(p => Same(p, pageName));
            return call.Name.LocalName == "CreateMultiple" && filePage != null ? CreateMultiple(filePage, call, log, user, ns) : null;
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
