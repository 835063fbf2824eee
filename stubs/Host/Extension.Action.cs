// Stand-in for the host platform's extension SDK (the host cannot be had here): the action
// connector base class and what the host hands an action when it runs it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Intelledox.Extension.Data;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;

namespace Intelledox.Extension.Action
{
    public abstract class ActionConnector
    {
        public abstract ExtensionIdentity ExtensionIdentity { get; protected set; }
        public abstract GlobalSettingIdentity GlobalSettingIdentity { get; protected set; }
        public abstract List<GlobalSetting> GetAvailableGlobalSettings();
        public abstract List<AvailableInput> GetAvailableInputs();

        public virtual List<AvailableOutput> GetAvailableOutputs()
        {
            return new List<AvailableOutput>();
        }

        public abstract Task<ActionResult> RunAsync(ActionProperties properties);
        public abstract bool SupportsRun();
        public abstract bool SupportsUI();
    }

    public class ActionProperties
    {
        public List<ActionInput> ActionInputs { get; set; } = new List<ActionInput>();
        public ActionContext Context { get; set; }
        public ActionItem Action { get; set; }
        public List<Document> Documents { get; set; } = new List<Document>();
        public List<string> Messages { get; } = new List<string>();

        public void AddMessage(string message)
        {
            Messages.Add(message);
        }

        public T GetGlobalSettingsValue<T>(Guid businessUnit, Guid settingId, T defaultValue)
        {
            if (GlobalSettingStore.TryGetValue(businessUnit, settingId, out var value))
            {
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            return defaultValue;
        }

        public Stream GetDocumentStream(Document document)
        {
            return new MemoryStream(document.Content, false);
        }
    }

    public class ActionContext
    {
        public Guid BusinessUnitGuid { get; set; }
        public Guid UserGuid { get; set; }
        public WizardSession Wizard { get; set; }
    }

    /// <summary>
    /// The action as the design places it in a form.
    /// </summary>
    public class ActionItem
    {
        public ActionModel ActionModel { get; set; }
    }

    public class ActionInput
    {
        public Guid ElementTypeId { get; set; }
        public string OutputValue { get; set; }
    }

    public class ActionOutput
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ActionResult
    {
        public ActionResultType Result { get; set; }
        public List<ActionOutput> Outputs { get; set; } = new List<ActionOutput>();
    }
}
