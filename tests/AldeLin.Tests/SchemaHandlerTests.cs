/*
 * Writes the six schema record files into the current configuration directory and checks the pages
 * SchemaHandler.Load builds from them. The tests cover which pages survive, how pages, fields and
 * relations are linked, how option captions pair with values, which problems stop the load, and
 * how offline mode changes relations to pages that are only available online. P, F and R build one
 * page, field or relation record each, and Load writes them out before loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using Xunit;

namespace AldeLin.Tests
{
    /// <summary>
    /// The six schema replies as the login saves them, assembled into pages by SchemaHandler.Load.
    /// </summary>
    public class SchemaHandlerTests
    {
        static string P(string name, string type, bool menu, string related = "")
        {
            // DisplayInMenu is written as lowercase true or false; RelatedPageName is written even
            // when empty.
            return "<Name>" + name + "</Name><Page_Type>" + type + "</Page_Type><DisplayInMenu>" + menu.ToString().ToLower() + "</DisplayInMenu><RelatedPageName>" + related + "</RelatedPageName>";
        }

        static string F(string page, string name, bool menu = false, string options = null)
        {
            // Passing options makes the field an Option field with values 0,1 and the given
            // captions; every field gets Field_No 1.
            return "<PageName>" + page + "</PageName><FieldName>" + name + "</FieldName><FieldType>" + (options == null ? "Code" : "Option") + "</FieldType><FieldClass>Normal</FieldClass>"
                + "<FilterType>Field</FilterType><MobileType>Normal</MobileType><Key_Field>false</Key_Field><Required_for_Insert>false</Required_for_Insert><DisplayInMenu>" + menu.ToString().ToLower()
                + "</DisplayInMenu><Editable>true</Editable><Visible>true</Visible><Field_No>1</Field_No>" + (options == null ? "" : "<OptionValues>0,1</OptionValues><OptionCaptions>" + options + "</OptionCaptions>");
        }

        static string R(string page, string field, string related)
        {
            // Every relation is number 1 and points at the related page's No field.
            return "<Relation_No>1</Relation_No><PageName>" + page + "</PageName><FieldName>" + field + "</FieldName><RelatedPageName>" + related + "</RelatedPageName><RelatedPgCodeFldName>No</RelatedPgCodeFldName>";
        }

        static Dictionary<string, Page> Load(CurrentConnectionMode mode, string[] pages, string[] fields, params string[] relations)
        {
            var files = MNPlatform.Inst.SystemFileHelper;
            string dir = MNPlatform.Inst.FileHelper.GetCurrentConfigDirectory();
            Action<string, string, string[]> write = (file, page, records) => files.Write(files.CombinePath(dir, file + ".xml"), Encoding.UTF8.GetBytes(TestHost.Records(page, records)));
            write("Pages", "AldeLinPage", pages);
            write("Fields", "AldeLinField", fields);
            write("Relations", "AldeLinRelation", relations);
            write("Conditions", "AldeLinCondition", new string[0]);
            write("Operations", "AldeLinOperation", new string[0]);
            write("Filters", "AldeLinFilter", new string[0]);
            // Pages are keyed by name; ToDictionary throws if two pages share a name.
            return new SchemaHandler().Load(mode).ToDictionary(p => p.Name);
        }

        [Fact]
        public void OnlyPagesReachableFromTheMenuAndReportsAreKept()
        {
            using (new TestHost())
            {
                // Customers is in the menu and relates to Customer, whose Group field leads to
                // Lookup, whose Back field leads back to Customers. Orphan only points at Customer
                // and is reached by nothing, and Sales is a report.
                var pages = Load(CurrentConnectionMode.Online,
                    new[] { P("Lookup", "List", false), P("Customers", "List", true, "Customer"), P("Customer", "Card", false), P("Orphan", "List", false, "Customer"), P("Sales", "Report", false) },
                    new[] { F("Customer", "No"), F("Lookup", "No"), F("Customer", "Group"), F("Lookup", "Back"), F("Customers", "No"), F("Customers", "Group") },
                    R("Customer", "Group", "Lookup"), R("Lookup", "Back", "Customers"));

                // Orphan is dropped, while Lookup is kept only because it is reached through a
                // relation.
                Assert.Equal(new[] { "Customer", "Customers", "Lookup", "Sales" }, pages.Keys.OrderBy(k => k));
                Assert.Same(pages["Customer"], pages["Customers"].RelatedPage);
                // Index follows the field's position among its own page's fields.
                Assert.Equal(new[] { "No:0", "Group:1" }, pages["Customer"].Fields.Select(f => f.Name + ":" + f.Index));
                // Relations are keyed by their Relation_No, here 1.
                var relation = pages["Customer"].GetFieldByName("Group").Relations[1];
                Assert.Same(pages["Lookup"], relation.RelatedPage);
                Assert.Same(pages["Lookup"].GetFieldByName("No"), relation.RelatedPgCodeField);
                // Customers' own Group field has no relation, so its list is empty.
                Assert.Empty(pages["Customers"].GetFieldByName("Group").AllRelations);
            }
        }

        [Fact]
        public void AMissingRelatedPageOrUnpairedOptionsStopTheLoad()
        {
            using (new TestHost())
            {
                var menu = P("Customers", "List", true);
                Assert.Contains("Related Page Gone on field No of page Customers was not found",
                    Assert.Throws<Exception>(() => Load(CurrentConnectionMode.Online, new[] { menu }, new[] { F("Customers", "No") }, R("Customers", "No", "Gone"))).Message);
                Assert.Contains("Related Page Gone of page Customers was not found",
                    Assert.Throws<Exception>(() => Load(CurrentConnectionMode.Online, new[] { P("Customers", "List", true, "Gone") }, new string[0])).Message);
                // Three captions against the two values 0 and 1 stop the load.
                Assert.Contains("Option captions don't match to values",
                    Assert.Throws<Exception>(() => Load(CurrentConnectionMode.Online, new[] { menu }, new[] { F("Customers", "Status", options: "Open,Closed,Held") })).Message);
                // With two captions, each option pairs its index with the caption and value at
                // that position.
                Assert.Equal(new[] { "0:Open:0", "1:Closed:1" },
                    Load(CurrentConnectionMode.Online, new[] { menu }, new[] { F("Customers", "Status", options: "Open,Closed") })["Customers"].Fields[0].Options.Select(o => o.Index + ":" + o.Caption + ":" + o.Value));
            }
        }

        [Fact]
        public void OfflineARelationToAnOnlineOnlyPageIsDisabledAndItsMenuFieldHidden()
        {
            using (new TestHost())
            {
                // Items is an online-only List page, while Contacts is an Offline page.
                var pages = new[] { P("Customers", "Offline", true), P("Items", "List", true), P("Contacts", "Offline", false) };
                var fields = new[] { F("Customers", "Items", true), F("Customers", "Contacts", true), F("Items", "No"), F("Contacts", "No") };
                var relations = new[] { R("Customers", "Items", "Items"), R("Customers", "Contacts", "Contacts") };

                var offline = Load(CurrentConnectionMode.Offline, pages, fields, relations)["Customers"];
                // Offline, the relation to the List page is disabled and its menu field is hidden,
                // while the relation to the Offline page stays.
                Assert.True(offline.GetFieldByName("Items").AllRelations[1].Disabled);
                Assert.False(offline.GetFieldByName("Items").IsVisible);
                Assert.False(offline.GetFieldByName("Contacts").AllRelations[1].Disabled);
                Assert.True(offline.GetFieldByName("Contacts").IsVisible);

                // Online, the same relation stays enabled and its field stays visible.
                var online = Load(CurrentConnectionMode.Online, pages, fields, relations)["Customers"];
                Assert.False(online.GetFieldByName("Items").AllRelations[1].Disabled);
                Assert.True(online.GetFieldByName("Items").IsVisible);
            }
        }
    }
}
