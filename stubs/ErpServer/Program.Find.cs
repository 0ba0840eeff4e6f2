// Stands in for the ERP server: what the list jobs that find records need of it. It keeps each user's sort key
// (SaveUserKeySelection) and flow filters (SaveFlowFilter, InitializeConfiguration's _SaveFlowFilters) in the data
// folder, returns them in the configuration, sorts an online page's ReadMultiple by the user's key and calculates
// FlowFields.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace ErpServer
{
    static partial class Program
    {
        static readonly object StateLock = new object();

        static XElement FindFunction(string name, XElement call, Dictionary<string, string> user)
        {
            if (name == "SaveUserKeySelection")
            {
                string pageNo = Child(call, "page_No"), keyNo = Child(call, "key_No");
                var page = Schema("AldeLinPage", QueryId()).FirstOrDefault(p => Get(p, "Object_ID") == pageNo);
                if (page == null || KeyFields(page, keyNo) == null)
                    throw new Fault(500, "Page " + pageNo + " has no key " + keyNo + ".");
                Store("userkeys.tsv", user, r => Get(r, "PageNo") == pageNo,
                    new[] { Row("PageNo", pageNo, "KeyNo", keyNo, "Ascending", Child(call, "ascending") == "1" ? "true" : "false") });
            }
            else if (name == "SaveFlowFilter")
            {
                string page = Child(call, "pageName"), field = Child(call, "fieldName"), text = Child(call, "filterText") ?? "";
                if (!Schema("AldeLinField", QueryId()).Any(f => Get(f, "PageName") == page && Get(f, "FieldName") == field && Get(f, "FieldClass") == "FlowFilter"))
                    throw new Fault(500, "Field " + field + " is no flow filter of page " + page + ".");
                Store("userflowfilters.tsv", user, r => Get(r, "PageName") == page && Get(r, "FieldName") == field,
                    text == "" ? new Dictionary<string, string>[0] : new[] { Row("PageName", page, "FieldName", field, "FilterText", text) });
            }
            else
                return null;
            return new XElement(CodeunitNs + (name + "_Result"));
        }

        static Dictionary<string, string> Row(params string[] columnsAndValues)
        {
            var row = new Dictionary<string, string>();
            for (int i = 0; i < columnsAndValues.Length; i += 2)
                row[columnsAndValues[i]] = columnsAndValues[i + 1];
            return row;
        }

        static List<Dictionary<string, string>> UserRows(string file, Dictionary<string, string> user)
        {
            lock (StateLock)
                return Table.Load(DataFile(file)).Rows.Where(r => Same(Get(r, "User"), Get(user, "User"))).ToList();
        }

        /// <summary>Replaces the user's rows of a state file that replaced selects with the given rows, and writes the file again.</summary>
        static void Store(string file, Dictionary<string, string> user, Func<Dictionary<string, string>, bool> replaced, IEnumerable<Dictionary<string, string>> rows)
        {
            var added = rows.ToList();
            foreach (var row in added)
                row["User"] = Get(user, "User");
            lock (StateLock)
            {
                var table = Table.Load(DataFile(file));
                table.Rows = table.Rows.Where(r => !Same(Get(r, "User"), Get(user, "User")) || !replaced(r)).Concat(added).ToList();
                Save(table);
            }
        }

        /// <summary>The flow filters a client changed offline ("page\tfield\treal\tvisible" lines): each page's set replaces the stored one.</summary>
        static void StoreFlowFilters(Dictionary<string, string> user, string lines)
        {
            foreach (var page in (lines ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).GroupBy(l => l[0]))
                Store("userflowfilters.tsv", user, r => Get(r, "PageName") == page.Key,
                    page.Where(l => l.Length > 2 && l[2] != "").Select(l => Row("PageName", l[0], "FieldName", l[1], "FilterText", l[2])));
        }

        /// <summary>The user's KeySelections and FlowFilters in the configuration.</summary>
        static void AddUserSettings(XElement config, Dictionary<string, string> user)
        {
            config.Elements(ConfigNs + "KeySelections").Remove();
            config.Add(new XElement(ConfigNs + "KeySelections", UserRows("userkeys.tsv", user).Select(r => new XElement(ConfigNs + "KeySelection",
                new XElement(ConfigNs + "PageNo", Get(r, "PageNo")), new XElement(ConfigNs + "KeyNo", Get(r, "KeyNo")), new XElement(ConfigNs + "Ascending", Get(r, "Ascending"))))));
            config.Add(new XElement(ConfigNs + "FlowFilters", UserRows("userflowfilters.tsv", user).Select(r => new XElement(ConfigNs + "FlowFilter",
                new XElement(ConfigNs + "PageName", Get(r, "PageName")), new XElement(ConfigNs + "FieldName", Get(r, "FieldName")), new XElement(ConfigNs + "FilterText", Get(r, "FilterText"))))));
        }

        /// <summary>The field names of a key of the page's table (from AldeLinKey's table), or null when the table has no such key.</summary>
        static string[] KeyFields(Dictionary<string, string> page, string keyNo)
        {
            var keyPage = Schema("AldeLinPage", QueryId()).First(p => Get(p, "Name") == "AldeLinKey");
            var key = TableOf(keyPage).Rows.FirstOrDefault(k => Get(k, "TableNo") == Get(page, "Table_No") && Get(k, "No") == keyNo);
            return key == null ? null : Get(key, "KeyByField").Split(',').Select(n => TableFields(Get(page, "Table_No")).Where(f => Get(f, "Field_No") == n.Trim())
                .Select(f => Get(f, "FieldName")).FirstOrDefault()).ToArray();
        }

        /// <summary>The AldeLinField records of every page that projects the table.</summary>
        static IEnumerable<Dictionary<string, string>> TableFields(string tableNo)
        {
            var pages = Schema("AldeLinPage", QueryId()).Where(p => Get(p, "Table_No") == tableNo).Select(p => Get(p, "Name")).ToList();
            return Schema("AldeLinField", QueryId()).Where(f => pages.Contains(Get(f, "PageName")));
        }

        static Filter NewFilter()
        {
            var config = ConfigTemplate().Element(ConfigNs + "ConfigInfo");
            return new Filter(new[] { "UpDateFormat", "UpDateTimeFormat" }.Select(n => ((string)config.Element(ConfigNs + n) ?? "").Replace("S", "f")).Where(s => s != ""));
        }

        static bool OfflinePage(Dictionary<string, string> page)
        {
            return new[] { "offline", "offlinecard" }.Contains(Get(page, "Page_Type").Replace("_", "").ToLowerInvariant());
        }

        /// <summary>A data page's records in the order of the user's key of the page (they come in Key order, which stays between equal ones);
        /// an offline page's download keeps Key order, as the device sorts its offline lists itself.</summary>
        static IEnumerable<List<KeyValuePair<string, string>>> UserOrder(Dictionary<string, string> page, Dictionary<string, string> user, IEnumerable<List<KeyValuePair<string, string>>> records)
        {
            var choice = page == null || OfflinePage(page) ? null : UserRows("userkeys.tsv", user).FirstOrDefault(r => Get(r, "PageNo") == Get(page, "Object_ID"));
            var fields = choice == null ? null : KeyFields(page, Get(choice, "KeyNo"));
            if (fields == null || fields.Contains(null))
                return records;
            var filter = NewFilter();
            var types = TableFields(Get(page, "Table_No")).GroupBy(f => Get(f, "FieldName")).ToDictionary(g => g.Key, g => Get(g.First(), "FieldType"));
            Func<List<KeyValuePair<string, string>>, string, string> value = (r, n) => r.FirstOrDefault(kv => kv.Key == n).Value ?? "";
            var list = records.ToList();
            int sign = Get(choice, "Ascending") == "true" ? 1 : -1;
            var order = list.Select((r, i) => i).ToList();
            order.Sort((a, b) =>
            {
                foreach (var f in fields)
                {
                    int c = filter.Compare(value(list[a], f), value(list[b], f), types[f], false);
                    if (c != 0)
                        return sign * c;
                }
                return a.CompareTo(b);
            });
            return order.Select(i => list[i]);
        }

        /// <summary>The records after the bookmark: after its record where it is among them, else after its Key.</summary>
        static IEnumerable<List<KeyValuePair<string, string>>> After(IEnumerable<List<KeyValuePair<string, string>>> records, string bookmark)
        {
            Func<List<KeyValuePair<string, string>>, string> key = r => r.FirstOrDefault(kv => kv.Key == "Key").Value ?? "";
            var list = records.ToList();
            if (bookmark == null)
                return list;
            int at = list.FindIndex(r => RecordId(key(r)) == RecordId(bookmark));
            return at >= 0 ? list.Skip(at + 1) : list.Where(r => string.CompareOrdinal(RecordId(key(r)), RecordId(bookmark)) > 0);
        }

        /// <summary>A FlowField of a record: its formula (flowfields.tsv) over the source table, with the user's flow filters of the page.</summary>
        static string FlowField(Dictionary<string, string> page, string name, Dictionary<string, string> row, Dictionary<string, string> user, List<Dictionary<string, string>> fields)
        {
            var calc = Table.Load(DataFile("flowfields.tsv")).Rows.FirstOrDefault(r => Get(r, "Table_No") == Get(page, "Table_No") && Get(r, "FieldName") == name);
            if (calc == null)
                throw new Fault(500, "The FlowField " + name + " of table " + Get(page, "Table_No") + " has no formula in the data.");
            var filters = UserRows("userflowfilters.tsv", user).Where(r => Get(r, "PageName") == Get(page, "Name")).ToList();
            var where = new List<string[]>();
            foreach (var link in Get(calc, "Where").Split(',').Select(l => l.Split('=')))
            {
                bool flowFilter = fields.Any(f => Get(f, "FieldName") == link[1] && Get(f, "FieldClass") == "FlowFilter");
                string criteria = flowFilter ? Get(filters.FirstOrDefault(r => Get(r, "FieldName") == link[1]) ?? new Dictionary<string, string>(), "FilterText")
                    : "'" + Get(row, link[1]).Replace("'", "''") + "'";
                if (criteria != "")
                    where.Add(new[] { link[0], criteria, TableFields(Get(calc, "Source_Table_No")).Where(f => Get(f, "FieldName") == link[0]).Select(f => Get(f, "FieldType")).FirstOrDefault() });
            }
            var filter = NewFilter();
            var source = TableOf(Row("Table_No", Get(calc, "Source_Table_No"), "Name", name));
            return source.Rows.Where(r => where.All(w => filter.Match(Get(r, w[0]), w[1], w[2])))
                .Sum(r => decimal.Parse(Get(r, Get(calc, "Sum_Field")) == "" ? "0" : Get(r, Get(calc, "Sum_Field")), CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
        }
    }
}
