/*
 * Associates two existing Dynamics records through a named relationship, as an action connector.
 * RunAsync reads the default connection string and the debug flag from the business unit's global
 * settings. It then picks the inputs out by their Ids, where one input may replace the connection
 * string, checks that none is empty, and hands them to CreateCrmRelationship. That method gets a
 * client from DynamicsConnection and calls Associate with the child as target and the parent as
 * the related record. Any exception becomes a message on the properties and an unsuccessful
 * result.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Intelledox.Extension;
using Intelledox.Extension.Action;
using System.Threading.Tasks;

namespace Dynamics365Extension
{
    internal class CreateRelationshipAction : ActionConnector
    {
        /// <summary>
        /// RunAsync knows an input only by its Id, so each Guid must stay equal to the one
        /// GetAvailableInputs lists beside its name. The names are what the example program matches
        /// session input names against.
        /// </summary>
        private Guid _inputId_ParentEntityType = new Guid("4a029108-200d-4f70-ba67-54551732ddde");
        private string _inputName_ParentEntityType = "Parent Entity Type";
        private Guid _inputId_ParentEntityId = new Guid("cdbfb90d-815f-424d-9535-8cb1e329dcda");
        private string _inputName_ParentEntityId = "Parent Entity Id";

        private Guid _inputId_ChildEntityType = new Guid("3a8643f2-91f1-478b-a84c-56a69fb04c0a");
        private string _inputName_ChildEntityType = "Child Entity Type";
        private Guid _inputId_ChildEntityId = new Guid("10579525-8d9e-4144-9aa2-046208479df5");
        private string _inputName_ChildEntityId = "Child Entity Id";

        private Guid _inputId_RelationshipType = new Guid("2bd2481e-cf26-4689-bd93-ddebb0dee8bf");
        private string _inputName_RelationshipType = "RelationshipType";
        private Guid _inputId_CrmConnectionString = new Guid("9EFA3EF5-88CD-4691-8CE0-11CCBA10AA73");
        private string _inputName_CrmConnectionString = "CRM Connection String";

        /// <summary>
        /// The example program finds this connector by Name, so 'Dynamics Create Relationship' is
        /// what a session step's 'action' must say.
        /// </summary>
        public override ExtensionIdentity ExtensionIdentity { get; protected set; } = new ExtensionIdentity
        {
            Id = new Guid("2c95babb-320b-4bad-b9b9-d77e2fde7811"),
            ModuleId = ExtensionSettings.ModuleId,
            Name = "Dynamics Create Relationship"
        };

        public override GlobalSettingIdentity GlobalSettingIdentity { get; protected set; } = new GlobalSettingIdentity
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
                    new AvailableInput(){Id = _inputId_ChildEntityId, Name = _inputName_ChildEntityId} ,
                    new AvailableInput(){Id = _inputId_ChildEntityType, Name = _inputName_ChildEntityType} ,
                    new AvailableInput(){Id = _inputId_CrmConnectionString, Name = _inputName_CrmConnectionString} ,
                    new AvailableInput(){Id = _inputId_ParentEntityId, Name = _inputName_ParentEntityId} ,
                    new AvailableInput(){Id = _inputId_ParentEntityType, Name = _inputName_ParentEntityType} ,
                    new AvailableInput(){Id = _inputId_RelationshipType, Name = _inputName_RelationshipType}
                };
        }

        public override async Task<ActionResult> RunAsync(ActionProperties properties)
        {
            // The result starts as unsuccessful and is set to success only after Associate has
            // returned.
            var result = new ActionResult() { Result = Intelledox.QAWizard.Design.ActionResultType.FinishedUnsuccessfully };
            try
            {
                // The global setting gives only the default. An input carrying the connection
                // string Id replaces it, even with an empty value, which then fails the first
                // check below.
                string DynamicsConnectionString = properties.GetGlobalSettingsValue<string>(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DefaultConnectionString, string.Empty);
                bool DebugMode = properties.GetGlobalSettingsValue<bool>(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DebugMode, false);
                if(DebugMode)
                {
                    CreateEntityAction.AddInfoMessage("Begin Create Relationship Action", properties);
                }

                string parentEntityType = "";
                string parentEntityId = "";
                string childEntityType = "";
                string childEntityId = "";
                string relationshipType = "";

                // An input whose Id is not listed here is ignored, and when one Id appears twice
                // the later value wins.
                foreach (ActionInput input in properties.ActionInputs)
                {
                    if (input.ElementTypeId == this._inputId_ParentEntityType) parentEntityType = input.OutputValue;
                    else if (input.ElementTypeId == this._inputId_ParentEntityId) parentEntityId = input.OutputValue;

                    else if (input.ElementTypeId == this._inputId_ChildEntityType) childEntityType = input.OutputValue;
                    else if (input.ElementTypeId == this._inputId_ChildEntityId) childEntityId = input.OutputValue;

                    else if (input.ElementTypeId == this._inputId_RelationshipType) relationshipType = input.OutputValue;

                    else if (input.ElementTypeId == this._inputId_CrmConnectionString) DynamicsConnectionString = input.OutputValue;
                }

                // The checks run in this order and the first null or empty value throws, so only
                // one missing input is reported per run.
                if (string.IsNullOrEmpty(DynamicsConnectionString)) throw new ApplicationException("No Dynamics connection string. Set a default in Manag before using the Dynamics action in Design.");
                if (string.IsNullOrEmpty(parentEntityType)) throw new ApplicationException("No Dynamics parent entity type. Check action properties in Design.");
                if (string.IsNullOrEmpty(parentEntityId)) throw new ApplicationException("No Dynamics parent entity ID. Check action properties in Design.");
                if (string.IsNullOrEmpty(childEntityType)) throw new ApplicationException("No Dynamics child entity type. Check action properties in Design.");
                if (string.IsNullOrEmpty(childEntityId)) throw new ApplicationException("No Dynamics child entity ID. Check action properties in Design.");
                if (string.IsNullOrEmpty(relationshipType)) throw new ApplicationException("No Dynamics relationship type name. Check action properties in Design.");

                // Create Relationship
                CreateCrmRelationship(DynamicsConnectionString, parentEntityType,
                    parentEntityId, childEntityType, childEntityId, relationshipType, DebugMode, properties.Context.BusinessUnitGuid);

                if (DebugMode)
                {
                    CreateEntityAction.AddInfoMessage("Associated parent '" + parentEntityType + "' with child '" + childEntityType + "'", properties);
                }

                result.Result = Intelledox.QAWizard.Design.ActionResultType.FinishedSuccessfully;
            }
            catch (System.Exception ex)
            {
                // Every exception ends here, so RunAsync never throws. That includes a
                // FormatException from an entity Id that is not a Guid and faults from the
                // service; the text is added with AddMessage.
                properties.AddMessage(ex.Message);
                result.Result = Intelledox.QAWizard.Design.ActionResultType.FinishedUnsuccessfully;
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
        /// The child record is the target of Associate and the parent is the only related record.
        /// Both Ids go through new Guid, which throws FormatException for text such as '42'.
        /// </summary>
        private void CreateCrmRelationship(string crmConnString, string parentEntityType, string parentEntityId,
            string childEntityType, string childEntityId, string relationshipType, bool debugMode, Guid businessUnit)
        {
            var client = DynamicsConnection.GetCrmService(crmConnString, businessUnit);

            // Associate N:N
            EntityReferenceCollection associatedEntities = new EntityReferenceCollection();
            // Both types are lower-cased, as CRM logical names are.
            associatedEntities.Add(new EntityReference(parentEntityType.ToLower(), new Guid(parentEntityId)));

            var relationship = new Microsoft.Xrm.Sdk.Relationship(relationshipType);
            // When both records share one entity type, the relationship is self-referencing. In
            // that case CRM needs the role set to tell which side is the primary record, and here
            // the parent is treated as Referenced. The comparison ignores case, so "Account" and
            // "account" are the same type.
            if (string.Equals(parentEntityType, childEntityType, StringComparison.OrdinalIgnoreCase))
            {
                relationship.PrimaryEntityRole = Microsoft.Xrm.Sdk.EntityRole.Referenced;
            }
            client.Associate(childEntityType.ToLower(), new Guid(childEntityId),
                relationship, associatedEntities);
        }
    }
}
