/*
 * Runs each action connector end to end through TestHost. A test sets up a host, calls Run with
 * the action and its inputs as pairs of input name and text value, and gets back the ActionResult
 * and the ActionProperties that gathered its messages. The asserts then read the outcome straight
 * from the CRM service through TestHost.Crm and TestHost.Find, and read outputs by name through
 * TestHost.Output. The result type that means a pass differs by action: Success for create and
 * update, OK for connections and executed transactions, Continue for set state, and
 * FinishedSuccessfully for email and relationships. Names come from TestHost.Unique because
 * several asserts look records up by name and expect to find only this test's records.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard.Design;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace Dynamics365Extension.Tests
{
    public class ActionJobTests
    {
        /// <summary>
        /// The property lines show one text form turning into different attribute types. "99.5 EUR"
        /// becomes Money 99.5 and also sets transactioncurrencyid to the euro currency.
        /// "id:contact" becomes an EntityReference. "1" becomes an OptionSetValue for industrycode,
        /// while "7" stays an int for numberofemployees. "true" becomes a bool and the date text a
        /// DateTime.
        /// </summary>
        [Fact]
        public async Task CreateEntityCreatesTypedRecordAndAttachesDocumentsAsNotes()
        {
            var host = new TestHost();
            host.Generated("Letter", "generated text");
            // Both the generated document and this upload become notes, which the asserts below
            // expect as Letter.txt and Upload.txt.
            host.Uploaded("Upload", "uploaded text", QuestionDisplayType.Document);
            var name = TestHost.Unique("Acme");

            var (result, properties) = await host.Run(new CreateEntityAction(),
                ("Entity", "account"),
                ("Entity properties [1 per line]", "name=" + name + "\nrevenue=99.5 EUR\nprimarycontactid=" + TestHost.Nancy + ":contact\nindustrycode=1\ndonotemail=true\nlastusedincampaign=2026-01-02\nnumberofemployees=7"),
                ("Attach Documents [true|false]", "true"),
                ("Annotation properties [1 per line]", "notetext=From the form"));

            Assert.Equal(ActionResultType.Success, result.Result);
            // Outputs come back as text, so the duplicate flag is compared with the string
            // "False", not a bool.
            Assert.Equal("False", TestHost.Output(result, "Is Duplicate"));
            var id = Guid.Parse(TestHost.Output(result, "Entity Id"));
            var account = TestHost.Crm.Retrieve("account", id, new ColumnSet(true));
            Assert.Equal(name, account["name"]);
            Assert.Equal(99.5m, account.GetAttributeValue<Money>("revenue").Value);
            Assert.Equal(TestHost.Euro, account.GetAttributeValue<EntityReference>("transactioncurrencyid").Id);
            Assert.Equal(TestHost.Nancy, account.GetAttributeValue<EntityReference>("primarycontactid").Id);
            Assert.Equal(1, account.GetAttributeValue<OptionSetValue>("industrycode").Value);
            Assert.True((bool)account["donotemail"]);
            Assert.Equal(new DateTime(2026, 1, 2), account["lastusedincampaign"]);
            Assert.Equal(7, account["numberofemployees"]);

            // Ordering by file name puts the uploaded file's note at index 1, whatever order Find
            // returns the notes in.
            var notes = TestHost.Find("annotation", "objectid", id).OrderBy(n => n["filename"]).ToList();
            Assert.Equal(new[] { "Letter.txt", "Upload.txt" }, notes.Select(n => n["filename"]));
            // The single annotation property line goes onto every attached note. The note's
            // documentbody holds the file content as Base64 of its UTF-8 bytes.
            Assert.All(notes, n => Assert.Equal("From the form", n["notetext"]));
            Assert.Equal("uploaded text", Encoding.UTF8.GetString(Convert.FromBase64String((string)notes[1]["documentbody"])));
        }

        [Fact]
        public async Task CreateEntityAgainstDuplicateUpdatesItOnlyWhenAskedAndFailsOnOtherFaults()
        {
            var host = new TestHost();
            var name = TestHost.Unique("Duplicate");
            var existing = TestHost.NewAccount(name);

            // With the update flag, a duplicate is not an error: the existing record's id comes
            // back with Is Duplicate "True", and its numberofemployees changes to 9.
            var (updated, _) = await host.Run(new CreateEntityAction(), ("Entity", "account"),
                ("Entity properties [1 per line]", "name=" + name + "\nnumberofemployees=9"),
                ("Update duplicate on create [true|false]", "true"));
            Assert.Equal(ActionResultType.Success, updated.Result);
            Assert.Equal("True", TestHost.Output(updated, "Is Duplicate"));
            Assert.Equal(existing.ToString(), TestHost.Output(updated, "Entity Id"));
            Assert.Equal(9, TestHost.Crm.Retrieve("account", existing, new ColumnSet("numberofemployees"))["numberofemployees"]);

            // Without the flag the run fails and reports the duplicate in its only message. The
            // name still matches a single account, so no second record was made.
            var (refused, properties) = await host.Run(new CreateEntityAction(), ("Entity", "account"), ("Entity properties [1 per line]", "name=" + name));
            Assert.Equal(ActionResultType.Failure, refused.Result);
            Assert.Contains("duplicate", properties.Messages.Single());
            Assert.Single(TestHost.Find("account", "name", name));

            // A lookup to a contact id that does not exist is a different fault. It also gives
            // Failure, with "Does Not Exist" in the only message.
            var (faulted, faultProperties) = await host.Run(new CreateEntityAction(), ("Entity", "account"),
                ("Entity properties [1 per line]", "name=" + TestHost.Unique("Orphan") + "\nprimarycontactid=" + Guid.NewGuid() + ":contact"));
            Assert.Equal(ActionResultType.Failure, faulted.Result);
            Assert.Contains("Does Not Exist", faultProperties.Messages.Single());
        }

        [Fact]
        public async Task UpdateEntityUpdatesRecordAndGivesEachUploadItsPieceOfTheAnnotationValues()
        {
            var host = new TestHost();
            var id = TestHost.NewAccount(TestHost.Unique("Update"));
            host.Uploaded("Later", "b", QuestionDisplayType.File);
            host.Uploaded("Earlier", "a", QuestionDisplayType.Image);
            // Reversing the questions puts Earlier ahead of Later. The asserts then show that the
            // '|'-separated notetext values are handed out in question order, not in the order the
            // uploads were added: Earlier gets "first" and Later gets "second". Uploads shown as
            // File and as Image are both attached.
            host.Wizard.Questions.Reverse();

            var (result, _) = await host.Run(new UpdateEntityAction(), ("Entity Id", id.ToString()), ("Entity", "account"),
                ("Entity properties [1 per line]", "numberofemployees=31"),
                ("Attach Documents [true|false]", "true"),
                ("Annotation properties [1 per line]", "notetext=first|second"));

            Assert.Equal(ActionResultType.Success, result.Result);
            Assert.Equal(31, TestHost.Crm.Retrieve("account", id, new ColumnSet("numberofemployees"))["numberofemployees"]);
            var notes = TestHost.Find("annotation", "objectid", id).ToDictionary(n => (string)n["filename"], n => n["notetext"]);
            Assert.Equal("first", notes["Earlier.txt"]);
            Assert.Equal("second", notes["Later.txt"]);
        }

        /// <summary>
        /// In transaction mode, create and update only queue their requests. The create still
        /// returns an Entity Id, which the queued update then refers to. Yet no record with the
        /// name exists until ExecuteTransactionAction runs the queue and returns OK.
        /// </summary>
        [Fact]
        public async Task TransactionModeQueuesRequestsThatExecuteTransactionAppliesWholeOrNotAtAll()
        {
            var host = new TestHost();
            var name = TestHost.Unique("Queued");
            var (created, _) = await host.Run(new CreateEntityAction(), ("Entity", "account"), ("Entity properties [1 per line]", "name=\"" + name + "\""), ("Transaction Mode [true|false]", "true"));
            var id = TestHost.Output(created, "Entity Id");
            await host.Run(new UpdateEntityAction(), ("Entity Id", id), ("Entity", "account"), ("Entity properties [1 per line]", "numberofemployees=15"), ("Transaction Mode [true|false]", "true"));
            Assert.Empty(TestHost.Find("account", "name", name));

            var (executed, _) = await host.Run(new ExecuteTransactionAction());
            Assert.Equal(ActionResultType.OK, executed.Result);
            Assert.Equal(15, TestHost.Crm.Retrieve("account", Guid.Parse(id), new ColumnSet(true))["numberofemployees"]);

            // The second batch queues a valid create and an update of a random id. Executing it
            // gives Unknown with one "Does Not Exist" message, and the created name is absent too,
            // so the batch was applied whole or not at all.
            var failing = new TestHost();
            var lost = TestHost.Unique("Lost");
            await failing.Run(new CreateEntityAction(), ("Entity", "account"), ("Entity properties [1 per line]", "name=\"" + lost + "\""), ("Transaction Mode [true|false]", "true"));
            await failing.Run(new UpdateEntityAction(), ("Entity Id", Guid.NewGuid().ToString()), ("Entity", "account"), ("Entity properties [1 per line]", "numberofemployees=1"), ("Transaction Mode [true|false]", "true"));
            var (rolledBack, properties) = await failing.Run(new ExecuteTransactionAction());
            Assert.Equal(ActionResultType.Unknown, rolledBack.Result);
            Assert.Contains("Does Not Exist", properties.Messages.Single());
            Assert.Empty(TestHost.Find("account", "name", lost));
        }

        /// <summary>
        /// Entity Name is given as "Account" while the record's logical name is "account", yet
        /// state 1 and status 2 still land on the record as OptionSetValues.
        /// </summary>
        [Fact]
        public async Task SetStateRequestSetsStateAndStatus()
        {
            var id = TestHost.NewAccount(TestHost.Unique("State"));

            var (result, _) = await new TestHost().Run(new SetStateRequestAction(), ("Entity Id", id.ToString()), ("Entity Name", "Account"),
                ("Entity State Code [statecode property]", "1"), ("Entity Status Code [statuscode property]", "2"));

            Assert.Equal(ActionResultType.Continue, result.Result);
            var account = TestHost.Crm.Retrieve("account", id, new ColumnSet("statecode", "statuscode"));
            Assert.Equal(1, account.GetAttributeValue<OptionSetValue>("statecode").Value);
            Assert.Equal(2, account.GetAttributeValue<OptionSetValue>("statuscode").Value);
        }

        /// <summary>
        /// Besides making the connection, the action turns on IsConnectionsEnabled for both entity
        /// types, which the metadata loop checks. The same role id is passed for both sides, so
        /// record1roleid and record2roleid both carry it.
        /// </summary>
        [Fact]
        public async Task CreateConnectionEnablesConnectionsAndLinksRecordsAndRoles()
        {
            var account = TestHost.NewAccount(TestHost.Unique("Connected"));

            var (result, _) = await new TestHost().Run(new CreateConnectionAction(),
                ("Entity 1 Name", "account"), ("Entity 1 Id", account.ToString()), ("Entity 1 Role Id", TestHost.Colleague.ToString()),
                ("Entity 2 Name", "contact"), ("Entity 2 Id", TestHost.Nancy.ToString()), ("Entity 2 Role Id", TestHost.Colleague.ToString()));

            Assert.Equal(ActionResultType.OK, result.Result);
            foreach (var entity in new[] { "account", "contact" })
            {
                var metadata = ((RetrieveEntityResponse)TestHost.Crm.Execute(new RetrieveEntityRequest { LogicalName = entity })).EntityMetadata;
                Assert.True(metadata.IsConnectionsEnabled.Value);
            }
            var connection = TestHost.Find("connection", "record1id", account).Single();
            Assert.Equal(TestHost.Nancy, connection.GetAttributeValue<EntityReference>("record2id").Id);
            Assert.Equal(TestHost.Colleague, connection.GetAttributeValue<EntityReference>("record1roleid").Id);
            Assert.Equal(TestHost.Colleague, connection.GetAttributeValue<EntityReference>("record2roleid").Id);
        }

        [Fact]
        public async Task CreateEmailActivityCreatesEmailWithPartiesRegardingAndAttachment()
        {
            var host = new TestHost();
            host.Generated("Quote", "quote text");
            var account = TestHost.NewAccount(TestHost.Unique("Emailed"));

            // The To input is newline-separated and ends with a newline, yet it yields two
            // parties, so the blank line adds none. An id becomes a partyid reference, while a
            // plain address is kept in addressused. CC is split on ';' into two parties.
            var (result, _) = await host.Run(new CreateEmailActivityAction(),
                ("Related to Entity Id", account.ToString()), ("Related to Entity Name", "account"),
                ("Entity State Code [statecode property]", "0"), ("Entity Status Code [statuscode property]", "1"),
                ("From - one id or email address per line", TestHost.Admin.ToString()),
                ("To - one id or email address per line", TestHost.Nancy + "\nsales@example.com\n"),
                ("CC - one id or email address per line", "a@example.com;b@example.com"),
                ("Subject", "Hello"), ("Body", "Body text"), ("Include Attachments [true|false]", "true"), ("Direction of Email [inward|outward]", "outward"));

            Assert.Equal(ActionResultType.FinishedSuccessfully, result.Result);
            var id = Guid.Parse(TestHost.Output(result, "Entity Id"));
            var email = TestHost.Crm.Retrieve("email", id, new ColumnSet(true));
            Assert.Equal(account, email.GetAttributeValue<EntityReference>("regardingobjectid").Id);
            Assert.Equal("Hello", email["subject"]);
            // The direction input "outward" is stored as directioncode true.
            Assert.True((bool)email["directioncode"]);
            var to = email.GetAttributeValue<EntityCollection>("to").Entities;
            Assert.Equal(2, to.Count);
            Assert.Equal(TestHost.Nancy, to[0].GetAttributeValue<EntityReference>("partyid").Id);
            Assert.Equal("sales@example.com", to[1]["addressused"]);
            Assert.Equal(2, email.GetAttributeValue<EntityCollection>("cc").Entities.Count);
            Assert.Equal(TestHost.Admin, email.GetAttributeValue<EntityCollection>("from").Entities[0].GetAttributeValue<EntityReference>("partyid").Id);
            // The generated document becomes one activitymimeattachment, whose body is Base64 of
            // the document's UTF-8 text.
            var attachment = TestHost.Find("activitymimeattachment", "objectid", id).Single();
            Assert.Equal("Quote.txt", attachment["filename"]);
            Assert.Equal("quote text", Encoding.UTF8.GetString(Convert.FromBase64String((string)attachment["body"])));
        }

        [Fact]
        public async Task CreateRelationshipAssociatesTheRecords()
        {
            var account = TestHost.NewAccount(TestHost.Unique("Related"));
            var contact = TestHost.Crm.Create(new Entity("contact") { ["fullname"] = TestHost.Unique("Child") });

            var (result, _) = await new TestHost().Run(new CreateRelationshipAction(),
                ("Parent Entity Type", "account"), ("Parent Entity Id", account.ToString()),
                ("Child Entity Type", "contact"), ("Child Entity Id", contact.ToString()),
                ("RelationshipType", "new_account_contact"));

            Assert.Equal(ActionResultType.FinishedSuccessfully, result.Result);
            // The RelationshipType value is also the entity in which the association is found,
            // with accountid holding the parent and contactid the child.
            Assert.Equal(contact, (Guid)TestHost.Find("new_account_contact", "accountid", account).Single()["contactid"]);
        }

        [Fact]
        public async Task NamedConnectionIsLookedUpAndForceImpersonateRunsAsTheSignedInUser()
        {
            var host = new TestHost("alice@contoso.example");
            var serviceName = TestHost.Unique("Stored CRM");
            DataServiceController.AddDataService(new DataService { DataServiceGuid = Guid.NewGuid(), BusinessUnitGuid = host.BusinessUnit, Name = serviceName, ConnectionString = TestHost.ConnectionString, Username = "admin@contoso.example", Password = "secret" });
            // The default connection setting names the stored data service in braces, in upper
            // case, while the service was stored under its original name. A Success result
            // therefore shows the name is matched without regard to case.
            host.Setting(ExtensionSettings.globalSettingId_DefaultConnectionString, "{" + serviceName.ToUpper() + "}");
            host.Setting(ExtensionSettings.globalSettingId_ForceImpersonate, "true");

            var (result, _) = await host.Run(new CreateEntityAction(), ("Entity", "account"), ("Entity properties [1 per line]", "name=" + TestHost.Unique("Impersonated")));

            Assert.Equal(ActionResultType.Success, result.Result);
            var account = TestHost.Crm.Retrieve("account", Guid.Parse(TestHost.Output(result, "Entity Id")), new ColumnSet("createdby"));
            // With ForceImpersonate on, createdby is TestHost.Alice, the id for the user the host
            // was created for, rather than the account whose credentials the data service stores.
            Assert.Equal(TestHost.Alice, account.GetAttributeValue<EntityReference>("createdby").Id);

            // When Impersonate Username matches no user, the run ends with Unknown and this exact
            // text as its only message, so no message from the update of the random id appears.
            var (unknownUser, properties) = await new TestHost("nobody@contoso.example").Run(new UpdateEntityAction(),
                ("Entity Id", Guid.NewGuid().ToString()), ("Entity", "account"), ("Entity properties [1 per line]", "name=x"), ("Impersonate Username", "nobody@contoso.example"));
            Assert.Equal(ActionResultType.Unknown, unknownUser.Result);
            Assert.Equal("Unable to find user for impersonation: 'nobody@contoso.example'.", properties.Messages.Single());
        }
    }
}
