/*
 * Supplies what actions and data sources expect from their host for one test. It registers a
 * business unit and user with the host's static controllers and stores the default connection
 * string for that unit. It also builds session documents, either generated from a template or
 * uploaded through a file question, and feeds named inputs to a connector. Static members give
 * every test one shared CRM client, fixed user and record ids, and helpers that create, find and
 * uniquely name records in the organization the provider reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dynamics365Extension;
using Intelledox.Controller;
using Intelledox.Extension.Action;
using Intelledox.Extension.Data;
using Intelledox.Model;
using Intelledox.QAWizard;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;

namespace Dynamics365Extension.Tests
{
    /// <summary>
    /// The host's part for one form session: a business unit with its settings, a signed-in user,
    /// the session's documents, and a run of an action as the host joins it.
    /// </summary>
    internal class TestHost
    {
        /// <summary>
        /// The provider, the shared client and each action's default all connect to this
        /// organization.
        /// </summary>
        public const string ConnectionString = "AuthType=Office365;Url=https://contoso.crm.example/";
        /// <summary>
        /// Fixed ids of records expected to exist in the organization. Other tests compare WhoAmI
        /// results with Admin and create records with Alice as CallerId.
        /// </summary>
        public static readonly Guid Nancy = new Guid("c0a7e5b4-2d19-4b8e-b6f3-000000000001");
        public static readonly Guid Admin = new Guid("0a5d1f3e-7c1b-4d6e-9a20-000000000001");
        public static readonly Guid Alice = new Guid("0a5d1f3e-7c1b-4d6e-9a20-000000000002");
        public static readonly Guid Euro = new Guid("3c2f8b1a-51d4-4e0f-8c77-000000000002");
        public static readonly Guid Colleague = new Guid("7e41c0d2-9b3a-4f5c-a1e8-000000000001");

        /// <summary>
        /// Each instance gets fresh ids, so its settings and user don't clash with those of other
        /// hosts in the static stores.
        /// </summary>
        public readonly Guid BusinessUnit = Guid.NewGuid();
        public readonly Guid UserGuid = Guid.NewGuid();
        public readonly WizardSession Wizard = new WizardSession();
        public readonly List<Document> Documents = new List<Document>();
        public static readonly CrmServiceClient Crm = new CrmServiceClient(ConnectionString);

        /// <summary>
        /// Registers the unit and user that Run's context points at. It also stores a default
        /// connection string under that unit, so actions can run without a connection input.
        /// </summary>
        public TestHost(string username = "alice@contoso.example")
        {
            BusinessUnitController.AddBusinessUnit(new BusinessUnit { BusinessUnitGuid = BusinessUnit, TenantKey = Guid.NewGuid().ToByteArray() });
            UserController.AddUser(new User { UserGuid = UserGuid, Username = username });
            Setting(ExtensionSettings.globalSettingId_DefaultConnectionString, ConnectionString);
        }

        public void Setting(Guid settingId, string value)
        {
            GlobalSettingStore.SetValue(BusinessUnit, settingId, value);
        }

        /// <summary>
        /// A new template is added to the wizard for each call, and the document refers to it
        /// through ProjectDocumentGuid.
        /// </summary>
        public Document Generated(string name, string text)
        {
            var template = Guid.NewGuid();
            Wizard.Documents.Add(new DocumentTemplate { DocumentTemplateModel = new DocumentTemplateModel { DocumentGuid = template } });
            return Add(new Document { DisplayName = name, Extension = ".txt", ProjectDocumentGuid = template, DocumentId = Guid.NewGuid(), Content = Encoding.UTF8.GetBytes(text) });
        }

        /// <summary>
        /// An uploaded document takes its DocumentId from a new file question added to the wizard,
        /// with the display type the caller chooses.
        /// </summary>
        public Document Uploaded(string name, string text, QuestionDisplayType displayType)
        {
            var question = new ContentLibraryQuestion { QuestionModel = new QuestionModel { QuestionTypeID = QuestionType.QuestionTypeEnum.File, DisplayType = displayType }, ContentItemGuid = Guid.NewGuid() };
            Wizard.Questions.Add(question);
            return Add(new Document { DisplayName = name, Extension = ".txt", DocumentId = question.ContentItemGuid, Content = Encoding.UTF8.GetBytes(text) });
        }

        private Document Add(Document document)
        {
            Documents.Add(document);
            return document;
        }

        public async Task<(ActionResult Result, ActionProperties Properties)> Run(ActionConnector connector, params (string Name, string Value)[] inputs)
        {
            // Inputs are matched to the connector's declared inputs by name. Single throws on an
            // unknown or duplicated name, so a misspelt input fails before the action runs.
            var available = connector.GetAvailableInputs();
            var properties = new ActionProperties
            {
                ActionInputs = inputs.Select(i => new ActionInput { ElementTypeId = available.Single(a => a.Name == i.Name).Id, OutputValue = i.Value }).ToList(),
                Context = new ActionContext { BusinessUnitGuid = BusinessUnit, UserGuid = UserGuid, Wizard = Wizard },
                Action = new ActionItem { ActionModel = new ActionModel { Name = "Test step" } },
                Documents = Documents
            };
            // The properties are returned as well, because actions report their messages through
            // them.
            return (await connector.RunAsync(properties), properties);
        }

        public static string Output(ActionResult result, string name)
        {
            // Single throws when the named output is absent or appears more than once.
            return result.Outputs.Single(o => o.Name == name).Value;
        }

        public static Guid NewAccount(string name)
        {
            return Crm.Create(new Entity("account") { ["name"] = name });
        }

        public static List<Entity> Find(string entityName, string attribute, object value)
        {
            // ColumnSet(true) retrieves every column of each matching record.
            var query = new QueryExpression(entityName) { ColumnSet = new ColumnSet(true) };
            query.Criteria.AddCondition(attribute, ConditionOperator.Equal, value);
            return Crm.RetrieveMultiple(query).Entities.ToList();
        }

        public static string Unique(string prefix)
        {
            // Eight hex digits of a new Guid give names like "Read 1f3a9c2e", which keep each
            // run's records apart under Contains filters.
            return prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
