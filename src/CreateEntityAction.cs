/*
 * Creates a Dynamics 365 record from workflow action inputs and can attach the session's documents
 * to it as annotation records. RunAsync merges global defaults with per-action inputs into a
 * CrmEntitySettings object, validates them, and then takes one of two paths. CreateCrmEntity
 * connects to Dynamics at once, types each attribute from its metadata, creates the record and
 * handles duplicate-detection faults. CreateCrmEntityRequest contacts nothing: it queues create
 * requests with client-assigned ids, and attribute types guessed from the text, in an
 * OrganizationRequestCollection kept in the wizard session's property bag under a shared key. Both
 * paths use the same attribute helpers and attachment builders, and report progress through
 * AddInfoMessage when debug mode is on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Intelledox.Controller;
using Intelledox.Extension;
using Intelledox.Extension.Action;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;
using Microsoft.Xrm.Tooling.Connector;

namespace Dynamics365Extension
{
    /// <summary>
    /// The fields are only read after initialization, so each RunAsync call builds its own settings
    /// object. The static helpers receive every dependency, including the service and
    /// ActionProperties, as parameters.
    /// </summary>
    internal class CreateEntityAction : ActionConnector
    {
        /// <summary>
        /// Each input is a GUID and label pair. GetAvailableInputs publishes both, but RunAsync
        /// matches incoming ActionInput.ElementTypeId against the GUID alone. An input arriving
        /// with a GUID not listed here matches no branch and is ignored, while a label can change
        /// without affecting parsing.
        /// </summary>
        private Guid _inputId_EntityName    = new Guid("27f592c2-ef67-49a7-8881-1a02dbc42421");
        private string _inputName_EntityName = "Entity";

        /// <summary>
        /// Inputs labelled [true|false] are read with bool.Parse, except Transaction Mode. Any
        /// other text throws, and the action fails with the parse message.
        /// </summary>
        private Guid _inputId_AttachDocuments = new Guid("b6555f81-d678-4b43-8e0b-5eb4f6a83e3a");
        private string _inputName_AttachDocuments = "Attach Documents [true|false]";

        private Guid _inputId_AttachmentRelationshipName = new Guid("14a265dc-d054-457f-9e2d-fa605d778756");
        private string _inputName_AttachmentRelationshipName = "Attachment Relationship Name";

        private Guid _inputId_UpdateDuplicateOnCreate = new Guid("A3D11823-B0B9-4F2A-8D69-2F6AF3FEA80B");
        private string _inputName_UpdateDuplicateOnCreate = "Update duplicate on create [true|false]";
        
        private Guid _inputId_SuppressDuplicateDetection = new Guid("B382B81C-2F25-441A-83F4-4AFC15107BD9");
        private string _inputName_SuppressDuplicateDetection = "Suppress duplicate detection [true|false]";

        private Guid _inputId_EntityProperties = new Guid("8f06fe8d-57f3-46f9-9a07-a9120cb8b56a");
        /// <summary>
        /// The multiline text is turned into key/value pairs by EvaluateParameters. Each key is an
        /// attribute logical name, lowercased before use, and each value is text converted per
        /// attribute.
        /// </summary>
        private string _inputName_EntityProperties = "Entity properties [1 per line]";

        /// <summary>
        /// These pairs are applied to every attachment note. The special key attachmentname
        /// switches to per-file rows, where every value is a '|'-separated list.
        /// </summary>
        private Guid _inputId_AnnotationProperties = new Guid("19B50043-580D-4DD6-9C9E-7E7630F01F6A");
        private string _inputName_AnnotationProperties = "Annotation properties [1 per line]";
        
        /// <summary>
        /// The action input replaces the global default connection string. A connection string is
        /// required only outside transaction mode.
        /// </summary>
        private Guid _inputId_CrmConnectionString = new Guid("51A685ED-551B-4820-9DCB-16919E752005");
        private string _inputName_CrmConnectionString = "CRM Connection String";

        private Guid _inputId_ImpersonateUsername = new Guid("2956dac1-1d48-4379-9cc3-4261cd449dc4");
        private string _inputName_ImpersonateUsername = "Impersonate Username";

        /// <summary>
        /// True selects the queueing path, which builds requests in the session instead of calling
        /// Dynamics.
        /// </summary>
        private Guid _inputId_TransactionMode = new Guid("1f5d2aa6-0e23-49a4-aa0e-9370f821f146");
        private string _inputName_TransactionMode = "Transaction Mode [true|false]";

        /// <summary>
        /// Entity Id and Is Duplicate are the only two outputs. Both are set together on success.
        /// </summary>
        private Guid _outputId_EntityId = new Guid("52fd09bb-4db2-4d32-b906-8345a826085b");
        private string _outputName_EntityId = "Entity Id";

        private Guid _outputId_IsDuplicate = new Guid("95244574-0612-4ABF-9238-B11598AEF637");
        private string _outputName_IsDuplicate = "Is Duplicate";

        /// <summary>
        /// ModuleId comes from ExtensionSettings, so this action and its global settings are
        /// grouped under the same module.
        /// </summary>
        public override ExtensionIdentity ExtensionIdentity { get; protected set; } = new ExtensionIdentity()
        {
            Id = new Guid("b50c5356-42aa-47b9-87e4-13b653e29f71"),
            ModuleId = ExtensionSettings.ModuleId,
            Name = "Dynamics Create Entity"
        };

        /// <summary>
        /// RunAsync reads its defaults from the global settings registered under this identity,
        /// keyed by business unit.
        /// </summary>
        public override GlobalSettingIdentity GlobalSettingIdentity { get; protected set; } = new GlobalSettingIdentity()
        {
            Id = new Guid("f92542ad-fbc6-4c47-92b1-de5c8b286eaa"),
            ModuleId = ExtensionSettings.ModuleId,
            Name = "Dynamics 365 Connector"
        };

        public override List<GlobalSetting> GetAvailableGlobalSettings()
        {
            // RunAsync reads the global settings on this shared list by their globalSettingId_*
            // ids.
            return ExtensionSettings.GetAvailableGlobalSettings();
        }

        public override List<AvailableInput> GetAvailableInputs()
        {
            // All ten input pairs are listed. RunAsync matches by id, so the order here has no
            // effect on parsing.
            return new List<AvailableInput>
            {
                new AvailableInput
                {
                    Id = _inputId_AnnotationProperties, Name = _inputName_AnnotationProperties
                },
                new AvailableInput
                {
                    Id = _inputId_AttachDocuments, Name = _inputName_AttachDocuments
                },
                new AvailableInput
                {
                    Id = _inputId_AttachmentRelationshipName, Name = _inputName_AttachmentRelationshipName
                },
                new AvailableInput
                {
                    Id = _inputId_CrmConnectionString, Name = _inputName_CrmConnectionString
                },
                new AvailableInput
                {
                    Id = _inputId_EntityName, Name = _inputName_EntityName
                },
                new AvailableInput
                {
                    Id = _inputId_EntityProperties, Name = _inputName_EntityProperties
                },
                new AvailableInput
                {
                    Id = _inputId_ImpersonateUsername, Name = _inputName_ImpersonateUsername
                },
                new AvailableInput
                {
                    Id = _inputId_SuppressDuplicateDetection, Name = _inputName_SuppressDuplicateDetection
                },
                new AvailableInput
                {
                    Id = _inputId_UpdateDuplicateOnCreate, Name = _inputName_UpdateDuplicateOnCreate
                },
                new AvailableInput
                {
                    Id = _inputId_TransactionMode, Name = _inputName_TransactionMode
                }
            };
        }

        public override List<AvailableOutput> GetAvailableOutputs()
        {
            // Outputs are matched by id; RunAsync fills both on success.
            return new List<AvailableOutput>
            {
                new AvailableOutput
                {
                    Id = _outputId_EntityId, Name = _outputName_EntityId
                },
                new AvailableOutput
                {
                    Id = _outputId_IsDuplicate, Name = _outputName_IsDuplicate
                }
            };
        }

        /// <summary>
        /// The method is marked async but awaits nothing, so every Dynamics call runs synchronously
        /// before the task completes. The result starts as Failure and becomes Success only after
        /// both outputs are set. Every exception is caught here and turned into a message plus a
        /// Failure result rather than propagating.
        /// </summary>
        public override async System.Threading.Tasks.Task<ActionResult> RunAsync(ActionProperties properties)
        {
            System.Diagnostics.Stopwatch stopWatch = null;
            // isDebug copies settings.DebugMode out of the try block, where settings is scoped, so
            // the timing message after the handlers can still see it.
            bool isDebug = false;

            // Starting as Failure means any path that leaves the try early keeps Failure unless a
            // handler sets it.
            var result = new ActionResult() { Result = ActionResultType.Failure };

            try
            {
                // The Create operation marks these settings for record creation. All values below
                // are filled in before any Dynamics call.
                var settings = new CrmEntitySettings(CrmEntityOperations.Create);

                // Global settings are read first, per business unit, so any matching action input
                // in the loop below overwrites them. DebugMode and ForceImpersonate come only from
                // global settings; no action input changes them.
                settings.ConnectionString = properties.GetGlobalSettingsValue(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DefaultConnectionString, string.Empty);
                settings.DebugMode = properties.GetGlobalSettingsValue(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DebugMode, false);
                settings.ForceImpersonate = properties.GetGlobalSettingsValue(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_ForceImpersonate, false);
                settings.SuppressDuplicateDetection = properties.GetGlobalSettingsValue(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_SuppressDuplicateDetection, false);
                settings.UpdateDuplicate = properties.GetGlobalSettingsValue(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_UpdateDuplicateOnCreate, false);
                settings.TransactionMode = properties.GetGlobalSettingsValue(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DefaultTransactionMode, false);

                var entityProperties = string.Empty;
                var attachmentProperties = string.Empty;
                var attachmentRelationshipName = string.Empty;
                var outputs = new List<ActionOutput>();

                // Inputs with unrecognised ElementTypeIds are skipped. If the same id appears
                // twice, the later value wins, because each branch just assigns.
                foreach (ActionInput input in properties.ActionInputs)
                {
                    if (input.ElementTypeId == _inputId_EntityName)
                    {
                        settings.EntityName = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _inputId_EntityProperties)
                    {
                        entityProperties = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _inputId_AttachDocuments)
                    {
                        // bool.Parse ignores letter case and surrounding whitespace but throws on
                        // anything else, including null. The throw ends the loop before isDebug is
                        // set.
                        settings.AttachDocuments = bool.Parse(input.OutputValue);
                    }
                    else if (input.ElementTypeId == _inputId_AttachmentRelationshipName)
                    {
                        attachmentRelationshipName = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _inputId_AnnotationProperties)
                    {
                        attachmentProperties = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _inputId_SuppressDuplicateDetection)
                    {
                        settings.SuppressDuplicateDetection = bool.Parse(input.OutputValue);
                    }
                    else if (input.ElementTypeId == _inputId_UpdateDuplicateOnCreate)
                    {
                        settings.UpdateDuplicate = bool.Parse(input.OutputValue);
                    }
                    else if (input.ElementTypeId == _inputId_CrmConnectionString)
                    {
                        settings.ConnectionString = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _inputId_ImpersonateUsername)
                    {
                        settings.ImpersonateUsername = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _inputId_TransactionMode)
                    {
                        // Convert.ToBoolean returns false for a null string and otherwise parses
                        // like bool.Parse.
                        settings.TransactionMode = Convert.ToBoolean(input.OutputValue);
                    }
                }

                // Debug output starts only after all inputs are parsed, so the Begin message can
                // name the entity from the action input.
                if (settings.DebugMode)
                {
                    stopWatch = new System.Diagnostics.Stopwatch();
                    stopWatch.Start();
                    isDebug = true;

                    if (settings.TransactionMode)
                    {
                        AddInfoMessage(string.Format("Begin Create Entity Action (transaction mode) -- Entity '{0}'", settings.EntityName), properties);
                    }
                    else
                    {
                        AddInfoMessage(string.Format("Begin Create Entity Action -- Entity '{0}'", settings.EntityName), properties);
                    }
                }

                // ForceImpersonate fills the username from the current wizard user only when no
                // username was given; an explicit Impersonate Username input always wins.
                if (settings.ForceImpersonate && string.IsNullOrWhiteSpace(settings.ImpersonateUsername))
                {
                    settings.ImpersonateUsername = Intelledox.Controller.UserController.GetUser(properties.Context.UserGuid).Username;
                }

                // Both flag states are logged together, but only when at least one of them is on.
                if (settings.DebugMode && (settings.SuppressDuplicateDetection || settings.UpdateDuplicate))
                {
                    AddInfoMessage(string.Format("Suppress duplicate detection is '{0}'", settings.SuppressDuplicateDetection), properties);
                    AddInfoMessage(string.Format("Update duplicates on create is '{0}'", settings.UpdateDuplicate), properties);
                }

                // Transaction mode skips the connection-string check because
                // CreateCrmEntityRequest only queues requests and never opens a connection.
                if (!settings.TransactionMode)
                {
                    if (string.IsNullOrEmpty(settings.ConnectionString))
                    {
                        throw new ApplicationException("No Dynamics connection string. Set a default in Manage before using the Dynamics action in Design.");
                    }
                }

                if (string.IsNullOrEmpty(settings.EntityName))
                {
                    throw new ApplicationException("No Dynamics entity name. Check action properties in Design.");
                }

                // Entity properties are mandatory, while annotation properties may be empty and
                // are still passed to EvaluateParameters.
                if (string.IsNullOrEmpty(entityProperties))
                {
                    throw new ApplicationException("No Dynamics entity properties. Check action properties in Design.");
                }

                // The raw multiline texts become dictionaries only after validation. Answer-file
                // placeholders are expanded here, once per run.
                settings.EntityAttributes = CreateEntityAction.EvaluateParameters(entityProperties, properties.Context.Wizard);
                settings.AttachmentAttributes = CreateEntityAction.EvaluateParameters(attachmentProperties, properties.Context.Wizard);

                ActionOutput entityIdOutput = new ActionOutput();
                entityIdOutput.ID = _outputId_EntityId;
                entityIdOutput.Name = _outputName_EntityId;

                var isDuplicate = false;
                // isDuplicateString stays empty in transaction mode because no create has run yet,
                // so Is Duplicate is blank there rather than False.
                var isDuplicateString = string.Empty;

                Guid id;
                if (!settings.TransactionMode)
                {
                    // This call performs the create, the optional duplicate update and every
                    // attachment before returning the record id.
                    id = CreateCrmEntity(settings, properties, out isDuplicate);
                    isDuplicateString = isDuplicate.ToString();
                }
                else
                {
                    // The returned id is generated on the client and refers to a record that does
                    // not exist until the queued requests are executed.
                    id = CreateCrmEntityRequest(settings, properties);
                }

                // The Entity Id output carries either the real record id, a duplicate's id, or the
                // pre-assigned id in transaction mode.
                entityIdOutput.Value = id.ToString();
                outputs.Add(entityIdOutput);
                outputs.Add(new ActionOutput
                {
                    ID = _outputId_IsDuplicate, Name = _outputName_IsDuplicate, Value = isDuplicateString
                });
                
                result.Outputs = outputs;
                result.Result = ActionResultType.Success;
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                //Add dummy value outputs so that doesn't cause issues later in the online process
                var outputs = new List<ActionOutput>
                {
                    new ActionOutput { ID = _outputId_IsDuplicate, Name = _outputName_IsDuplicate, Value = "True" }
                };
                // Dynamics faults land here. CreateCrmEntity rethrows non-duplicate faults, and
                // duplicates when UpdateDuplicate is off; later calls can also fault. Any such
                // fault, duplicate or not, yields Is Duplicate = True and no Entity Id output.
                result.Outputs = outputs;

                // Report error.
                properties.AddMessage(ex.Message);
                result.Result = ActionResultType.Failure;
            }
            catch (Exception ex)
            {
                // Report error.
                properties.AddMessage(ex.Message);
                // Validation ApplicationExceptions, parse errors and other failures land here. The
                // exception message is reported, and no outputs are assigned.
                result.Result = ActionResultType.Failure;
            }

            // isDebug is set only after inputs parse. A parse failure therefore skips the timing
            // message, and stopWatch stays null.
            if (isDebug)
            {
                stopWatch.Stop();
                AddInfoMessage(string.Format("Create Entity Action completed in {0}ms.", stopWatch.ElapsedMilliseconds.ToString()), properties);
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
        /// Builds one annotation whose objectid points at the parent and creates it immediately
        /// through the service. Each call is independent, so notes from earlier documents remain if
        /// a later one fails.
        /// </summary>
        public static void AttachDocument(
            string Subject,
            string Filename,
            Dictionary<string, string> additionalAttributes,
            string DocumentBody,
            string parentEntityType,
            Guid parentEntityId,
            IOrganizationService serviceProxy,
            ActionProperties properties,
            bool debugMode)
        {
            Entity attachment = new Entity("annotation");
            attachment["subject"] = Subject;
            attachment["filename"] = Filename;
            attachment["documentbody"] = DocumentBody;
            attachment["isdocument"] = true;

            // The parent type is lowercased to match the logical name CreateCrmEntity used when
            // creating the record.
            attachment["objectid"] = new EntityReference(parentEntityType.ToLower(), parentEntityId);

            //Add multiple attachments
            if (additionalAttributes.ContainsKey("attachmentname"))
            {
                //Mirror datatable
                DataTable attachmentTable = new DataTable();
                // With attachmentname present, every value is a '|'-separated list, and the n-th
                // piece of each list belongs to the n-th attachment. The lists are laid out in a
                // DataTable with one string column per key.
                foreach (var key in additionalAttributes.Keys)
                {
                    attachmentTable.Columns.Add(key, typeof(string));
                }

                attachmentTable.BeginLoadData();
                // Rows are created only while reading the first key enumerated; later keys fill
                // existing rows by index. The first key's piece count therefore sets the row
                // count, and a later list with more pieces runs past Rows. RemoveEmptyEntries
                // drops empty pieces, shifting later ones into earlier rows. Example:
                // attachmentname 'a.pdf|b.docx' with subject 'One|Two' gives rows (a.pdf, One) and
                // (b.docx, Two).
                var IsFirst = true;
                foreach (var key in additionalAttributes.Keys)
                {
                    var rowCount = 0;
                    var arrCol = additionalAttributes[key].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in arrCol)
                    {
                        if (IsFirst)
                        {
                            var dr = attachmentTable.NewRow();
                            dr[key] = item.Trim();
                            attachmentTable.Rows.Add(dr);
                        }
                        else
                        {
                            attachmentTable.Rows[rowCount][key] = item.Trim();
                        }
                        rowCount++;
                    }
                    IsFirst = false;
                }
                attachmentTable.EndLoadData();

                // Rows are matched by exact, case-sensitive comparison with Filename, which is
                // display name plus extension. A document with no matching row gets no annotation.
                // Each matching row calls Create on the same attachment object, with earlier rows'
                // attributes still set.
                foreach (DataRow row in attachmentTable.Rows)
                {
                    //Find by filename
                    if (row["attachmentname"].ToString() == Filename)
                    {
                        //Use it
                        Dictionary<string, string> rowAttributes = new Dictionary<string, string>();
                        foreach (DataColumn col in attachmentTable.Columns)
                        {
                            if (col.ColumnName != "attachmentname")
                            {
                                // Cells a shorter list never filled hold DBNull, which turns into
                                // an empty string here. AddAttributes then skips that empty value.
                                rowAttributes.Add(col.ColumnName, row[col.ColumnName].ToString());
                            }
                        }

                        // The metadata-based overload types each row value against the annotation
                        // schema, costing one metadata request per attribute.
                        CreateEntityAction.AddAttributes(rowAttributes, properties, debugMode, serviceProxy, attachment);

                        //Upload attachment
                        attachment.Id = serviceProxy.Create(attachment);
                    }
                }
            }
            else
            {
                // Without attachmentname, the whole dictionary is applied unchanged, so every
                // document's note gets the same extra attributes.
                CreateEntityAction.AddAttributes(additionalAttributes, properties, debugMode, serviceProxy, attachment);

                //Upload attachment
                attachment.Id = serviceProxy.Create(attachment);
            }
        }

        /// <summary>
        /// Creates the annotation without objectid and links it afterwards by associating it with
        /// relatedEntities through the named relationship. This takes two service calls, and the
        /// note already exists if Associate fails. The collection passed by ref is only read.
        /// </summary>
        public static void AttachDocument(
            string Subject,
            string Filename,
            Dictionary<string, string> additionalAttributes,
            string DocumentBody,
            string RelationshipName,
            ref EntityReferenceCollection relatedEntities,
            IOrganizationService serviceProxy,
            ActionProperties properties,
            bool debugMode)
        {
            Entity attachment = new Entity("annotation");
            attachment["subject"] = Subject;
            attachment["filename"] = Filename;
            attachment["documentbody"] = DocumentBody;
            attachment["isdocument"] = true;

            CreateEntityAction.AddAttributes(additionalAttributes, properties, debugMode, serviceProxy, attachment);

            //Upload attachment
            attachment.Id = serviceProxy.Create(attachment);

            //Relate entities
            Relationship relationship = new Relationship(RelationshipName);
            // Association runs after Create because it needs the new annotation's id returned by
            // the service.
            serviceProxy.Associate("annotation", attachment.Id, relationship, relatedEntities);
        }

        public static Dictionary<string, string> EvaluateParameters(string processedParams, WizardSession wizard)
        {
            var newAttributes = MultilineParameters.ExtractParameters(processedParams);
            // A value equal to [IntelledoxAnswerFile], in any letter case, is replaced by the
            // session's answers serialized as XML, so one attribute can carry the whole answer
            // file. The dictionary uses the default case-sensitive key comparison, which is why
            // lookups such as "attachmentname" need that exact lowercase key.
            return newAttributes.ToDictionary(
                    g => g.Key,
                    g => g.Value.ToLower().Equals("[intelledoxanswerfile]") ? wizard.WizardToString(AnswerFileFormat.Xml) : g.Value
                )
                ;
        }

        public static void AddInfoMessage(string message, ActionProperties properties)
        {
            // Messages are prefixed with the action's model name and added to the wizard at Info
            // level. Errors go through properties.AddMessage instead.
            properties.Context.Wizard.AddMessage(new Message(properties.Action.ActionModel.Name + ": " + message, MessageLevel.Info));
        }

        /// <summary>
        /// Used when a live service exists. For every non-empty value it fetches the attribute's
        /// metadata in one RetrieveAttribute round trip, then converts the text to the type that
        /// attribute type needs. Keys are lowercased before both the metadata request and the
        /// assignment.
        /// </summary>
        public static void AddAttributes(Dictionary<string, string> attributes, ActionProperties properties, bool debugMode, IOrganizationService serviceProxy, Entity entity)
        {
            string entityName = entity.LogicalName;
            // value is shared by the Owner, Customer and Lookup cases. Each case assigns it
            // through TryParse before use.
            Guid value;

            foreach (var attribute in attributes)
            {
                // Null and empty values are skipped, so an empty answer never clears a field. Text
                // fields are cleared with the {null} sentinel instead.
                if (string.IsNullOrEmpty(attribute.Value))
                {
                    if (debugMode)
                    {
                        AddInfoMessage("Ignoring set attribute '" + attribute.Key + "' to empty value", properties);
                    }
                }
                else
                {
                    string key = attribute.Key.ToLower();
                    string attributeValue = attribute.Value;

                    if (debugMode)
                    {
                        AddInfoMessage("Set attribute '" + attribute.Key + "' to value '" + attributeValue + "'", properties);
                    }

                    var attributeTypeRequest = new RetrieveAttributeRequest { EntityLogicalName = entityName, LogicalName = key };
                    var attributeTypeResponse = (RetrieveAttributeResponse)serviceProxy.Execute(attributeTypeRequest);

                    var attributeType = attributeTypeResponse.AttributeMetadata.AttributeType;

                    // When metadata reports no attribute type, the raw string is stored unchanged.
                    if (attributeType != null)
                    {
                        switch (attributeType.Value)
                        {
                            case AttributeTypeCode.Memo:
                            case AttributeTypeCode.String:
                            case AttributeTypeCode.EntityName:
                                // The sentinel is compared case-insensitively here, so {NULL} also
                                // stores an empty string.
                                if (attributeValue.ToLower() == "{null}")
                                {
                                    entity[key] = string.Empty;
                                }
                                else
                                {
                                    entity[key] = attribute.Value;
                                }

                                break;
                            // Numeric, boolean and date parses use the current culture and throw
                            // on bad text. The exception leaves this method and fails the action.
                            case AttributeTypeCode.BigInt:
                                entity[key] = long.Parse(attributeValue);
                                break;
                            case AttributeTypeCode.Integer:
                                entity[key] = int.Parse(attributeValue);
                                break;
                            case AttributeTypeCode.Boolean:
                                entity[key] = bool.Parse(attributeValue);
                                break;
                            case AttributeTypeCode.DateTime:
                                entity[key] = DateTime.Parse(attributeValue);
                                break;
                            case AttributeTypeCode.Decimal:
                                entity[key] = decimal.Parse(attributeValue);
                                break;
                            case AttributeTypeCode.Money:
                                // Money text is an amount, optionally followed by a space and an
                                // ISO currency code. '250.50 EUR' stores 250.50 and looks up the
                                // EUR currency. Without a code, defaultIso stays empty and
                                // GetGuidofCurrency returns the first currency its unfiltered
                                // query yields. The reference is written to transactioncurrencyid
                                // on this entity, so with several money fields the last one
                                // processed sets it.
                                string[] moneyBits = attributeValue.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                String defaultIso = "";
                                if (moneyBits.Length > 1)
                                {
                                    defaultIso = moneyBits[1];
                                }
                                defaultIso = defaultIso.ToUpper().Trim();
                                entity["transactioncurrencyid"] = new EntityReference("transactioncurrency", CreateEntityAction.GetGuidofCurrency(serviceProxy, defaultIso));

                                decimal number = decimal.Parse(moneyBits[0]);
                                entity[key] = new Money(number);
                                break;
                            case AttributeTypeCode.Double:
                                entity[key] = double.Parse(attributeValue);
                                break;
                            case AttributeTypeCode.Uniqueidentifier:
                                entity[key] = new Guid(attributeValue);
                                break;
                            case AttributeTypeCode.Owner:
                                // If the text is not a GUID, TryParse leaves Guid.Empty and the
                                // reference is still assigned.
                                Guid.TryParse(attributeValue, out value);
                                entity[key] = new EntityReference("owner", value);
                                break;
                            case AttributeTypeCode.Customer:
                                // '<id>:contact', in any letter case, targets a contact. Any other
                                // suffix, or no colon, targets an account.
                                string customerType = "account";
                                if (attributeValue.Contains(":"))
                                {
                                    // account or contact
                                    String customerId = attributeValue.Split(new char[] { ':' })[0].Trim();
                                    if (attributeValue.Split(new char[] { ':' })[1].Trim().ToLower().Equals("contact", StringComparison.OrdinalIgnoreCase))
                                    {
                                        customerType = "contact";
                                    }
                                    Guid.TryParse(customerId, out value);
                                }
                                else
                                {
                                    Guid.TryParse(attributeValue, out value);
                                }
                                entity[key] = new EntityReference(customerType, value);
                                break;
                            case AttributeTypeCode.Lookup:
                                // '<id>:<entity>' targets the named entity, lowercased, and only
                                // the first two colon-separated parts are read. Without a colon,
                                // the reference uses this entity's own logical name.
                                if (attributeValue.Contains(":"))
                                {
                                    //Guid:Type
                                    String lookupId = attributeValue.Split(new char[] { ':' })[0].Trim();
                                    string entityTypeName = attributeValue.Split(new char[] { ':' })[1].Trim().ToLower();
                                    Guid.TryParse(lookupId, out value);
                                    entity[key] = new EntityReference(entityTypeName, value);
                                }
                                else
                                {
                                    Guid.TryParse(attributeValue, out value);
                                    entity[key] = new EntityReference(entityName, value);
                                }
                                break;
                            case AttributeTypeCode.Picklist:
                            case AttributeTypeCode.State:
                            case AttributeTypeCode.Status:
                                // Picklist, state and status values are integer option values,
                                // e.g. '2' becomes OptionSetValue 2; labels are not accepted.
                                var optionSetValue = new OptionSetValue(int.Parse(attributeValue));
                                entity[key] = optionSetValue;
                                break;
                            default:
                                // Types not listed above receive the raw string.
                                entity[key] = attributeValue;
                                break;
                        }
                    }
                    else
                    {
                        entity[key] = attributeValue;
                    }
                }
            }
        }

        /// <summary>
        /// Used in transaction mode and by CreateAttachmentEntity, where no service is available.
        /// Types are guessed by SetAttributeFromString, so a value's written form, not the schema,
        /// decides its type.
        /// </summary>
        public static void AddAttributes(Dictionary<string, string> attributes, ActionProperties properties, bool debugMode, Entity entity)
        {
            string entityName = entity.LogicalName;
            foreach (var attribute in attributes)
            {
                if (string.IsNullOrEmpty(attribute.Value))
                {
                    if (debugMode)
                    {
                        AddInfoMessage("Ignoring set attribute '" + attribute.Key + "' to empty value", properties);
                    }
                }
                else
                {
                    string key = attribute.Key.ToLower();
                    string attributeValue = attribute.Value;

                    if (debugMode)
                    {
                        AddInfoMessage("Set attribute '" + attribute.Key + "' to value '" + attributeValue + "'", properties);
                    }

                    CreateEntityAction.SetAttributeFromString(key, attributeValue, ref entity);
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first match decides the type, so reordering changes
        /// results: quotes, booleans, explicit prefixes, any date text, colon forms, GUID, int,
        /// long, decimal, double, then plain string. With '.' as the culture's decimal separator,
        /// '42' becomes int 42, '5000000000' overflows int and becomes long, and '1.5' becomes
        /// decimal before double is tried.
        /// </summary>
        public static void SetAttributeFromString(string key, string value, ref Entity entity)
        {
            //Test what data type does in have
            if (value.StartsWith("\"") && value.EndsWith("\""))
            {
                // TrimStart and TrimEnd remove every leading and trailing quote, so '""x""' gives
                // x. Quoting is the only way to keep text such as true or 42 as a string.
                value = value.TrimStart('"').TrimEnd('"');

                // This {null} comparison is case-sensitive, unlike the metadata path.
                if (value == "{null}")
                {
                    value = string.Empty;
                }
                
                entity[key] = value;
            }
            else if (bool.TryParse(value, out var outBool))
            {
                // 'true' or 'false' in any case becomes a bool, so a text field needs quotes to
                // hold those words.
                entity[key] = outBool;
            }
            //Special type prefixes
            else if (value.StartsWith("(date)", StringComparison.OrdinalIgnoreCase) || value.StartsWith("(datetime)", StringComparison.OrdinalIgnoreCase))
            {
                var dateString = string.Empty;
                if (value.StartsWith("(date)", StringComparison.OrdinalIgnoreCase))
                {
                    // The substrings skip the 6-character "(date)" and 10-character "(datetime)"
                    // prefixes. DateTime.Parse then throws on bad text, unlike the TryParse
                    // branches.
                    dateString = value.Substring(6);
                }
                else
                {
                    dateString = value.Substring(10);
                }

                entity[key] = DateTime.Parse(dateString);
                return;
            }
            else if (value.StartsWith("(c)", StringComparison.OrdinalIgnoreCase))
            {
                // After the prefix, the text is trimmed and only the first space-separated token
                // is used. '(c) 99.95 USD' stores Money 99.95 and sets no currency reference on
                // this path. A failed parse, or nothing after the prefix, stores 0.
                decimal.TryParse(value.Substring(3).Trim().Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), out var outDec);
                entity[key] = new Money(outDec);

                return; //done
            }
            else if (value.StartsWith("(d)", StringComparison.OrdinalIgnoreCase))
            {
                // The '(d)' prefix forces double. A failed parse stores 0.
                value = value.Substring(3).Trim();
                double.TryParse(value, out var outDouble);
                entity[key] = outDouble;

                return; //done
            }
            //Set value
            else if (DateTime.TryParse(value, out var outDateTime))
            {
                // This runs before the colon and numeric checks, so any text the current culture
                // reads as a date or time becomes a DateTime without a prefix.
                entity[key] = outDateTime;
            }
            //Maybe it's a formatted value
            else if (value.Contains(":"))
            {
                //2 bit
                string[] bits = value.Split(new char[] { ':' }, 2);
                // Split is limited to two parts, so everything after the first colon stays in
                // otherString.
                var formatString = bits[0];
                var otherString = bits[1];

                // '<id>:account' gives an EntityReference to account. The entity name is used as
                // written, not lowercased as on the metadata path.
                if (Guid.TryParse(formatString, out var outGuid))
                {
                    entity[key] = new EntityReference(otherString, outGuid);
                }
                else if (int.TryParse(formatString, out var outInt2))
                {
                    // '3:picklist' gives OptionSetValue 3. An integer with any other suffix, such
                    // as '3:other', is stored as the whole original string.
                    if (otherString.Equals("picklist", StringComparison.OrdinalIgnoreCase)
                     || otherString.Equals("state", StringComparison.OrdinalIgnoreCase)
                     || otherString.Equals("status", StringComparison.OrdinalIgnoreCase))
                    {
                        entity[key] = new OptionSetValue(outInt2);
                    }
                    else
                    {
                        entity[key] = value;
                    }
                }
                else
                {
                    entity[key] = value;
                }
            }
            else if (Guid.TryParse(value, out var outGuid2))
            {
                //Just a guid
                entity[key] = outGuid2;
            }
            else if (int.TryParse(value, out var outInt))
            {
                // Whole numbers that fit in 32 bits become int, before long is tried.
                entity[key] = outInt;
            }
            else if (long.TryParse(value, out var outLong))
            {
                entity[key] = outLong;
            }
            else if (decimal.TryParse(value, out var outDecimal))
            {
                // Decimal is tried before double, so ordinary fractional text becomes decimal and
                // double is reached only for values decimal cannot hold.
                entity[key] = outDecimal;
            }
            else if (double.TryParse(value, out var outDouble2))
            {
                entity[key] = outDouble2;
            }
            else
            {
                //Just a plain old string
                if (value == "{null}")
                {
                    // The same case-sensitive {null} sentinel applies to unquoted text that
                    // matched nothing else.
                    value = string.Empty;
                }

                entity[key] = value;
            }
        }

        /// <summary>
        /// Returns the id of the first transactioncurrency whose isocurrencycode equals the code.
        /// An empty code adds no condition, so the first currency returned is used. With no
        /// results, Guid.Empty is returned.
        /// </summary>
        private static Guid GetGuidofCurrency(IOrganizationService serviceProxy, string currencyCode)
        {
            Guid value = new Guid();

            FilterExpression filter = new FilterExpression();

            if (!string.IsNullOrEmpty(currencyCode))
            {
                filter.AddCondition(new ConditionExpression() { AttributeName = "isocurrencycode", Operator = ConditionOperator.Equal, Values = { currencyCode } });
            }
            QueryExpression query = new QueryExpression()
            {
                EntityName = "transactioncurrency",
                ColumnSet = new ColumnSet("transactioncurrencyid"),
                Criteria = filter
            };

            // Only the id column is requested, since the caller needs nothing else from the
            // currency.
            var entities = serviceProxy.RetrieveMultiple(query).Entities;
            if (entities.Count > 0)
            {
                value = entities[0].Id;
            }

            return value;
        }

        /// <summary>
        /// Connects with the configured string and impersonated user, creates the record with
        /// metadata-typed attributes, optionally updates a detected duplicate instead, then
        /// attaches documents to whichever record id results. isDuplicate is reported only when the
        /// method returns normally.
        /// </summary>
        private Guid CreateCrmEntity(CrmEntitySettings settings, ActionProperties properties, out bool isDuplicate)
        {
            Guid entityId = Guid.Empty;
            isDuplicate = false;

            //Connect to the CRM web service using a connection string.
            CrmServiceClient serviceProxy = DynamicsConnection.GetCrmService(settings.ConnectionString, properties.Context.BusinessUnitGuid, settings.ImpersonateUsername);

            serviceProxy.OrganizationServiceProxy.EnableProxyTypes();

            //Create entity
            Entity entity = new Entity(settings.EntityName.ToLower());

            //Setup entity attributes
            CreateEntityAction.AddAttributes(settings.EntityAttributes, properties, settings.DebugMode, serviceProxy, entity);

            //Create the entity
            CreateRequest createEntityReq = new CreateRequest() { Target = entity };
            // SuppressDuplicateDetection is a standard optional CreateRequest parameter. When
            // false, active duplicate detection rules can reject the create with a fault, which
            // the handler below inspects.
            createEntityReq.Parameters.Add("SuppressDuplicateDetection", settings.SuppressDuplicateDetection);

            try
            {
                entityId = ((CreateResponse)serviceProxy.Execute(createEntityReq)).id;
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                if (settings.DebugMode)
                {
                    CreateEntityAction.AddInfoMessage(string.Format("OrganizationServiceFault error: {0}", ex.Message), properties);
                }

                // A duplicate is recognised only by the word "duplicate" in the fault message. Any
                // other fault is thrown on to RunAsync.
                if (ex.Message.ToLower().Contains("duplicate"))
                {
                    if (settings.DebugMode)
                    {
                        CreateEntityAction.AddInfoMessage(string.Format("Failed to create because duplicate already exists: {0}", ex.Message), properties);
                    }

                    isDuplicate = true;

                    // The duplicate path continues only when updates are allowed. Otherwise the
                    // fault goes on to RunAsync.
                    if (!settings.UpdateDuplicate)
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }

            if (isDuplicate)
            {
                if (settings.UpdateDuplicate)
                {
                    // Asks Dynamics for records matching the unsaved entity, taking the first page
                    // of at most 50. Only the first match is used.
                    RetrieveDuplicatesRequest retrieveDuplicatesRequest = new RetrieveDuplicatesRequest
                    {
                        BusinessEntity = entity,
                        MatchingEntityName = entity.LogicalName,
                        PagingInfo = new PagingInfo()
                        {
                            PageNumber = 1,
                            Count = 50,
                        }
                    };

                    if (settings.DebugMode)
                    {
                        CreateEntityAction.AddInfoMessage("Requesting duplicates", properties);
                    }

                    var retrieveDuplicatesResponse = (RetrieveDuplicatesResponse)serviceProxy.Execute(retrieveDuplicatesRequest);
                    if (settings.DebugMode)
                    {
                        CreateEntityAction.AddInfoMessage(string.Format("There are {0} duplicates", retrieveDuplicatesResponse.DuplicateCollection.Entities.Count), properties);
                    }

                    // If no duplicate comes back, Entities[0] throws and the action fails through
                    // RunAsync's general handler.
                    entityId = retrieveDuplicatesResponse.DuplicateCollection.Entities[0].Id;

                    // Perform BUP on the duplicate so that the duplicate is either replaced with the new version or updated with some values not contained in the existing duplicate.
                    entity.Id = entityId;

                    if (settings.DebugMode)
                    {
                        CreateEntityAction.AddInfoMessage(string.Format("Updating entity {0}", entity.Id), properties);
                    }

                    // The existing record is updated with the same attribute values, so the
                    // returned id and any attachments below belong to the duplicate rather than a
                    // new record.
                    serviceProxy.Update(entity);
                }
            }
            else
            {
                if (settings.DebugMode)
                {
                    CreateEntityAction.AddInfoMessage("Created Entity '" + settings.EntityName + "' with id '" + entityId.ToString() + "'", properties);
                }
            }

            // Attachments are added after the create or update, so they always use the final
            // entityId.
            if (settings.AttachDocuments)
            {
                EntityReferenceCollection relatedEntities = new EntityReferenceCollection();
                relatedEntities.Add(new EntityReference(settings.EntityName.ToLower(), entityId));

                Dictionary<string, string> dict = settings.AttachmentAttributes;

                // A document counts as generated when its ProjectDocumentGuid matches the
                // DocumentGuid of a template among the wizard's documents. Everything else in
                // properties.Documents is treated as uploaded.
                Func<Document, bool> predicate = x => properties.Context.Wizard.Documents.FirstOrDefault(z => z.DocumentTemplateModel.DocumentGuid.Equals(x.ProjectDocumentGuid)) != null;

                var documentsCreated = properties.Documents.Where(predicate);

                foreach (var doc in documentsCreated)
                {
                    if (settings.DebugMode)
                    {
                        CreateEntityAction.AddInfoMessage(string.Format("Attaching generated document '{0}'", doc.DisplayName), properties);
                    }

                    // Each document is read fully into memory and base64-encoded, because the
                    // annotation's documentbody field stores file content as base64 text.
                    using (Stream stream = properties.GetDocumentStream(doc))
                    {
                        using (MemoryStream memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);
                            AttachDocument(
                                 doc.DisplayName,
                                 doc.DisplayName + doc.Extension,
                                 dict,
                                 Convert.ToBase64String(memory.ToArray()),
                                 settings.EntityName,
                                 entityId,
                                 serviceProxy,
                                 properties,
                                 settings.DebugMode);
                        }
                    }
                }

                // Orders uploaded files by the position of the file upload question whose content
                // item matches the document, so notes follow question order. A document with no
                // matching question gets -1 from FindIndex and sorts first.
                int CompareDocuments(Document x)
                {
                    return properties.Context.Wizard.Questions.FindIndex(z => CreateEntityAction.IsFileUploadQuestion(z) && (z as ContentLibraryQuestion).ContentItemGuid == x.DocumentId);
                }

                // Except re-runs the lazy Where with the same predicate, so the generated and
                // uploaded split stays consistent. It also drops repeated Document instances.
                var uploaded = properties.Documents.Except(documentsCreated);

                foreach (var doc in uploaded.OrderBy(CompareDocuments))
                {
                    //Attach any other documents that were uploaded and have not been processed as above.
                    if (settings.DebugMode)
                    {
                        CreateEntityAction.AddInfoMessage(string.Format("Attaching uploaded file '{0}'.", doc.DisplayName), properties);
                    }

                    using (Stream stream = properties.GetDocumentStream(doc))
                    {
                        using (MemoryStream memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);
                            AttachDocument(
                                doc.DisplayName,
                                doc.DisplayName + doc.Extension,
                                dict,
                                Convert.ToBase64String(memory.ToArray()),
                                settings.EntityName,
                                entityId,
                                serviceProxy,
                                properties,
                                settings.DebugMode);
                        }
                    }
                }
            }

            return entityId;
        }

        /// <summary>
        /// Queues a CreateRequest for the record, then one for each attachment, in the session's
        /// shared request collection without contacting Dynamics. It returns the client-assigned id
        /// used in all of them.
        /// </summary>
        private Guid CreateCrmEntityRequest(CrmEntitySettings settings, ActionProperties properties)
        {
            // Dynamics accepts a caller-supplied id on create, so generating it here lets queued
            // attachments and later actions refer to the record before the requests run.
            var entityFakeId = Guid.NewGuid();
            
            //check if OrganizationRequestCollection exists in Property Bag
            object requestObject = null;
            OrganizationRequestCollection requests = null;
            // A missing key or a null entry both start a new collection. Otherwise requests from
            // earlier actions in the session are kept and appended to.
            if (properties.Context.Wizard.SessionPropertyBag.ContainsKey(ExtensionSettings.TransactionPropertyName))
            {
                requestObject = properties.Context.Wizard.SessionPropertyBag[ExtensionSettings.TransactionPropertyName];
            }

            // if it's not their, then put it in (continue if they are)
            if (requestObject == null)
            {
                requests = new OrganizationRequestCollection();
            }
            else
            {
                requests = (OrganizationRequestCollection)requestObject;
            }

            // When no id attribute name is set, it is derived from the entity name: ' Account '
            // gives 'accountid'.
            if (string.IsNullOrEmpty(settings.EntityIdName))
            {
                //LEGACY
                settings.EntityIdName = settings.EntityName.Trim().ToLower() + "id";
            }

            //Setup new entity
            Entity entity = new Entity(settings.EntityName.ToLower());
            entity.Id = entityFakeId;
            // Without a service, attribute types are inferred from their text, so the same input
            // can be typed differently than on the live path. A Money field needs '(c) 250' here
            // but takes '250 USD' there.
            CreateEntityAction.AddAttributes(settings.EntityAttributes, properties, settings.DebugMode, entity);

            CreateRequest createEntityReq = new CreateRequest() { Target = entity };
            createEntityReq.Parameters.Add("SuppressDuplicateDetection", settings.SuppressDuplicateDetection);

            // The record's request is added before its attachments', so in the collection the
            // parent precedes the notes that point at it.
            requests.Add(createEntityReq);

            if (settings.DebugMode)
            {
                CreateEntityAction.AddInfoMessage("Create Entity Request in transaction mode '" + settings.EntityName + "' with id '" + entityFakeId.ToString() + "'", properties);
            }

            if (settings.AttachDocuments)
            {
                //Uploaded documents has a custom ordering, need to sort them in compared to the rest of the questions in the session.
                Func<Document, bool> predicate = x => properties.Context.Wizard.Documents.FirstOrDefault(z => z.DocumentTemplateModel.DocumentGuid.Equals(x.ProjectDocumentGuid)) != null;
                var documentsCreated = properties.Documents.Where(predicate);

                foreach (var doc in documentsCreated)
                {
                    if (settings.DebugMode)
                    {
                        CreateEntityAction.AddInfoMessage(string.Format("Attaching generated document '{0}'", doc.DisplayName), properties);
                    }

                    using (Stream stream = properties.GetDocumentStream(doc))
                    {
                        using (MemoryStream memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);

                            Dictionary<string, string> dict = settings.AttachmentAttributes;

                            // Each note's objectid points at the pre-assigned record id rather
                            // than a created record.
                            Entity attachment = CreateAttachmentEntity(
                                 doc.DisplayName,
                                 doc.DisplayName + doc.Extension,
                                 dict,
                                 Convert.ToBase64String(memory.ToArray()),
                                 settings.EntityName,
                                 entityFakeId,
                                 properties,
                                 settings.DebugMode);

                            // Attachment requests carry no SuppressDuplicateDetection parameter,
                            // unlike the record's request.
                            CreateRequest createAttachmentReq = new CreateRequest() { Target = attachment };

                            requests.Add(createAttachmentReq);
                        }
                    }
                }

                int CompareDocuments(Document x)
                {
                    return properties.Context.Wizard.Questions.FindIndex(z => CreateEntityAction.IsFileUploadQuestion(z) && (z as ContentLibraryQuestion).ContentItemGuid == x.DocumentId);
                }

                var uploaded = properties.Documents.Except(documentsCreated);

                // Uploaded files use the same question-order sorting as the live path, so both
                // paths queue notes in the same order.
                foreach (var doc in uploaded.OrderBy(CompareDocuments))
                {
                    //Attach any other documents that were uploaded and have not been processed as above.
                    if (settings.DebugMode)
                    {
                        CreateEntityAction.AddInfoMessage(string.Format("Attaching uploaded file '{0}'.", doc.DisplayName), properties);
                    }

                    using (Stream stream = properties.GetDocumentStream(doc))
                    {
                        using (MemoryStream memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);

                            Dictionary<string, string> dict = settings.AttachmentAttributes;

                            Entity attachment = CreateAttachmentEntity(
                                 doc.DisplayName,
                                 doc.DisplayName + doc.Extension,
                                 dict,
                                 Convert.ToBase64String(memory.ToArray()),
                                 settings.EntityName,
                                 entityFakeId,
                                 properties,
                                 settings.DebugMode);

                            CreateRequest createAttachmentReq = new CreateRequest() { Target = attachment };

                            requests.Add(createAttachmentReq);
                        }
                    }
                }
            }

            //More efficient to add new item to the property bag rather than go through the above routine again given it gets put in by reference
            properties.Context.Wizard.SessionPropertyBag[ExtensionSettings.TransactionPropertyName] = requests;

            // The pre-assigned id becomes the Entity Id output even though the record is only
            // queued.
            return entityFakeId;
        }

        /// <summary>
        /// Builds, but does not send, the annotation for one document, with the same attachmentname
        /// row logic as AttachDocument. Attributes are typed from their text because no service is
        /// passed.
        /// </summary>
        public static Entity CreateAttachmentEntity(
            string Subject,
            string Filename,
            Dictionary<string, string> additionalAttributes,
            string DocumentBody,
            string parentEntityType,
            Guid parentEntityId,
            ActionProperties properties,
            bool debugMode)
        {
            Entity attachment = new Entity("annotation");
            // A fresh id per note gives each queued request a distinct, known target.
            attachment.Id = Guid.NewGuid();
            attachment["subject"] = Subject;
            attachment["filename"] = Filename;
            attachment["documentbody"] = DocumentBody;
            attachment["isdocument"] = true;

            attachment["objectid"] = new EntityReference(parentEntityType.ToLower(), parentEntityId);

            //Add multiple attachments
            if (additionalAttributes.ContainsKey("attachmentname"))
            {
                //Mirror datatable
                DataTable attachmentTable = new DataTable();
                foreach (var key in additionalAttributes.Keys)
                {
                    attachmentTable.Columns.Add(key, typeof(string));
                }

                attachmentTable.BeginLoadData();
                var IsFirst = true;
                foreach (var key in additionalAttributes.Keys)
                {
                    var rowCount = 0;
                    // As in AttachDocument, the first key's pieces create the rows and later lists
                    // fill them by index.
                    var arrCol = additionalAttributes[key].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in arrCol)
                    {
                        if (IsFirst)
                        {
                            var dr = attachmentTable.NewRow();
                            dr[key] = item.Trim();
                            attachmentTable.Rows.Add(dr);
                        }
                        else
                        {
                            attachmentTable.Rows[rowCount][key] = item.Trim();
                        }
                        rowCount++;
                    }
                    IsFirst = false;
                }
                attachmentTable.EndLoadData();

                // Each matching row's attributes are applied in turn to the single returned
                // entity, so later rows for the same file name overwrite earlier values. With no
                // matching row, the note carries only subject, filename, body and parent link.
                foreach (DataRow row in attachmentTable.Rows)
                {
                    //Find by filename
                    if (row["attachmentname"].ToString() == Filename)
                    {
                        //Use it
                        Dictionary<string, string> rowAttributes = new Dictionary<string, string>();
                        foreach (DataColumn col in attachmentTable.Columns)
                        {
                            if (col.ColumnName != "attachmentname")
                            {
                                rowAttributes.Add(col.ColumnName, row[col.ColumnName].ToString());
                            }
                        }

                        CreateEntityAction.AddAttributes(rowAttributes, properties, debugMode, attachment);
                    }
                }
            }
            else
            {
                CreateEntityAction.AddAttributes(additionalAttributes, properties, debugMode, attachment);
            }

            // The caller wraps the returned entity in a CreateRequest.
            return attachment;
        }

        private static bool IsFileUploadQuestion(Question question)
        {
            // Only file questions shown as a document or an image qualify. The callers cast such
            // questions to ContentLibraryQuestion to read ContentItemGuid.
            return question.QuestionModel.QuestionTypeID == QuestionType.QuestionTypeEnum.File &&
                    (question.QuestionModel.DisplayType == QuestionDisplayType.Document ||
                    question.QuestionModel.DisplayType == QuestionDisplayType.Image);
        }
    }
}
