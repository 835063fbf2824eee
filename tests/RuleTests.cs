/*
 * Checks the helpers the actions share and the action connectors themselves. Covered are parsing
 * of multi-line name=value properties, turning a string into a typed attribute value, building a
 * note for an attached file, merging credentials into a connection string, and what each action
 * reports when an input is missing or malformed. Action runs go through TestHost.Run, which
 * returns the result along with the properties whose Messages list holds the action's log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Intelledox.Extension.Action;
using Intelledox.QAWizard.Design;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Dynamics365Extension.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ExtractParametersSplitsNamesKeepsEscapedEqualsJoinsContinuationLinesAndDropsTextTags()
        {
            // The first line has no '=' and is dropped. "\=" is kept as a literal '=', and a line
            // starting with whitespace continues the previous value, joined by a newline and
            // trimmed. Text tags are removed. Only the first unescaped '=' splits a line, so "code
            // = x=y" gives key code and value x=y with the spaces trimmed.
            var parameters = MultilineParameters.ExtractParameters("dropped\nname=a\\=b\r\ndescription=<text>line one</text>\n  line two\r\ncode = x=y");

            Assert.Equal(new[] { "name", "description", "code" }, parameters.Keys);
            Assert.Equal("a=b", parameters["name"]);
            Assert.Equal("line one\nline two", parameters["description"]);
            Assert.Equal("x=y", parameters["code"]);
        }

        [Fact]
        public void SetAttributeFromStringTakesTheFirstTypeThatFits()
        {
            var id = Guid.NewGuid();
            // Each key shows which conversion wins. Quotes force text, and a quoted {null} still
            // becomes empty. The (date), (c) and (d) prefixes force date, money and double; "(c)"
            // alone gives zero, and the " USD" suffix is ignored. Next come bare dates, then
            // id:entity references, where "5:other" stays text because 5 is no Guid, and
            // n:picklist option sets. After that come a Guid, an int, and a long once past int
            // range, as with 9999999999. Then decimal, and otherwise the text itself.
            var values = new Dictionary<string, object>
            {
                ["\"true\""] = "true",
                ["\"{null}\""] = "",
                ["True"] = true,
                ["(date)2026-01-02"] = new DateTime(2026, 1, 2),
                ["(c)12.50 USD"] = new Money(12.50m),
                ["(c)"] = new Money(0m),
                ["(d)1.5"] = 1.5d,
                ["2026-03-04"] = new DateTime(2026, 3, 4),
                [id + ":contact"] = new EntityReference("contact", id),
                ["3:picklist"] = new OptionSetValue(3),
                ["5:other"] = "5:other",
                [id.ToString()] = id,
                ["42"] = 42,
                ["9999999999"] = 9999999999L,
                ["123456789012.5"] = 123456789012.5m,
                ["{null}"] = "",
                ["plain"] = "plain"
            };

            foreach (var value in values)
            {
                // A fresh entity for each case keeps one case's attribute from hiding a failure in
                // the next.
                var entity = new Entity("account");
                CreateEntityAction.SetAttributeFromString("field", value.Key, ref entity);
                Assert.Equal(value.Value, entity["field"]);
            }
        }

        [Fact]
        public void AttachmentNameTableGivesEachFileItsRowAndOthersNone()
        {
            var parent = Guid.NewGuid();
            // The two values are parallel pipe-separated lists: a file's position in
            // attachmentname picks the notetext entry at the same position.
            var attributes = new Dictionary<string, string> { ["attachmentname"] = "a.txt|b.txt", ["notetext"] = "One|Two" };

            // b.txt is second in the list, so its note gets "Two". c.txt is not listed, so its
            // note has no notetext at all. The parent type "Account" becomes the lowercase
            // "account" in objectid, and the name table itself is not copied onto the note.
            var matched = CreateEntityAction.CreateAttachmentEntity("B", "b.txt", attributes, "Ym9keQ==", "Account", parent, null, false);
            var unmatched = CreateEntityAction.CreateAttachmentEntity("C", "c.txt", attributes, "Ym9keQ==", "Account", parent, null, false);

            Assert.Equal("Two", matched["notetext"]);
            Assert.Equal(new EntityReference("account", parent), matched["objectid"]);
            Assert.False(unmatched.Contains("notetext"));
            Assert.False(matched.Contains("attachmentname"));
        }

        [Fact]
        public void ConnectionStringMergesDomainAndUserOnlyWithAPassword()
        {
            // Runs WhoAmI under the given credentials to show which user the connection acts as.
            WhoAmIResponse WhoAmI(string username, string password) =>
                (WhoAmIResponse)DynamicsConnection.GetCrmService(TestHost.ConnectionString, username, password).Execute(new WhoAmIRequest());

            Assert.Equal(new Guid("0a5d1f3e-7c1b-4d6e-9a20-000000000003"), WhoAmI("CONTOSO\\bob", "secret").UserId);
            Assert.Equal(TestHost.Admin, WhoAmI("CONTOSO\\bob", "").UserId);
        }

        [Fact]
        public async Task EachActionRefusesAMissingRequiredInput()
        {
            // Each case leaves out one required input. The actions report the gap with different
            // result types, and each logs exactly one message naming what is missing. An empty
            // connection string input counts as missing even though TestHost stores a default
            // connection string setting.
            var cases = new (ActionConnector Action, (string, string)[] Inputs, ActionResultType Result, string Message)[]
            {
                (new CreateEntityAction(), new[] { ("Entity properties [1 per line]", "name=x") }, ActionResultType.Failure, "No Dynamics entity name. Check action properties in Design."),
                (new UpdateEntityAction(), new[] { ("Entity", "account") }, ActionResultType.Unknown, "No Dynamics entity properties. Check action properties in Design."),
                (new ExecuteTransactionAction(), new[] { ("CRM Connection String", "") }, ActionResultType.Unknown, "No Dynamics connection string. Set a default in Manage before using the Dynamics action in Design."),
                (new SetStateRequestAction(), new[] { ("Entity Name", "account"), ("Entity State Code [statecode property]", "1") }, ActionResultType.Error, "No Dynamics Status Code property. Check action properties in Design."),
                (new CreateConnectionAction(), new[] { ("Entity 1 Id", Guid.NewGuid().ToString()) }, ActionResultType.Unknown, "No Dynamics entity 2 ID. Check action properties in Design."),
                (new CreateEmailActivityAction(), new[] { ("Related to Entity Name", "account") }, ActionResultType.FinishedUnsuccessfully, "No Dynamics State Code property. Check action properties in Design."),
                (new CreateRelationshipAction(), new[] { ("Parent Entity Type", "account"), ("Parent Entity Id", "x"), ("Child Entity Type", "contact"), ("Child Entity Id", "y") }, ActionResultType.FinishedUnsuccessfully, "No Dynamics relationship type name. Check action properties in Design.")
            };

            foreach (var (action, inputs, expected, message) in cases)
            {
                // A new TestHost for each case gives each run its own business unit and user.
                var (result, properties) = await new TestHost().Run(action, inputs);
                Assert.Equal(expected, result.Result);
                Assert.Equal(message, properties.Messages.Single());
            }
        }

        [Fact]
        public async Task ABadBoolInputFailsTheAction()
        {
            // "yes" is neither true nor false. The action stops with Failure and logs the Boolean
            // parse error as its only message.
            var (result, properties) = await new TestHost().Run(new CreateEntityAction(), ("Entity", "account"), ("Entity properties [1 per line]", "name=x"), ("Attach Documents [true|false]", "yes"));

            Assert.Equal(ActionResultType.Failure, result.Result);
            Assert.Equal("String 'yes' was not recognized as a valid Boolean.", properties.Messages.Single());
        }
    }
}
