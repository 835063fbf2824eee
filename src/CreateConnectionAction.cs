/*
 * Creates a Dynamics 365 connection record that links two existing records, with an optional
 * connection role on each side. RunAsync collects the seven action inputs by their element type
 * Guid, lets a supplied connection string replace the default global setting, checks the required
 * values and then calls CreateCrmConnection. That method opens the service, makes sure both entity
 * types have connections enabled in their metadata, and then creates the Connection. Any exception
 * becomes a message on the action properties and leaves the result Unknown, so RunAsync does not
 * pass failures on to its caller.
 */
using System;
using System.Collections.Generic;
using Intelledox.Extension;
using Intelledox.Extension.Action;
using Intelledox.QAWizard;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Intelledox.Model;

namespace Dynamics365Extension
{
    class CreateConnectionAction : ActionConnector
    {
        public override List<GlobalSetting> GetAvailableGlobalSettings()
        {
            return ExtensionSettings.GetAvailableGlobalSettings();
        }

        /// <summary>
        /// Each input pairs a fixed Guid, matched against ElementTypeId in RunAsync, with the
        /// display name listed in GetAvailableInputs. If a Guid is changed, inputs configured with
        /// the old value no longer match in RunAsync.
        /// </summary>
        private Guid _inputId_Entity1Name = new Guid("8bb10293-a4bb-4362-8d60-fa7334d19169");
        private string _inputName_Entity1Name = "Entity 1 Name";

        private Guid _inputId_Entity1Id = new Guid("3baa6112-37ab-4879-a203-700ef83ebcb7");
        private string _inputName_Entity1Id = "Entity 1 Id";

        private Guid _inputId_Entity1RoleId = new Guid("3e1e5450-b499-4e59-a99e-d82bb28b8862");
        private string _inputName_Entity1RoleId = "Entity 1 Role Id";

        private Guid _inputId_Entity2Name = new Guid("b3b81213-6428-4e2f-ab82-d755388454c9");
        private string _inputName_Entity2Name = "Entity 2 Name";

        private Guid _inputId_Entity2Id = new Guid("2c064b0f-3643-4862-9173-9f4a26d0623a");
        private string _inputName_Entity2Id = "Entity 2 Id";

        private Guid _inputId_Entity2RoleId = new Guid("a2b60bb4-e865-43a9-989f-34d80120f0ce");
        private string _inputName_Entity2RoleId = "Entity 2 Role Id";

        private Guid _inputId_ConnString = new Guid("af6a8000-576f-4f69-9db6-ba721a6fc1bf");
        private string _inputName_ConnString = "CRM Connection String";

        public override List<AvailableInput> GetAvailableInputs()
        {
            // RunAsync matches inputs by Id, so the order of this list does not affect which value
            // ends up in which variable.
            return new List<AvailableInput>
            {
                new AvailableInput { Id = _inputId_Entity1Id, Name = _inputName_Entity1Id },
                new AvailableInput { Id = _inputId_Entity1Name, Name = _inputName_Entity1Name },
                new AvailableInput { Id = _inputId_Entity1RoleId, Name = _inputName_Entity1RoleId },
                new AvailableInput { Id = _inputId_Entity2Id, Name = _inputName_Entity2Id },
                new AvailableInput { Id = _inputId_Entity2Name, Name = _inputName_Entity2Name },
                new AvailableInput { Id = _inputId_Entity2RoleId, Name = _inputName_Entity2RoleId },
                new AvailableInput { Id = _inputId_ConnString, Name = _inputName_ConnString }
            };
        }


        public override ExtensionIdentity ExtensionIdentity { get; protected set; } = new ExtensionIdentity
        {
            Id = new Guid("9070f520-9cb8-44f2-9170-9f4c1f526146"),
            ModuleId = ExtensionSettings.ModuleId,
            Name = "Dynamics Create Connection"
        };

        /// <summary>
        /// The same Guid and name appear in ExecuteTransactionAction, so both actions refer to one
        /// shared set of global settings defined in ExtensionSettings.
        /// </summary>
        public override GlobalSettingIdentity GlobalSettingIdentity { get; protected set; } = new GlobalSettingIdentity
        {
            Id = new Guid("f92542ad-fbc6-4c47-92b1-de5c8b286eaa"),
            ModuleId = ExtensionSettings.ModuleId,
            Name = "Dynamics 365 Connector"
        };

        public override async System.Threading.Tasks.Task<ActionResult> RunAsync(ActionProperties properties)
        {
            var result = new ActionResult()
            {
                Result = Intelledox.QAWizard.Design.ActionResultType.Unknown
            };

            try
            {

                // If the business unit has no default, this falls back to an empty string. The
                // check below turns that into an error unless an input supplies a connection
                // string.
                string defaultCrmConnection = properties.GetGlobalSettingsValue<string>(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DefaultConnectionString, string.Empty);
                var debugMode = properties.GetGlobalSettingsValue<bool>(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DebugMode, false);

                if (debugMode)
                {
                    CreateEntityAction.AddInfoMessage($"Begin Create Connection Action", properties);
                }

                // An empty string marks an input that was not supplied. The two role ids may stay
                // empty, but the ids and names are required.
                var entity1Name = "";
                var entity1Id = "";
                var entity1RoleId = "";

                var entity2Name = "";
                var entity2Id = "";
                var entity2RoleId = "";

                // If the same ElementTypeId occurs more than once, the later input overwrites the
                // earlier one.
                foreach (var input in properties.ActionInputs)
                {
                    if (input.ElementTypeId == _inputId_Entity1Name)
                    {
                        entity1Name = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _inputId_Entity1Id)
                    {
                        entity1Id = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _inputId_Entity1RoleId)
                    {
                        entity1RoleId = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _inputId_Entity2Name)
                    {
                        entity2Name = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _inputId_Entity2Id)
                    {
                        entity2Id = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _inputId_Entity2RoleId)
                    {
                        entity2RoleId = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _inputId_ConnString)
                    {
                        // An input connection string replaces the global default for this run
                        // only. This happens even when the input value is empty, and an empty
                        // value then fails the check below.
                        defaultCrmConnection = input.OutputValue;
                    }
                }

                // The checks run in a fixed order, so only the first missing value is reported.
                // For example, if both ids and both names are empty, the message names entity 1
                // ID.
                if (String.IsNullOrEmpty(defaultCrmConnection))
                {
                    throw new ApplicationException("No Dynamics connection string. Set a default in Manag before using the Dynamics action in Design.");
                }

                if (String.IsNullOrEmpty(entity1Id))
                {
                    throw new ApplicationException("No Dynamics entity 1 ID. Check action properties in Design.");
                }

                if (String.IsNullOrEmpty(entity2Id))
                {
                    throw new ApplicationException("No Dynamics entity 2 ID. Check action properties in Design.");
                }

                if (String.IsNullOrEmpty(entity1Name))
                {
                    throw new ApplicationException("No Dynamics entity 1 Name. Check action properties in Design.");
                }

                if (String.IsNullOrEmpty(entity2Name))
                {
                    throw new ApplicationException("No Dynamics entity 2 Name. Check action properties in Design.");
                }

                // The entity ids and role ids must be Guid strings. A malformed one throws
                // FormatException inside CreateCrmConnection, and the catch below reports it.
                var connId = CreateCrmConnection(defaultCrmConnection, entity1Name, entity1Id, entity1RoleId, entity2Name, entity2Id, entity2RoleId, debugMode, properties.Context.BusinessUnitGuid);

                    if (debugMode)
                    {
                        // The id is logged only in debug mode and only when the service returned a
                        // non-empty Guid.
                        if (connId != Guid.Empty)
                        {
                        CreateEntityAction.AddInfoMessage("Connected '" + entity1Name + "' with '" + entity2Name + "' connectionid: " + connId.ToString(), properties);
                    }
                    }

                result.Result = Intelledox.QAWizard.Design.ActionResultType.OK;
            }
            catch (Exception exc)
            {
                // The exception text is added as a message and not rethrown. Unknown is the same
                // value set at the start, so a failure shows only in the result not being OK.
                properties.AddMessage(exc.Message);
                result.Result = Intelledox.QAWizard.Design.ActionResultType.Unknown;
            }

            return result;
        }

        public override bool SupportsRun()
        {
            return true;
        }

        public override bool SupportsUI()
        {
            return false;
        }

        /// <summary>
        /// Returns the id the service assigns to the new connection record. Both metadata checks
        /// run before the create, and any metadata change they make stays in place even if the
        /// create then fails.
        /// </summary>
        private Guid CreateCrmConnection(string crmConnString, string entity1Name, string entity1Id, string entity1RoleId, string entity2Name, String entity2Id, string entity2RoleId, bool debugMode, Guid businessUnit)
        {
            var crmSvc = DynamicsConnection.GetCrmService(crmConnString, businessUnit);

            //Connections needs to be enabled for the entities:
            UpdateIsConnectionEnabledMetadata(entity1Name, crmSvc);
            UpdateIsConnectionEnabledMetadata(entity2Name, crmSvc);

            // The entity names act as logical names here and in the metadata lookups above, so the
            // same string must work for both.
            var connectionEntity = new Connection()
            {
                Record1Id = new EntityReference(entity1Name, new Guid(entity1Id)),
                Record2Id = new EntityReference(entity2Name, new Guid(entity2Id)),
            };

            // A role is attached only when its id was supplied. An empty role id leaves that side
            // of the connection without a role.
            if (!String.IsNullOrEmpty(entity1RoleId))
            {
                connectionEntity.Record1RoleId = new EntityReference("connectionrole", new Guid(entity1RoleId));
            }

            if (!String.IsNullOrEmpty(entity2RoleId))
            {
                connectionEntity.Record2RoleId = new EntityReference("connectionrole", new Guid(entity2RoleId));
            }

            return crmSvc.Create(connectionEntity);
        }

        private void UpdateIsConnectionEnabledMetadata(string entityName, CrmServiceClient client)
        {
            // EntityFilters.Attributes returns entity-level properties together with attribute
            // metadata, but only IsConnectionsEnabled is read here.
            var retrieveEntityRequest = new RetrieveEntityRequest()
            {
                EntityFilters = EntityFilters.Attributes,
                LogicalName = entityName
            };

            var entityResponse = (RetrieveEntityResponse)client.Execute(retrieveEntityRequest);
            var entity = entityResponse.EntityMetadata;

            // IsConnectionsEnabled is a managed property whose Value is changed in place. When the
            // property is null it is left alone, and an entity that is already enabled causes no
            // update request.
            if (entity.IsConnectionsEnabled != null && entity.IsConnectionsEnabled.Value != true)
            {
                entity.IsConnectionsEnabled.Value = true;

                // The whole retrieved metadata object is sent back, with only this flag changed.
                var updateEntityRequest = new UpdateEntityRequest()
                {
                    Entity = entity
                };

                client.Execute(updateEntityRequest);
            }
        }
    }
}
