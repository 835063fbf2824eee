/*
 * Updates one existing CRM record as a workflow action, and can also attach the run's documents to
 * it as notes. RunAsync reads global defaults for the business unit and lets the action's inputs
 * override some of them. It then checks the required values, evaluates the property text into
 * key/value maps and picks a path. UpdateCrmEntity calls the CRM service at once.
 * UpdateCrmEntityRequest only appends requests to a collection kept in the wizard's session
 * property bag, so consecutive actions in transaction mode add to one shared batch. Any exception
 * becomes a message and an Unknown result instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Intelledox.Extension.Action;
using Intelledox.Extension;
using Intelledox.Model;
using Intelledox.QAWizard;
using Intelledox.QAWizard.Design;
using Microsoft.Xrm.Sdk.Query;
using System.IO;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Intelledox.Controller;

namespace Dynamics365Extension
{
    /// <summary>
    /// Extension Type: Action Connector
    /// </summary>
    class UpdateEntityAction : ActionConnector
    {
        /// <summary>
        /// The action identity and the global setting identity are fixed Guids, and ModuleId comes
        /// from the shared ExtensionSettings.
        /// </summary>
        public override ExtensionIdentity ExtensionIdentity { get; protected set; } = new ExtensionIdentity() { Id = new Guid("8b3c5fa8-f5b4-4ace-9a5c-f73e9ac50842"), ModuleId = ExtensionSettings.ModuleId, Name = @"Dynamics Update Entity" };

        public override GlobalSettingIdentity GlobalSettingIdentity { get; protected set; } = new GlobalSettingIdentity() { Id = new Guid("f92542ad-fbc6-4c47-92b1-de5c8b286eaa"), ModuleId = ExtensionSettings.ModuleId, Name = @"Dynamics 365 Connector" };

        /// <summary>
        /// Each input pairs a Guid with a display name. RunAsync recognises inputs only by
        /// comparing ElementTypeId with these Guids, so a name may change but a Guid must match the
        /// one GetAvailableInputs advertises.
        /// </summary>
        Guid _inputId_EntityId = new Guid("2a78e0b5-6dfe-47fc-8f2a-ac476858348a");
        string _inputName_EntityId = "Entity Id";
        Guid _inputId_EntityName = new Guid("ba900688-5f64-429e-896d-d140658ff6cb");
        string _inputName_EntityName = "Entity";
        Guid _inputId_AttachDocuments = new Guid("cd47fad7-e326-433a-8149-12a5ebbe944c");
        string _inputName_AttachDocuments = "Attach Documents [true|false]";
        Guid _inputId_AttachmentRelationshipName = new Guid("25130892-eca6-45ef-8a2e-be5c4469969e");
        string _inputName_AttachmentRelationshipName = "Attachment Relationship Name";
        Guid _inputId_EntityProperties = new Guid("1809c5b2-e615-4c00-b26e-c4fc4a9719a8");
        string _inputName_EntityProperties = "Entity properties [1 per line]";
        Guid _inputId_AnnotationProperties = new Guid("96306BFC-17FE-4CC8-BE9A-CFC1CADE30E5");
        string _inputName_AnnotationProperties = "Annotation properties [1 per line]";
        Guid _inputId_CrmConnectionString = new Guid("FD26BDF2-B2C5-4D7C-AE11-EECA19730D21");
        string _inputName_CrmConnectionString = "CRM Connection String";
        Guid _inputId_ImpersonateUsername = new Guid("619bbd5b-dc68-47b6-ad39-5d27bdf113e2");
        string _inputName_ImpersonateUsername = "Impersonate Username";
        Guid _inputId_TransactionMode = new Guid("88d2d14a-e27b-4c37-abf5-0bd84dec9889");
        string _inputName_TransactionMode = "Transaction Mode [true|false]";

        /// <summary>
        /// The global settings list is shared with the extension's other actions through
        /// ExtensionSettings, so this action adds no settings of its own.
        /// </summary>
        public override List<GlobalSetting> GetAvailableGlobalSettings()
        {
            return ExtensionSettings.GetAvailableGlobalSettings();
        }

        /// <summary>
        /// Lists every input that RunAsync reads. An input checked in RunAsync but missing here
        /// could never be supplied.
        /// </summary>
        public override List<AvailableInput> GetAvailableInputs()
        {
            return new List<AvailableInput>() {
                new AvailableInput() { Id = _inputId_EntityId, Name = _inputName_EntityId },
                new AvailableInput() { Id = _inputId_AnnotationProperties, Name = _inputName_AnnotationProperties },
                new AvailableInput() { Id = _inputId_AttachDocuments, Name = _inputName_AttachDocuments },
                new AvailableInput() { Id = _inputId_AttachmentRelationshipName, Name = _inputName_AttachmentRelationshipName },
                new AvailableInput() { Id = _inputId_CrmConnectionString, Name = _inputName_CrmConnectionString },
                new AvailableInput() { Id = _inputId_EntityName, Name = _inputName_EntityName },
                new AvailableInput() { Id = _inputId_EntityProperties, Name = _inputName_EntityProperties },
                new AvailableInput() { Id = _inputId_ImpersonateUsername, Name = _inputName_ImpersonateUsername },
                new AvailableInput() { Id = _inputId_TransactionMode, Name = _inputName_TransactionMode },
            };
        }

        public override async Task<ActionResult> RunAsync(ActionProperties properties)
        {
            // The result starts as Unknown, and only a helper that returns true moves it to
            // Success.
            ActionResult result = new ActionResult() { Result = ActionResultType.Unknown };
            try
            {
                // The global defaults are read for the current business unit first, so that
                // matching inputs in the loop below can overwrite ConnectionString and
                // TransactionMode. DebugMode and ForceImpersonate come only from the global
                // settings.
                CrmEntitySettings settings = new CrmEntitySettings(CrmEntityOperations.Update);
                settings.ConnectionString = properties.GetGlobalSettingsValue<string>(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DefaultConnectionString, string.Empty);
                settings.DebugMode = properties.GetGlobalSettingsValue<bool>(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DebugMode, false);
                settings.ForceImpersonate = properties.GetGlobalSettingsValue<bool>(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_ForceImpersonate, false);
                settings.TransactionMode = properties.GetGlobalSettingsValue<bool>(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DefaultTransactionMode, false);

                // The entity and annotation properties stay raw text until validation passes, and
                // only then are they evaluated against the wizard.
                string entityAttributes = String.Empty;
                string annotationAttributes = String.Empty;
                string attachmentRelationshipName = string.Empty;

                foreach (var actionInput in properties.ActionInputs)
                {
                    // This check stands apart from the else-if chain below. Guid.Parse throws on
                    // an empty or malformed id, and the catch at the end turns that into an
                    // Unknown result.
                    if (actionInput.ElementTypeId == _inputId_EntityId)
                    {
                        settings.EntityId = Guid.Parse(actionInput.OutputValue);
                    }

                    // If the same input appears twice, the later value wins. AttachDocuments uses
                    // bool.Parse, which accepts only "true" or "false" (any case) and throws
                    // otherwise. TransactionMode uses Convert.ToBoolean, which returns false for a
                    // null value.
                    if (actionInput.ElementTypeId == _inputId_EntityName)
                        settings.EntityName = actionInput.OutputValue;
                    else if (actionInput.ElementTypeId == _inputId_EntityProperties)
                        entityAttributes = actionInput.OutputValue;
                    else if (actionInput.ElementTypeId == _inputId_AttachDocuments)
                        settings.AttachDocuments = bool.Parse(actionInput.OutputValue);
                    else if (actionInput.ElementTypeId == _inputId_AttachmentRelationshipName)
                        attachmentRelationshipName = actionInput.OutputValue;
                    else if (actionInput.ElementTypeId == _inputId_AnnotationProperties)
                        annotationAttributes = actionInput.OutputValue;
                    else if (actionInput.ElementTypeId == _inputId_CrmConnectionString)
                        settings.ConnectionString = actionInput.OutputValue;
                    else if (actionInput.ElementTypeId == _inputId_ImpersonateUsername)
                        settings.ImpersonateUsername = actionInput.OutputValue;
                    else if (actionInput.ElementTypeId == _inputId_TransactionMode)
                        settings.TransactionMode = Convert.ToBoolean(actionInput.OutputValue);
                }

                // The start message is written only in debug mode, and it is worded differently
                // for transaction mode.
                if (settings.DebugMode)
                {
                    if (settings.TransactionMode)
                    {
                        AddInfoMessage(string.Format("Begin Update Entity Action (transaction mode) -- Entity '{0}'", settings.EntityName), properties);
                    }
                    else
                    {
                        AddInfoMessage(string.Format("Begin Update Entity Action -- Entity '{0}'", settings.EntityName), properties);
                    }
                }

                // An explicit Impersonate Username input takes precedence. Forced impersonation
                // fills in the current user's username only when none was given.
                if (settings.ForceImpersonate && string.IsNullOrWhiteSpace(settings.ImpersonateUsername))
                {
                    settings.ImpersonateUsername = Intelledox.Controller.UserController.GetUser(properties.Context.UserGuid).Username;
                }

                // A connection string is required only outside transaction mode, because the
                // transaction path only queues requests and never opens a connection here.
                if (!settings.TransactionMode && string.IsNullOrEmpty(settings.ConnectionString))
                {
                    throw new ApplicationException("No Dynamics connection string. Set a default in Manage before using the Dynamics action in Design.");
                }

                // Both update paths use EntityName as the logical name, so it must be present.
                // Annotation properties, by contrast, may be empty.
                if (string.IsNullOrEmpty(settings.EntityName))
                {
                    throw new ApplicationException("No Dynamics entity name. Check action properties in Design.");
                }

                if (string.IsNullOrEmpty(entityAttributes))
                {
                    throw new ApplicationException("No Dynamics entity properties. Check action properties in Design.");
                }

                // Each block of property text becomes a map from attribute name to value. In the
                // direct path the entity map's keys also become the columns retrieved before the
                // update.
                settings.EntityAttributes = CreateEntityAction.EvaluateParameters(entityAttributes, properties.Context.Wizard);
                settings.AttachmentAttributes = CreateEntityAction.EvaluateParameters(annotationAttributes, properties.Context.Wizard);

                // Both helpers return true whenever they return at all. Failures reach the catch
                // below as exceptions, so the else branch only restates Unknown.
                bool callSucceeded = false;
                if (!settings.TransactionMode)
                {
                    callSucceeded = UpdateCrmEntity(settings, properties);
                }
                else
                {
                    callSucceeded = UpdateCrmEntityRequest(settings, properties);
                }

                if (callSucceeded)
                {
                    result.Result = ActionResultType.Success;
                }
                else
                {
                    result.Result = ActionResultType.Unknown;
                }
            }
            catch (Exception ex)
            {
                // The exception text goes onto the action's properties, not the wizard's info
                // messages, and the action returns normally with an Unknown result.
                properties.AddMessage(ex.Message);
                result.Result = ActionResultType.Unknown;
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
        /// Prefixes the text with the action's name so that debug output from several actions can
        /// be told apart.
        /// </summary>
        private static void AddInfoMessage(string message, ActionProperties properties)
        {
            properties.Context.Wizard.AddMessage(new Message(properties.Action.ActionModel.Name + ": " + message, MessageLevel.Info));
        }

        /// <summary>
        /// Queues an UpdateRequest and, optionally, one CreateRequest per attachment note into the
        /// session-wide collection. The order of the batch is the update first, then the generated
        /// documents, then the uploaded files. The record is not read here, so the entity carries
        /// only the supplied attributes plus its id.
        /// </summary>
        private bool UpdateCrmEntityRequest(CrmEntitySettings settings, ActionProperties properties)
        {
            bool result = false;

            object orgTransaction = null;
            OrganizationRequestCollection orgRequestCollection = null;

            if (properties.Context.Wizard.SessionPropertyBag.ContainsKey(ExtensionSettings.TransactionPropertyName))
            {
                orgTransaction = properties.Context.Wizard.SessionPropertyBag[ExtensionSettings.TransactionPropertyName];
            }

            // The first transactional action in a session starts a new collection, and each later
            // one reuses the stored instance.
            if (orgTransaction == null)
            {
                orgRequestCollection = new OrganizationRequestCollection();
            }
            else
            {
                orgRequestCollection = (OrganizationRequestCollection)orgTransaction;
            }

            // The entity name is lowercased, so "Account" and "account" address the same logical
            // entity. The AddAttributes overload used here takes no service, unlike the direct
            // path.
            Entity entity = new Entity(settings.EntityName.ToLower());
            entity.Id = settings.EntityId;
            CreateEntityAction.AddAttributes(settings.EntityAttributes, properties, settings.DebugMode, entity);

            UpdateRequest updateRequest = new UpdateRequest();
            updateRequest.Target = entity;
            orgRequestCollection.Add(updateRequest);

            if (settings.DebugMode)
            {
                AddInfoMessage("Update Entity Request in transaction mode '" + settings.EntityName + "' with id '" + settings.EntityId.ToString() + "'", properties);
            }

            result = true;

            if (settings.AttachDocuments)
            {
                // A document counts as generated when its ProjectDocumentGuid matches the
                // DocumentGuid of one of the wizard's document templates. The query is deferred,
                // so it is re-evaluated each time it is enumerated, including inside Except below.
                var generatedDocs = properties.Documents.Where(x => properties.Context.Wizard.Documents.FirstOrDefault(z => z.DocumentTemplateModel.DocumentGuid.Equals(x.ProjectDocumentGuid)) != null);
                foreach (Document doc in generatedDocs)
                {
                    if (settings.DebugMode)
                    {
                        AddInfoMessage(string.Format("Attaching generated document '{0}'", doc.DisplayName), properties);
                    }
                    using (var docStream = properties.GetDocumentStream(doc))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        docStream.CopyTo(ms);
                        // Each note is built with the full annotation property map, so
                        // pipe-separated values are not split per file on this path.
                        Entity annotation = CreateEntityAction.CreateAttachmentEntity(doc.DisplayName, doc.DisplayName + doc.Extension, settings.AttachmentAttributes, Convert.ToBase64String(ms.ToArray()), settings.EntityName, settings.EntityId, properties, settings.DebugMode);
                        var createAttachmentRequest = new CreateRequest
                        {
                            Target = annotation,
                        };
                        orgRequestCollection.Add(createAttachmentRequest);
                    }
                }
                // Every remaining document is ordered by the position of the file-upload question
                // whose ContentItemGuid equals its DocumentId. FindIndex returns -1 when no
                // question matches, so such documents sort first, and OrderBy keeps the original
                // order among ties.
                var docsToAttach = properties.Documents.Except(generatedDocs).OrderBy(x => properties.Context.Wizard.Questions.FindIndex(z => IsFileUploadQuestion(z) && (z as Intelledox.QAWizard.ContentLibraryQuestion).ContentItemGuid == x.DocumentId));
                foreach (Document doc in docsToAttach)
                {
                    if (settings.DebugMode)
                    {
                        AddInfoMessage(string.Format("Attaching uploaded file '{0}'.", doc.DisplayName), properties);
                    }
                    using (var docStream = properties.GetDocumentStream(doc))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        docStream.CopyTo(ms);
                        Entity annotation = CreateEntityAction.CreateAttachmentEntity(doc.DisplayName, doc.DisplayName + doc.Extension, settings.AttachmentAttributes, Convert.ToBase64String(ms.ToArray()), settings.EntityName, settings.EntityId, properties, settings.DebugMode);
                        var createAttachmentRequest = new CreateRequest
                        {
                            Target = annotation,
                        };
                        orgRequestCollection.Add(createAttachmentRequest);
                    }
                }
            }

            // Writing the collection back is what stores a newly created one. For an existing one
            // it sets the same reference again.
            properties.Context.Wizard.SessionPropertyBag[ExtensionSettings.TransactionPropertyName] = orgRequestCollection;


            return result;
        }

        /// <summary>
        /// Reads the record with only the mapped columns and applies the new values onto it. It
        /// sends Update only when at least one attribute was evaluated, then attaches documents
        /// directly through the same service client. Retrieve throws if no record has that name and
        /// id, and the catch in RunAsync turns that into Unknown.
        /// </summary>
        private bool UpdateCrmEntity(CrmEntitySettings settings, ActionProperties properties)
        {
            bool result = false;
            // Update Entity - See: https://msdn.microsoft.com/en-us/library/gg695918.aspx
            Microsoft.Xrm.Tooling.Connector.CrmServiceClient crmService = DynamicsConnection.GetCrmService(settings.ConnectionString, properties.Context.BusinessUnitGuid, settings.ImpersonateUsername);
            // EnableProxyTypes makes the service proxy return early-bound types when matching
            // proxy classes are available.
            crmService.OrganizationServiceProxy.EnableProxyTypes();

            var cols = new ColumnSet(settings.EntityAttributes.Keys.ToArray());

            Entity updateEntity = crmService.Retrieve(settings.EntityName.ToLower(), settings.EntityId, cols);

            if (settings.EntityAttributes.Count > 0)
            {
                //Only Update if needed
                CreateEntityAction.AddAttributes(settings.EntityAttributes, properties, false, crmService, updateEntity);

                crmService.Update(updateEntity);
            }

            result = true;

            if (settings.AttachDocuments)
            {
                EntityReferenceCollection referencingEntities = new EntityReferenceCollection();
                referencingEntities.Add(new EntityReference(settings.EntityName.ToLower(), settings.EntityId));

                // Every generated document uses piece 0 of each pipe-separated annotation value,
                // so for "Report|Photo" each generated document gets "Report".
                Dictionary<string, string> attachmentAttributes = GetAttachmentAttributes(settings.AttachmentAttributes, 0);
                var generatedDocs = properties.Documents.Where(x => properties.Context.Wizard.Documents.FirstOrDefault(z => z.DocumentTemplateModel.DocumentGuid.Equals(x.ProjectDocumentGuid)) != null);
                foreach (Document doc in generatedDocs)
                {
                    if (settings.DebugMode)
                    {
                        AddInfoMessage(string.Format("Attaching generated document '{0}'", doc.DisplayName), properties);
                    }
                    using (var docStream = properties.GetDocumentStream(doc))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        docStream.CopyTo(ms);
                        CreateEntityAction.AttachDocument(doc.DisplayName, doc.DisplayName + doc.Extension, attachmentAttributes, Convert.ToBase64String(ms.ToArray()), settings.EntityName, settings.EntityId, crmService, properties, settings.DebugMode);
                    }
                }
                var docsToAttach = properties.Documents.Except(generatedDocs).OrderBy(x => properties.Context.Wizard.Questions.FindIndex(z => IsFileUploadQuestion(z) && (z as Intelledox.QAWizard.ContentLibraryQuestion).ContentItemGuid == x.DocumentId));
                // currentIndex counts uploaded files in their sorted order and selects the
                // matching piece of each pipe-separated value. With "Subject" = "Photo|Licence",
                // the first upload gets "Photo" and the second gets "Licence". A value without a
                // pipe goes to every file unchanged.
                int currentIndex = 0;
                foreach (Document doc in docsToAttach)
                {
                    if (settings.DebugMode)
                    {
                        AddInfoMessage(string.Format("Attaching uploaded file '{0}'.", doc.DisplayName), properties);
                    }
                    using (var docStream = properties.GetDocumentStream(doc))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        docStream.CopyTo(ms);

                        CreateEntityAction.AttachDocument(doc.DisplayName, doc.DisplayName + doc.Extension, GetAttachmentAttributes(settings.AttachmentAttributes, currentIndex),
                            Convert.ToBase64String(ms.ToArray()), settings.EntityName, settings.EntityId, crmService, properties, settings.DebugMode);
                    }
                    currentIndex++;
                }
            }

            return result;
        }

        /// <summary>
        /// Only File-type questions shown as a file or an image count. Other display types are
        /// ignored when uploads are ordered.
        /// </summary>
        private static bool IsFileUploadQuestion(Question question)
        {
            return question.QuestionModel.QuestionTypeID == QuestionType.QuestionTypeEnum.File
                && (question.QuestionModel.DisplayType == QuestionDisplayType.File
                || question.QuestionModel.DisplayType == QuestionDisplayType.Image);
        }

        private Dictionary<string, string> GetAttachmentAttributes(Dictionary<string, string> attachmentAttributes, int index)
        {
            // Support pipe symbols for multiple pieces of data
            var delim = '|';

            // Only values that contain '|' are split, and their piece at the given index is
            // returned. Keys are kept as they are. ElementAt throws ArgumentOutOfRangeException
            // when a value has fewer pieces than index + 1, for example a third upload against
            // "a|b".
            return attachmentAttributes.ToDictionary(g => g.Key, g => g.Value.Contains(delim) ? g.Value.Split(delim).ElementAt(index) : g.Value);
        }
    }
}
