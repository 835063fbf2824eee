/*
 * Provides a workflow action that sets the state and status codes of one Dynamics record.
 * GetAvailableInputs publishes five inputs keyed by fixed Guids, and RunAsync matches each
 * incoming ActionInputs entry against those Guids, starting from a connection string held in
 * global settings. After checking that every value is present, RunAsync hands them to
 * UpdateCrmEntity, which gets a service client and executes a SetStateRequest. Any exception along
 * the way becomes a message on the properties and an Error result, and debug mode adds info
 * messages at each stage.
 */
using Intelledox.Extension;
using Intelledox.Extension.Action;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;
using Intelledox.Model;
using Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Tooling.Connector;

namespace Dynamics365Extension
{
    internal class SetStateRequestAction : ActionConnector
    {
        /// <summary>
        /// Each input Guid is the key that RunAsync compares with ElementTypeId, and the paired
        /// string is the label for that input.
        /// </summary>
        private Guid _inputId_EntityId = new Guid("af0fc276-f93d-45a9-a748-d86a1c3436f0");
        private string _inputName_EntityId = "Entity Id";

        private Guid _inputId_EntityName = new Guid("d4d1fa0d-2e26-46d9-8821-1f9fde2318eb");
        private string _inputName_EntityName = "Entity Name";

        private Guid _inputId_StateCode = new Guid("1b5f4458-54a9-4042-a12d-98ee42901b30");
        private string _inputName_StateCode = "Entity State Code [statecode property]";

        private Guid _inputId_StatusCode = new Guid("a89a70f5-6494-45b5-af25-8fd368ec1f90");
        private string _inputName_StatusCode = "Entity Status Code [statuscode property]";

        private Guid _inputId_CrmConnectionString = new Guid("84182977-d5e7-4af1-b8a8-103005e331d2");
        private string _inputName_CrmConnectionString = "CRM Connection String";

        /// <summary>
        /// Fixed identity of this action, registered under the module id shared through
        /// ExtensionSettings.
        /// </summary>
        public override ExtensionIdentity ExtensionIdentity { get; protected set; } = new ExtensionIdentity() { Id = new Guid("a10a951c-8a48-469f-83e3-828c5fc4c6ed"), ModuleId = ExtensionSettings.ModuleId, Name = "Dynamics Set State Request" };

        public override GlobalSettingIdentity GlobalSettingIdentity { get; protected set; } = new GlobalSettingIdentity()
        {
            Id = new Guid("f92542ad-fbc6-4c47-92b1-de5c8b286eaa"),
            ModuleId = ExtensionSettings.ModuleId,
            Name = "Dynamics 365 Connector"
        };

        public override List<GlobalSetting> GetAvailableGlobalSettings()
        {
            return ExtensionSettings.GetAvailableGlobalSettings();
        }

        public override List<AvailableInput> GetAvailableInputs()
        {
            return new List<AvailableInput>()
            {
                new AvailableInput(){ Id = _inputId_EntityId, Name = _inputName_EntityId },
                new AvailableInput(){ Id = _inputId_EntityName, Name = _inputName_EntityName },
                 new AvailableInput(){ Id = _inputId_StateCode, Name = _inputName_StateCode },
                 new AvailableInput(){ Id = _inputId_StatusCode, Name = _inputName_StatusCode },
                            new AvailableInput(){ Id = _inputId_CrmConnectionString, Name = _inputName_CrmConnectionString }
            };
        }

        public override async Task<ActionResult> RunAsync(ActionProperties properties)
        {
            // Starts as Error, so any path that does not reach a successful update reports
            // failure.
            ActionResult result = new ActionResult()
            {
                Result = ActionResultType.Error
            };

            try
            {
                // The business unit's default connection string, or empty if none is set, acts as
                // a fallback that a connection string input replaces.
                var crmConnString = properties.GetGlobalSettingsValue(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DefaultConnectionString, string.Empty);
                bool debugMode = properties.GetGlobalSettingsValue(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DebugMode, false);
                if (debugMode) CreateEntityAction.AddInfoMessage("Begin Set State Request Action", properties);

                string entityId = "", entityName = "", entityStatecode = "", entityStatuscode = "";

                foreach (var currentParam in properties.ActionInputs)
                {
                    // Inputs are matched by Guid, not by position; if an input appears more than
                    // once, the last value wins.
                    if (currentParam.ElementTypeId == _inputId_CrmConnectionString) crmConnString = currentParam.OutputValue;
                    if (currentParam.ElementTypeId == _inputId_EntityId) entityId = currentParam.OutputValue;
                    if (currentParam.ElementTypeId == _inputId_EntityName) entityName = currentParam.OutputValue;
                    else if (currentParam.ElementTypeId == _inputId_StateCode) entityStatecode = currentParam.OutputValue;
                    else if (currentParam.ElementTypeId == _inputId_StatusCode) entityStatuscode = currentParam.OutputValue;
                }

                // Validation runs before any connection is made; each missing value throws, and
                // the catch below turns its message into an action message.
                if (string.IsNullOrEmpty(crmConnString))
                    throw new ApplicationException("No Dynamics connection string. Set a default in Manag before using the Dynamics action in Design.");
                if (string.IsNullOrEmpty(entityName))
                    throw new ApplicationException("No Dynamics entity name. Check action properties in Design.");
                if (string.IsNullOrEmpty(entityStatecode))
                    throw new ApplicationException("No Dynamics State Code property. Check action properties in Design.");
                if (string.IsNullOrEmpty(entityStatuscode))
                    throw new ApplicationException("No Dynamics Status Code property. Check action properties in Design.");
                if (string.IsNullOrEmpty(entityId))
                    throw new ApplicationException("No Dynamics entity ID. Check action properties in Design.");

                if (debugMode) CreateEntityAction.AddInfoMessage($"Set State for {entityName}", properties);

                // UpdateCrmEntity returns true whenever it finishes without throwing, which lets
                // the workflow continue.
                if (UpdateCrmEntity(crmConnString, entityId, entityName, entityStatecode, entityStatuscode, ref properties, debugMode))
                {
                    result.Result = ActionResultType.Continue;
                }
                else
                {
                    result.Result = ActionResultType.Error;
                }
            }
            catch (Exception ex)
            {
                // The exception text goes back as an action message instead of propagating out of
                // RunAsync.
                properties.AddMessage(ex.Message);
                result.Result = ActionResultType.Error;
            }
            return result;
        }

        public override bool SupportsRun() => true;

        public override bool SupportsUI() => false;

        private bool UpdateCrmEntity(string crmConnString, string entityId, string entityName, string entityStatecode, string entityStatuscode, ref ActionProperties properties, bool debugMode)
        {

            Guid entityGuid = Guid.Empty;

            if (debugMode) CreateEntityAction.AddInfoMessage($"Attempting to set State to {entityStatecode} and Status to {entityStatuscode}", properties);

            // Each call asks DynamicsConnection for a service client for this connection string
            // and business unit.
            CrmServiceClient crmService = DynamicsConnection.GetCrmService(crmConnString, properties.Context.BusinessUnitGuid);

            // If entityId is not a valid Guid, entityGuid stays Guid.Empty and that value is sent
            // in the request.
            Guid.TryParse(entityId, out entityGuid);
            // The entity name is lowercased, so "Account" is sent as the logical name "account".
            EntityReference eR = new EntityReference(entityName.ToLower(), entityGuid);
            // The codes must be integer text such as "1"; otherwise Int32.Parse throws a
            // FormatException, which RunAsync reports as an error message.
            OptionSetValue sC = new OptionSetValue(Int32.Parse(entityStatecode));
            OptionSetValue sR = new OptionSetValue(Int32.Parse(entityStatuscode));
            SetStateRequest request = new SetStateRequest()
            {
                EntityMoniker = eR,
                State = sC,
                Status = sR
            };
            // Execute runs synchronously, and a failure from the service surfaces as an exception
            // caught in RunAsync, so reaching the return means the request was accepted.
            crmService.Execute(request);

            return true;
        }
    }
}
