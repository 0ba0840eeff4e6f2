/*
 * Each case loads four customers into the offline table and runs a typed expression through
 * Select, which checks the server filter text and returns the matching No values. The names
 * include an apostrophe and a pipe so that quoting can be tested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AldeLin.Card.FieldValues;
using AldeLin.Database;
using AldeLin.List;
using AldeLin.List.Filter;
using AldeLin.Model;
using AldeLin.Model.Configuration;
using AldeLin.Utils;
using Xunit;

namespace AldeLin.Tests
{
    /// <summary>
    /// A typed list filter, parsed by its field value, selects records from the offline table through the SQL built from
    /// it, and is sent to the server as the text the user typed.
    /// </summary>
    public class ExpressionParserTests
    {
        static readonly Page Customers = TestHost.Page("Customer_List", "Offline", 100, "No:Code*", "Name:Text", "Balance:Decimal");

        /// <summary>
        /// Adds the expression as a configured equality filter and asserts its server filter. Then
        /// it returns the No values of the offline rows it selects, sorted and joined with commas.
        /// </summary>
        static string Select(IDatabaseManager db, string field, string expression, string serverFilter)
        {
            var filter = new ListFilter();
            filter.AddConfigured(Customers.GetFieldByName(field), FieldValueFactory.CreateWithRealValue(Customers.GetFieldByName(field), expression, true), FilterSearchType.Equal, true, false);
            Assert.Equal(serverFilter, DataDownloader.GetServerFilter(Customers, filter.RealConfiguredCopies[0], false, false));
            return string.Join(",", db.GetData(Customers, new FilterCriteria[0], filter.RealConfiguredCopies, false, 100, null, false).Items.Select(i => i.Values[0]).OrderBy(v => v));
        }

        static void WithCustomers(Action<IDatabaseManager> test)
        {
            using (var host = new TestHost())
            {
                host.Login();
                SessionManager.Instance.UserInfos = new Dictionary<string, string>();
                var db = SessionManager.Instance.DatabaseManager;
                db.CreateTableForCards(new[] { Customers });
                var data = new Data();
                // Balances are 10, 20, 30 and 5.
                data.AddItem(TestHost.Item(Customers, "K1", "C1", "O'Brien", "10"));
                data.AddItem(TestHost.Item(Customers, "K2", "C2", "A|B", "20"));
                data.AddItem(TestHost.Item(Customers, "K3", "C3", "Gamma", "30"));
                data.AddItem(TestHost.Item(Customers, "K4", "C4", "Delta", "5"));
                db.InsertData(data, Customers, true);
                test(db);
            }
        }

        [Fact]
        public void ComparisonsAndOpenRangesSelectWhatTheirOperatorNames()
        {
            WithCustomers(db =>
            {
                // >=20 keeps the balances 20 and 30.
                Assert.Equal("C2,C3", Select(db, "Balance", ">=20", ">=20"));
                // Spaces around the operator and the value are dropped from the server text, and
                // <20 keeps 10 and 5.
                Assert.Equal("C1,C4", Select(db, "Balance", "< 20 ", "<20"));
                // Open ranges include their bound: 10.. keeps 10, 20 and 30, and ..10 keeps 10 and
                // 5.
                Assert.Equal("C1,C2,C3", Select(db, "Balance", "10..", "10.."));
                Assert.Equal("C1,C4", Select(db, "Balance", "..10", "..10"));
                Assert.Equal("C1,C3,C4", Select(db, "No", "<>C2", "<>C2"));
            });
        }

        [Fact]
        public void OrSplitsOnlyOutsideApostrophesAndApostrophesAreTakenOff()
        {
            WithCustomers(db =>
            {
                Assert.Equal("C1,C3", Select(db, "No", "C1|C3", "C1|C3"));
                // An unquoted pipe splits alternatives, so 30|5 picks C3 and C4.
                Assert.Equal("C3,C4", Select(db, "Balance", "30|5", "30|5"));
                // Inside apostrophes the pipe is literal, so only the name A|B matches. The server
                // still gets the text as typed.
                Assert.Equal("C2", Select(db, "Name", "'A|B'", "'A|B'"));
                // A doubled apostrophe inside quotes stands for one, matching O'Brien.
                Assert.Equal("C1", Select(db, "Name", "'O''Brien'", "'O''Brien'"));
                Assert.Equal("C1,C3", Select(db, "Name", "'O''Brien'|Gamma", "'O''Brien'|Gamma"));
            });
        }

        [Fact]
        public void MalformedExpressionsAreRefused()
        {
            var name = Customers.GetFieldByName("Name");
            var balance = Customers.GetFieldByName("Balance");
            // An operator with no value, a range bound that is not a number and an unbalanced run
            // of apostrophes each fail when the value is created.
            Assert.Throws<FormatException>(() => FieldValueFactory.CreateWithRealValue(balance, ">", true));
            Assert.Throws<FormatException>(() => FieldValueFactory.CreateWithRealValue(balance, "1..x", true));
            Assert.Throws<FormatException>(() => FieldValueFactory.CreateWithRealValue(name, "O'''Brien", true));
        }
    }
}
