// The host's part (the host platform cannot be had here): loads the extension's action connectors
// and data source provider by reflection as the host does, fills the host stand-in from a session
// file, runs its steps in order in one form session and prints what each step gives back.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Intelledox.Controller;
using Intelledox.Datasource;
using Intelledox.Extension;
using Intelledox.Extension.Action;
using Intelledox.Extension.Data;
using Intelledox.Model;
using Intelledox.QAWizard;

public static class Program
{
    /// <summary>
    /// Outputs of finished action steps, keyed as step name, '/', output name (for example
    /// 'Create/Id'). Substitute reads this, so a value can only refer to a step run earlier, and a
    /// later step with the same name and output overwrites the entry.
    /// </summary>
    private static readonly Dictionary<string, string> _outputs = new Dictionary<string, string>();

    /// <summary>
    /// Returns exit code 0 when every step ran, 1 when the session file is wrong in a way the code
    /// reports with InvalidDataException, and 2 when there is not exactly one argument. Any other
    /// exception, such as malformed JSON, a missing file or a bad Guid, is not caught here.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <session.json>");
            return 2;
        }
        try
        {
            await Run(args[0]);
            return 0;
        }
        catch (InvalidDataException ex)
        {
            Console.Error.WriteLine("session file: " + ex.Message);
            return 1;
        }
    }

    private static async Task Run(string sessionPath)
    {
        // The session file's folder is kept so each document's 'file' is read relative to it, not
        // to the working directory.
        var session = JsonDocument.Parse(File.ReadAllText(sessionPath)).RootElement;
        var folder = Path.GetDirectoryName(Path.GetFullPath(sessionPath));

        // Every concrete ActionConnector type in the assembly is created through its parameterless
        // constructor. Single demands exactly one concrete DatasourceProvider and throws
        // otherwise.
        var extension = Assembly.Load("Dynamics365Extension");
        var connectors = extension.GetTypes().Where(t => !t.IsAbstract && typeof(ActionConnector).IsAssignableFrom(t)).Select(t => (ActionConnector)Activator.CreateInstance(t)).ToList();
        var provider = (DatasourceProvider)Activator.CreateInstance(extension.GetTypes().Single(t => !t.IsAbstract && typeof(DatasourceProvider).IsAssignableFrom(t)));

        // The business unit and user get ids made for this run. The tenant key is 16 random bytes.
        var businessUnit = Guid.NewGuid();
        var userGuid = Guid.NewGuid();
        BusinessUnitController.AddBusinessUnit(new BusinessUnit { BusinessUnitGuid = businessUnit, TenantKey = RandomNumberGenerator.GetBytes(16) });
        UserController.AddUser(new User { UserGuid = userGuid, Username = Text(session, "user") });

        // Settings of all connectors are merged by name and the first of each name is kept. Two
        // connectors listing the same name therefore share the Id of whichever comes first.
        var settings = connectors.SelectMany(c => c.GetAvailableGlobalSettings()).GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.First());
        // Each session setting must name a listed setting. Its value is stored under the new
        // business unit and the setting's Id, which is where a connector's RunAsync looks it up
        // with GetGlobalSettingsValue.
        foreach (var setting in Items(session, "settings"))
        {
            if (!settings.TryGetValue(setting.Name, out var globalSetting))
            {
                throw new InvalidDataException("no connector lists the setting '" + setting.Name + "'.");
            }
            GlobalSettingStore.SetValue(businessUnit, globalSetting.Id, setting.Value.GetString());
        }
        foreach (var dataService in List(session, "dataServices"))
        {
            DataServiceController.AddDataService(new DataService
            {
                DataServiceGuid = Guid.NewGuid(),
                BusinessUnitGuid = businessUnit,
                Name = Text(dataService, "name"),
                ConnectionString = Text(dataService, "connectionString"),
                Username = Text(dataService, "username"),
                Password = Text(dataService, "password")
            });
        }

        var wizard = new WizardSession();
        foreach (var answer in Items(session, "answers"))
        {
            // A repeated answer name keeps the last value.
            wizard.Answers[answer.Name] = answer.Value.GetString();
        }
        // Each entry becomes a File question. An unknown displayType or a malformed contentItem
        // Guid throws an exception that Main does not catch.
        foreach (var question in List(session, "questions"))
        {
            wizard.Questions.Add(new ContentLibraryQuestion
            {
                QuestionModel = new QuestionModel { QuestionTypeID = QuestionType.QuestionTypeEnum.File, DisplayType = Enum.Parse<QuestionDisplayType>(Text(question, "displayType")) },
                ContentItemGuid = Guid.Parse(Text(question, "contentItem"))
            });
        }
        var documents = new List<Document>();
        // A document with a 'template' is also listed as a wizard template with the same Guid.
        // Without a 'question' it gets a random DocumentId. This one documents list is handed to
        // every action step.
        foreach (var document in List(session, "documents"))
        {
            var template = Text(document, "template");
            var question = Text(document, "question");
            if (template != null)
            {
                wizard.Documents.Add(new DocumentTemplate { DocumentTemplateModel = new DocumentTemplateModel { DocumentGuid = Guid.Parse(template) } });
            }
            documents.Add(new Document
            {
                DisplayName = Text(document, "displayName"),
                Extension = Text(document, "extension"),
                Content = File.ReadAllBytes(Path.Combine(folder, Text(document, "file"))),
                ProjectDocumentGuid = template != null ? Guid.Parse(template) : Guid.Empty,
                DocumentId = question != null ? Guid.Parse(question) : Guid.NewGuid()
            });
        }

        // Steps run in file order, and the kind is chosen by the first of 'action', 'datasource'
        // and 'describe' that is present. A step with both 'action' and 'describe' runs as an
        // action.
        foreach (var step in List(session, "steps"))
        {
            if (Text(step, "action") != null)
            {
                var connector = Connector(connectors, Text(step, "action"));
                var available = connector.GetAvailableInputs();
                var inputs = new List<ActionInput>();
                foreach (var input in Items(step, "inputs"))
                {
                    // Inputs are named in the session but passed by the Id the connector lists for
                    // that name, which is the Id its RunAsync matches. Each value goes through
                    // Substitute first.
                    var availableInput = available.FirstOrDefault(a => a.Name == input.Name) ?? throw new InvalidDataException("'" + Text(step, "action") + "' has no input '" + input.Name + "'.");
                    inputs.Add(new ActionInput { ElementTypeId = availableInput.Id, OutputValue = Substitute(input.Value.GetString()) });
                }
                var properties = new ActionProperties
                {
                    ActionInputs = inputs,
                    Context = new ActionContext { BusinessUnitGuid = businessUnit, UserGuid = userGuid, Wizard = wizard },
                    Action = new ActionItem { ActionModel = new ActionModel { Name = Text(step, "name") } },
                    Documents = documents
                };
                // Wizard messages are counted before the run, so only those added by this step are
                // printed below.
                var messageCount = wizard.Messages.Count;
                var result = await connector.RunAsync(properties);
                Console.WriteLine("== " + Text(step, "name") + " (action " + Text(step, "action") + "): " + result.Result);
                foreach (var output in result.Outputs)
                {
                    // Outputs are recorded whatever the result, so a later step may use an output
                    // of a step that finished unsuccessfully.
                    _outputs[Text(step, "name") + "/" + output.Name] = output.Value;
                    Console.WriteLine("   output " + output.Name + " = " + output.Value);
                }
                properties.Messages.ForEach(m => Console.WriteLine("   message: " + m));
                wizard.Messages.Skip(messageCount).Where(m => m.Level == MessageLevel.Info).ToList().ForEach(m => Console.WriteLine("   info: " + m.Text));
            }
            else if (Text(step, "datasource") != null)
            {
                Console.WriteLine("== " + Text(step, "name") + " (data source " + Text(step, "datasource") + ")");
                // Errors from the provider are printed and the run goes on. InvalidDataException,
                // a mistake in the session file, still reaches Main and stops the run with exit
                // code 1.
                try
                {
                    CallDatasource(provider, step);
                }
                catch (Exception ex) when (!(ex is InvalidDataException))
                {
                    Console.WriteLine("   error: " + ex.Message);
                }
            }
            else if (Text(step, "describe") != null)
            {
                var connector = Connector(connectors, Text(step, "describe"));
                Console.WriteLine("== " + Text(step, "name") + " (describe)");
                Console.WriteLine("   " + connector.ExtensionIdentity.Name + " " + connector.ExtensionIdentity.Id + ", module " + connector.ExtensionIdentity.ModuleId + ", settings of '" + connector.GlobalSettingIdentity.Name + "'");
                connector.GetAvailableGlobalSettings().OrderBy(s => s.SortOrder).ToList().ForEach(s => Console.WriteLine("   setting " + s.Name + " (default '" + s.DefaultValue + "'" + (s.Encrypt ? ", encrypted" : "") + ")"));
                connector.GetAvailableInputs().ForEach(i => Console.WriteLine("   input " + i.Name));
                connector.GetAvailableOutputs().ForEach(o => Console.WriteLine("   output " + o.Name));
            }
            else
            {
                throw new InvalidDataException("a step needs 'action', 'datasource' or 'describe'.");
            }
        }
    }

    private static void CallDatasource(DatasourceProvider provider, JsonElement step)
    {
        var connectionString = Text(step, "connectionString");
        var username = Text(step, "username");
        var password = Text(step, "password");
        var query = Text(step, "query");
        // No 'objectType' gives Guid.Empty. A name that ObjectTypes does not list throws
        // InvalidDataException; the match is case-sensitive, so 'Contact' fails when only
        // 'contact' is listed.
        var objectType = Text(step, "objectType") == null ? Guid.Empty : provider.ObjectTypes().FirstOrDefault(o => o.Name == Text(step, "objectType"))?.Id ?? throw new InvalidDataException("no object type '" + Text(step, "objectType") + "'.");
        // Criteria are built only when the step has a 'criteria' property; otherwise null is
        // passed.
        var criteria = step.TryGetProperty("criteria", out var filter) ? Filter(filter) : null;
        switch (Text(step, "datasource"))
        {
            case "TestConnection":
                Console.WriteLine("   " + provider.TestConnection(connectionString, username, password, false));
                break;
            case "ObjectTypes":
                provider.ObjectTypes().ToList().ForEach(o => Console.WriteLine("   " + o.Name + " " + o.Id));
                break;
            case "ObjectList":
                provider.ObjectList(connectionString, objectType, username, password, false, Text(step, "prefix")).ToList().ForEach(o => Console.WriteLine("   " + o));
                break;
            case "GetSchema":
                Print(provider.GetSchema(connectionString, query, objectType, criteria, username, password, false));
                break;
            case "GetAvailableKeyFields":
                Print(provider.GetAvailableKeyFields(connectionString, query, objectType, criteria, username, password, false));
                break;
            case "GetData":
                Print(provider.GetData(connectionString, query, objectType, criteria, username, password, false));
                break;
            case "GetDataReader":
                // The reader is loaded into a DataTable so it prints the same way as GetData.
                var table = new DataTable();
                table.Load(provider.GetDataReader(connectionString, query, objectType, criteria, username, password, false));
                Print(table);
                break;
            default:
                throw new InvalidDataException("no data source call '" + Text(step, "datasource") + "'.");
        }
    }

    /// <summary>
    /// Builds the filter tree recursively. An element with 'and' becomes an And node, else one with
    /// 'or' becomes an Or node, else it is a comparison leaf, so 'and' wins when both are present.
    /// A leaf's missing 'value' becomes an empty string before substitution, and its 'compare' must
    /// name a ComparisonType member.
    /// </summary>
    private static DataFilter Filter(JsonElement element)
    {
        var filter = new DataFilter();
        filter.DataFilterType = element.TryGetProperty("and", out var items) ? ClauseType.Operator_And : element.TryGetProperty("or", out items) ? ClauseType.Operator_Or : ClauseType.Compare;
        if (filter.DataFilterType != ClauseType.Compare)
        {
            foreach (var sub in items.EnumerateArray())
            {
                filter.SubFilters.Add(Filter(sub));
            }
        }
        else
        {
            filter.FieldName = Text(element, "field");
            filter.CompareType = Enum.Parse<ComparisonType>(Text(element, "compare"));
            filter.FieldValue = Substitute(Text(element, "value") ?? "");
        }
        return filter;
    }

    private static void Print(DataTable table)
    {
        Console.WriteLine("   columns: " + string.Join(", ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName + " (" + c.DataType.Name + ")")));
        foreach (DataRow row in table.Rows)
        {
            // Values print with the invariant culture, so 1.5 prints as 1.5 in any locale, and
            // DBNull prints as an empty string.
            Console.WriteLine("   | " + string.Join(" | ", row.ItemArray.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))));
        }
    }

    private static ActionConnector Connector(List<ActionConnector> connectors, string name)
    {
        // Names match exactly, case included, and the first connector with that name wins.
        return connectors.FirstOrDefault(c => c.ExtensionIdentity.Name == name) ?? throw new InvalidDataException("no action '" + name + "'.");
    }

    /// <summary>
    /// Replaces each {{step name/Output name}} with that earlier step's output.
    /// </summary>
    private static string Substitute(string value)
    {
        // The lazy pattern makes '{{A/x}} and {{B/y}}' two separate matches. A null value stays
        // null, and a key not yet in _outputs throws InvalidDataException.
        return value == null ? null : Regex.Replace(value, @"\{\{(.+?)\}\}", m => _outputs.TryGetValue(m.Groups[1].Value, out var output) ? output : throw new InvalidDataException("no earlier output '" + m.Groups[1].Value + "'."));
    }

    private static string Text(JsonElement element, string name)
    {
        // A missing property gives null, as does a JSON null; a number or other non-string value
        // makes GetString throw InvalidOperationException.
        return element.TryGetProperty(name, out var value) ? value.GetString() : null;
    }

    private static IEnumerable<JsonElement> List(JsonElement element, string name)
    {
        // A missing property gives an empty sequence; a present value that is not an array makes
        // EnumerateArray throw.
        return element.TryGetProperty(name, out var value) ? value.EnumerateArray() : Enumerable.Empty<JsonElement>();
    }

    private static IEnumerable<JsonProperty> Items(JsonElement element, string name)
    {
        // Same rule for objects: a missing property gives nothing, and a value that is not an
        // object throws.
        return element.TryGetProperty(name, out var value) ? value.EnumerateObject() : Enumerable.Empty<JsonProperty>();
    }
}
