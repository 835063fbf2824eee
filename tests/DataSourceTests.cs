/*
 * Exercises the Dynamics data provider against the organization named by
 * TestHost.ConnectionString: listing object types and entities, building schemas from bracketed
 * column queries, testing connections, reading filtered rows and option sets, and translating
 * filter values. Tests resolve object type ids by name through Type and build filter trees with
 * Compare and And. Each test tags the records it creates with TestHost.Unique, so a Contains
 * filter on the name picks out only that run's rows from an organization that keeps every record
 * created.
 */
using System;
using System.Data;
using System.Linq;
using Intelledox.Datasource;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using Xunit;

namespace Dynamics365Extension.Tests
{
    public class DataSourceTests
    {
        /// <summary>
        /// xUnit builds a new instance of the test class for each test, so each test gets its own
        /// provider.
        /// </summary>
        private readonly DynamicsDataProvider _provider = new DynamicsDataProvider();

        /// <summary>
        /// Single throws if the name is missing or appears twice, so a renamed object type fails
        /// the test at once.
        /// </summary>
        private Guid Type(string name)
        {
            return _provider.ObjectTypes().Single(t => t.Name == name).Id;
        }

        /// <summary>
        /// Keeps table order, so assertions on this array also check the order in which the
        /// provider lays out columns.
        /// </summary>
        private static string[] Columns(DataTable table)
        {
            return table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
        }

        /// <summary>
        /// The value stays a string and the provider converts it to the field's type, as the "5"
        /// compared against numberofemployees shows.
        /// </summary>
        private static DataFilter Compare(string field, ComparisonType compare, string value)
        {
            return new DataFilter { DataFilterType = ClauseType.Compare, FieldName = field, CompareType = compare, FieldValue = value };
        }

        /// <summary>
        /// Puts the given clauses as children of one AND node, which is the tree shape the
        /// provider's GetData receives.
        /// </summary>
        private static DataFilter And(params DataFilter[] filters)
        {
            var group = new DataFilter { DataFilterType = ClauseType.Operator_And };
            group.SubFilters.AddRange(filters);
            return group;
        }

        [Fact]
        public void BrowseListsAndDescribesEntitiesAndRefusesAnUrlWithNoOrganization()
        {
            Assert.Equal(new[] { "Entity", "Option Set" }, _provider.ObjectTypes().Select(t => t.Name));
            // "ACC" still matches "account", so the search ignores case. It returns the bare
            // entity and also a bracketed query of its id and name.
            Assert.Equal(new[] { "account", "account [accountid|name]" }, _provider.ObjectList(TestHost.ConnectionString, Type("Entity"), null, null, false, "ACC"));

            // A name:template entry defines a computed column whose braces name attributes.
            // numberofemployees appears only inside the template, yet it is still added to the
            // schema after label. Key fields leave out the computed label and add the
            // (ImpersonateUser) pseudo-field.
            var query = "account [name|label:{name} ({numberofemployees})]";
            Assert.Equal(new[] { "name", "label", "numberofemployees" }, Columns(_provider.GetSchema(TestHost.ConnectionString, query, Type("Entity"), null, null, null, false)));
            Assert.Equal(new[] { "name", "numberofemployees", "(ImpersonateUser)" }, Columns(_provider.GetAvailableKeyFields(TestHost.ConnectionString, query, Type("Entity"), null, null, null, false)));
            // When the template's attribute is also listed after it, the column is not duplicated
            // and keeps its listed position after label.
            var repeated = "account [label:{name}|name]";
            Assert.Equal(new[] { "label", "name" }, Columns(_provider.GetSchema(TestHost.ConnectionString, repeated, Type("Entity"), null, null, null, false)));
            Assert.Equal(new[] { "name", "(ImpersonateUser)" }, Columns(_provider.GetAvailableKeyFields(TestHost.ConnectionString, repeated, Type("Entity"), null, null, null, false)));
            // Without brackets every attribute comes back, each column typed from the attribute,
            // for example int for a count and DateTime for a date.
            var schema = _provider.GetSchema(TestHost.ConnectionString, "account", Type("Entity"), null, null, null, false);
            Assert.Equal(typeof(int), schema.Columns["numberofemployees"].DataType);
            Assert.Equal(typeof(DateTime), schema.Columns["lastusedincampaign"].DataType);

            Assert.True(_provider.TestConnection(TestHost.ConnectionString, "admin@contoso.example", "secret", false));
            // A URL that no organization answers throws an exception whose message names the URL,
            // rather than returning false.
            var refused = Assert.Throws<IntelledoxDatasourceException>(() => _provider.TestConnection("Url=https://nowhere.example/", null, null, false));
            Assert.Equal("No organization answers at 'https://nowhere.example/'.", refused.Message);
            // Two calls with the same arguments give distinct service objects for this URL.
            Assert.NotSame(DynamicsConnection.GetCrmService("Url=https://nowhere.example/", null, null), DynamicsConnection.GetCrmService("Url=https://nowhere.example/", null, null));
        }

        [Fact]
        public void GetDataReadsFilteredRowsWithTemplatedColumnAndOptionSets()
        {
            var tag = TestHost.Unique("Read");
            TestHost.Crm.Create(new Entity("account") { ["name"] = tag + " A", ["numberofemployees"] = 3 });
            TestHost.Crm.Create(new Entity("account") { ["name"] = tag + " B", ["numberofemployees"] = 8, ["industrycode"] = new OptionSetValue(3) });

            // The filter is "name contains tag AND employees greater than 5". B has 8 and passes,
            // while A has 3 and is dropped.
            var table = _provider.GetData(TestHost.ConnectionString, "account [name|numberofemployees|industrycode|label:{name}/{numberofemployees}]", Type("Entity"),
                And(Compare("name", ComparisonType.Contains, tag), Compare("numberofemployees", ComparisonType.GreaterThanValue, "5")), null, null, false);

            var row = Assert.Single(table.Rows.Cast<DataRow>());
            Assert.Equal(8, row["numberofemployees"]);
            // An option set column holds the option's value as text, not its label.
            Assert.Equal("3", row["industrycode"]);
            Assert.Equal(tag + " B/8", row["label"]);

            // Option set queries take either an entity.attribute pair or a bare set name. Each row
            // holds label, value and description, in that order.
            var industries = _provider.GetData(TestHost.ConnectionString, "account.industrycode", Type("Option Set"), null, null, null, false);
            Assert.Equal(new object[] { "Accounting", 1, "Accounting and audit" }, industries.Rows[0].ItemArray);
            var regions = _provider.GetData(TestHost.ConnectionString, "new_region", Type("Option Set"), null, null, null, false);
            Assert.Equal(new object[] { "South", 2, "Southern sales region" }, regions.Rows[1].ItemArray);
        }

        [Fact]
        public void FilterTranslationHandlesEmptyAndNullValuesMultipleValuesImpersonationAndCurrentUser()
        {
            var tag = TestHost.Unique("Filter");
            TestHost.Crm.Create(new Entity("account") { ["name"] = tag + " 1", ["description"] = "described" });
            TestHost.Crm.Create(new Entity("account") { ["name"] = tag + " 2" });
            // Record 3 is created with CallerId set to Alice, so its createdby differs from
            // records 1 and 2, which the connection's own user created.
            var byAlice = new CrmServiceClient(TestHost.ConnectionString) { CallerId = TestHost.Alice };
            byAlice.Create(new Entity("account") { ["name"] = tag + " 3" });

            // Prepends the tag filter and strips the tag and the following space from each name,
            // then sorts. With tag "Filter 1a2b3c4d", the name "Filter 1a2b3c4d 2" becomes "2".
            string[] Names(params DataFilter[] filters)
            {
                var table = _provider.GetData(TestHost.ConnectionString, "account [name]", Type("Entity"), And(filters.Prepend(Compare("name", ComparisonType.Contains, tag)).ToArray()), null, null, false);
                return table.Rows.Cast<DataRow>().Select(r => ((string)r["name"]).Substring(tag.Length + 1)).OrderBy(n => n).ToArray();
            }

            // An empty value and the {NULL} token both match records with no description.
            // NotEqualTo with an empty value matches only the record that has one.
            Assert.Equal(new[] { "2", "3" }, Names(Compare("description", ComparisonType.Equals, "")));
            Assert.Equal(new[] { "2", "3" }, Names(Compare("description", ComparisonType.Equals, "{NULL}")));
            Assert.Equal(new[] { "1" }, Names(Compare("description", ComparisonType.NotEqualTo, "")));
            // A pipe separates alternative values, so either name matches.
            Assert.Equal(new[] { "1", "3" }, Names(Compare("name", ComparisonType.Equals, tag + " 1|" + tag + " 3")));
            // {currentuserid} resolves to the connection's own user, who created records 1 and 2.
            Assert.Equal(new[] { "1", "2" }, Names(Compare("createdby", ComparisonType.Equals, "{currentuserid}")));
            // The (ImpersonateUser) clause changes the caller to the named user before the query
            // runs. {currentuserid} then resolves to Alice, so only record 3 matches.
            Assert.Equal(new[] { "3" }, Names(Compare("(ImpersonateUser)", ComparisonType.Equals, "alice@contoso.example"), Compare("createdby", ComparisonType.Equals, "{currentuserid}")));
        }
    }
}
