/*
 * Creates an email activity record in Dynamics 365 from action inputs, links it to a regarding
 * record, and can attach the run's documents to it. RunAsync reads a connection string and a debug
 * flag from global settings. It then walks the action inputs and matches each one by ElementTypeId
 * against the input ids declared on the class and listed by GetAvailableInputs. Sender and
 * recipient text becomes activityparty entities gathered into four collections; these are set on
 * one email entity with subject, body, state, status and direction, and created in a single Create
 * call. Attachments are then created one per document, each pointing at the new email id, which is
 * returned as the only output, while any exception becomes a message and an unsuccessful result.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Intelledox.Model;
using System.IO;
using Intelledox.Extension;
using Intelledox.QAWizard;
using Intelledox.Extension.Data;
using Intelledox.Extension.Action;
using Intelledox.QAWizard.Design;
using System.Threading.Tasks;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Tooling.Connector;

namespace Dynamics365Extension
{
    /// <summary>
    /// The id and name fields are only read, never written, so each run depends only on the
    /// ActionProperties passed to RunAsync.
    /// </summary>
    internal class CreateEmailActivityAction : ActionConnector
    {
        /// <summary>
        /// Each input is a fixed Guid paired with a display name; RunAsync recognises a value only
        /// by comparing its ElementTypeId with these Guids, so a Guid here and its comparison in
        /// RunAsync must stay in step.
        /// </summary>
        private Guid _inputId_EntityId = new Guid("52DC10EE-77F6-4989-9ABE-BEBDE8864A56");
        private string _inputName_EntityId = "Related to Entity Id";
        private Guid _inputId_EntityName = new Guid("EEEC6B52-C652-4C0C-9309-3A8BA964FA53");
        private string _inputName_EntityName = "Related to Entity Name";
        /// <summary>
        /// The state and status code inputs must hold integer text because RunAsync passes them to
        /// Int32.Parse: "1" becomes OptionSetValue(1), while "Open" throws a FormatException and
        /// the run finishes unsuccessfully.
        /// </summary>
        private Guid _inputId_StateCode = new Guid("63B5E87E-9790-409A-9FBE-13365B1A78C7");
        private string _inputName_StateCode = "Entity State Code [statecode property]";
        private Guid _inputId_StatusCode = new Guid("56F037A3-BA43-48EE-985F-E2BB0B333313");
        private string _inputName_StatusCode = "Entity Status Code [statuscode property]";
        /// <summary>
        /// The party inputs accept Guids or email addresses; To, CC and BCC split on new lines,
        /// pipes and semicolons, while From splits only on new lines and semicolons.
        /// </summary>
        private Guid _inputId_EmailFromPartyId = new Guid("CA542263-F0B5-413F-8959-C467F6BCA20B");
        private string _inputName_EmailFromPartyId = "From - one id or email address per line";
        private Guid _inputId_EmailSubject = new Guid("83497D75-AC17-4786-BDBC-7A62C4A6BF25");
        private string _inputName_EmailSubject = "Subject";
        private Guid _inputId_EmailTo = new Guid("99BEB76D-2D15-430E-9D90-2E134DFC8B6D");
        private string _inputName_EmailTo = "To - one id or email address per line";
        private Guid _inputId_EmailCC = new Guid("250D07AD-C3D5-4B8A-9559-90D28308D05E");
        private string _inputName_EmailCC = "CC - one id or email address per line";
        private Guid _inputId_EmailBCC = new Guid("0E727C99-1B30-4F83-8DA4-EBC575B1A3D7");
        private string _inputName_EmailBCC = "BCC - one id or email address per line";
        private Guid _inputId_EmailBody = new Guid("E5766CDB-7BAD-438F-90C3-5C541490D218");
        private string _inputName_EmailBody = "Body";
        /// <summary>
        /// Text that parses as a boolean is used directly; any other text means outward unless it
        /// reads "inward".
        /// </summary>
        private Guid _inputId_DirectionCode = new Guid("771B955B-9387-44F0-96A9-3149FBC626C5");
        private string _inputName_DirectionCode = "Direction of Email [inward|outward]";
        private Guid _inputId_Attachments = new Guid("8F5156F5-9398-4B03-AC94-BCEDEBF61CB4");
        private string _inputName_Attachments = "Include Attachments [true|false]";
        /// <summary>
        /// When this input is supplied, its value replaces the default connection string read from
        /// global settings.
        /// </summary>
        private Guid _inputId_CrmConnectionString = new Guid("b61a0d92-ef4c-485f-ac7a-2684d3e9257b");
        private string _inputName_CrmConnectionString = "CRM Connection String";

        //output
        private Guid _outputId_EmailActivityId = new Guid("345AF0E6-AB9F-4792-A714-309F484F32B3");
        private string _outputName_EmailActivityId = "Entity Id";

        /// <summary>
        /// Identity under which this action is registered in the module given by
        /// ExtensionSettings.ModuleId.
        /// </summary>
        public override ExtensionIdentity ExtensionIdentity { get; protected set; } = new ExtensionIdentity
        {
            Id = new Guid("61401D5E-5ECC-44F6-9399-4A8346F99DA4"),
            ModuleId = ExtensionSettings.ModuleId,
            Name = "Dynamics Create Email Activity"
        };

        /// <summary>
        /// Ties this action to the shared connector settings group, whose default connection string
        /// and debug mode are read in RunAsync.
        /// </summary>
        public override GlobalSettingIdentity GlobalSettingIdentity { get; protected set; } = new GlobalSettingIdentity
        {
            Id = new Guid("f92542ad-fbc6-4c47-92b1-de5c8b286eaa"),
            ModuleId = ExtensionSettings.ModuleId,
            Name = "Dynamics 365 Connector"
        };

        /// <summary>
        /// Delegates to ExtensionSettings, so this action offers the same global settings list as
        /// the module's other actions.
        /// </summary>
        public override List<GlobalSetting> GetAvailableGlobalSettings()
        {
            return ExtensionSettings.GetAvailableGlobalSettings();
        }

        /// <summary>
        /// The order of this list does not affect RunAsync, which matches each input by id alone.
        /// </summary>
        public override List<AvailableInput> GetAvailableInputs()
        {
            return new List<AvailableInput>()
                {
                    new AvailableInput(){Id = _inputId_Attachments, Name = _inputName_Attachments},
                    new AvailableInput(){Id = _inputId_DirectionCode, Name = _inputName_DirectionCode},
                    new AvailableInput(){Id = _inputId_EmailBCC, Name = _inputName_EmailBCC},
                    new AvailableInput(){Id = _inputId_EmailBody, Name = _inputName_EmailBody},
                    new AvailableInput(){Id = _inputId_EmailCC, Name = _inputName_EmailCC},
                    new AvailableInput(){Id = _inputId_EmailFromPartyId, Name = _inputName_EmailFromPartyId},
                    new AvailableInput(){Id = _inputId_EmailSubject, Name = _inputName_EmailSubject},
                    new AvailableInput(){Id = _inputId_EmailTo, Name = _inputName_EmailTo},
                    new AvailableInput(){Id = _inputId_EntityId, Name = _inputName_EntityId},
                    new AvailableInput(){Id = _inputId_EntityName, Name = _inputName_EntityName},
                    new AvailableInput(){Id = _inputId_StateCode, Name = _inputName_StateCode},
                    new AvailableInput(){Id = _inputId_StatusCode, Name = _inputName_StatusCode},
                    new AvailableInput(){Id = _inputId_CrmConnectionString, Name = _inputName_CrmConnectionString}
                };
        }

        /// <summary>
        /// The single output carries the id of the created email record as a string.
        /// </summary>
        public override List<AvailableOutput> GetAvailableOutputs()
        {
            return new List<AvailableOutput>()
                {
                    new AvailableOutput(){Id = _outputId_EmailActivityId, Name = _outputName_EmailActivityId}
                };
        }

        /// <summary>
        /// Works in three phases: gather inputs, validate them and create the email, then create
        /// attachments. The method contains no await, so it runs synchronously and returns an
        /// already completed task.
        /// </summary>
        public override async Task<ActionResult> RunAsync(ActionProperties properties)
        {
            // Starts as unsuccessful, so any exception thrown before the final assignment leaves
            // the run reported as failed.
            var result = new ActionResult() { Result = Intelledox.QAWizard.Design.ActionResultType.FinishedUnsuccessfully };
            try
            {
                // Read per business unit; it is an empty string when unset, which makes the first
                // validation check throw unless a connection string input supplies a value.
                string DynamicsConnectionString = properties.GetGlobalSettingsValue<string>(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DefaultConnectionString, string.Empty);
                // When true, progress messages are added at each stage; otherwise only an error
                // message is added.
                bool DebugMode = properties.GetGlobalSettingsValue<bool>(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DebugMode, false);
                if (DebugMode)
                {
                    CreateEntityAction.AddInfoMessage("Begin Create Email Activity Action", properties);
                }

                // Empty-string defaults let the checks after the loop detect missing inputs with
                // IsNullOrEmpty.
                string entityId = "";
                string entityName = "";

                // One collection per party role; each is assigned to the email even if it stays
                // empty.
                EntityCollection activityPartyCollectionSender = new EntityCollection();
                EntityCollection activityPartyCollectionRecipientTo = new EntityCollection();
                EntityCollection activityPartyCollectionRecipientCC = new EntityCollection();
                EntityCollection activityPartyCollectionRecipientBCC = new EntityCollection();


                //entity specific fields
                string stateCode = "";
                string statusCode = "";
                string emailSubject = "";
                string emailBody = "";
                // With no direction input the email is created as outward.
                bool directionCode = true;
                // Stays false unless an Attachments input parses as true.
                bool includeAttachments = false;


                // Scalar inputs overwrite, so if several inputs share an id the last one wins,
                // while party inputs add to their collection, so repeated To inputs accumulate
                // recipients.
                foreach (ActionInput input in properties.ActionInputs)
                {
                    //page Connection & Object
                    if (input.ElementTypeId == this._inputId_CrmConnectionString) DynamicsConnectionString = input.OutputValue;

                    // Tested in its own if, outside the else-if chain that starts on the next
                    // line; since all input Guids differ, an input still matches at most one
                    // branch.
                    if (input.ElementTypeId == this._inputId_EntityId) entityId = input.OutputValue;
                    if (input.ElementTypeId == this._inputId_EntityName) entityName = input.OutputValue;
                    else if (input.ElementTypeId == this._inputId_StateCode) stateCode = input.OutputValue;
                    else if (input.ElementTypeId == this._inputId_StatusCode) statusCode = input.OutputValue;
                    else if (input.ElementTypeId == this._inputId_EmailSubject) emailSubject = input.OutputValue;
                    else if (input.ElementTypeId == this._inputId_EmailBody) emailBody = input.OutputValue;
                    else if (input.ElementTypeId == this._inputId_DirectionCode) directionCode = Boolean.TryParse(input.OutputValue, out var direction) ? direction : !"inward".Equals(input.OutputValue?.Trim(), StringComparison.OrdinalIgnoreCase);
                    else if (input.ElementTypeId == this._inputId_Attachments) Boolean.TryParse(input.OutputValue, out includeAttachments);
                    else if (input.ElementTypeId == this._inputId_EmailBCC)
                    {
                        // A blank input adds no parties and leaves the BCC collection empty.
                        if (!String.IsNullOrWhiteSpace(input.OutputValue))
                        {
                            //split on new lines
                            foreach (String line in input.OutputValue.Split('\n'))
                            {
                                //split on pipes
                                foreach (String lid in line.Split('|'))
                                {
                                    //split on semicolon
                                    foreach (string lidpart in lid.Split(';'))
                                    {
                                        // Skips the empty fragments made by inputs such as "a;;b"
                                        // or a trailing separator.
                                        if (String.IsNullOrWhiteSpace(lidpart)) continue;
                                        Guid partyId;
                                        // Each fragment gets its own activityparty entity.
                                        Entity activityParty = new Entity("activityparty");
                                        //if the input is a guid if not email
                                        if (Guid.TryParse(lidpart.Trim(), out partyId))
                                        {
                                            activityParty["partyid"] = new EntityReference("contact", partyId);
                                        }
                                        else
                                        {
                                            activityParty["addressused"] = lidpart.Trim();
                                        }
                                        // Mask 4 marks the party as a BCC recipient, the Dynamics
                                        // participation type for BCC.
                                        activityParty["participationtypemask"] = new OptionSetValue(4);
                                        activityPartyCollectionRecipientBCC.Entities.Add(activityParty);
                                    }
                                }
                            }
                        }
                    }
                    else if (input.ElementTypeId == this._inputId_EmailCC)
                    {
                        // Same splitting and Guid-or-address handling as BCC, but with its own
                        // mask and collection.
                        if (!String.IsNullOrWhiteSpace(input.OutputValue))
                        {
                            //split on new lines
                            foreach (String line in input.OutputValue.Split('\n'))
                            {
                                //split on pipes
                                foreach (String lid in line.Split('|'))
                                {
                                    //split on semicolon
                                    foreach (string lidpart in lid.Split(';'))
                                    {
                                        if (String.IsNullOrWhiteSpace(lidpart)) continue;
                                        Guid partyId;
                                        Entity activityParty = new Entity("activityparty");
                                        //if the input is a guid if not email
                                        if (Guid.TryParse(lidpart.Trim(), out partyId))
                                        {
                                            activityParty["partyid"] = new EntityReference("contact", partyId);
                                        }
                                        else
                                        {
                                            activityParty["addressused"] = lidpart.Trim();
                                        }
                                        // Mask 3 marks the party as a CC recipient.
                                        activityParty["participationtypemask"] = new OptionSetValue(3);
                                        activityPartyCollectionRecipientCC.Entities.Add(activityParty);
                                    }
                                }
                            }
                        }
                    }
                    else if (input.ElementTypeId == this._inputId_EmailTo)
                    {
                        // Same splitting and Guid-or-address handling as BCC and CC, but parties
                        // go to the To collection.
                        if (!String.IsNullOrWhiteSpace(input.OutputValue))
                        {
                            //split on new lines
                            foreach (String line in input.OutputValue.Split('\n'))
                            {
                                //split on pipes
                                foreach (String lid in line.Split('|'))
                                {
                                    //split on semicolon
                                    foreach (string lidpart in lid.Split(';'))
                                    {
                                        if (String.IsNullOrWhiteSpace(lidpart)) continue;
                                        Guid partyId;
                                        Entity activityParty = new Entity("activityparty");
                                        //if the input is a guid if not email
                                        if (Guid.TryParse(lidpart.Trim(), out partyId))
                                        {
                                            activityParty["partyid"] = new EntityReference("contact", partyId);
                                        }
                                        else
                                        {
                                            activityParty["addressused"] = lidpart.Trim();
                                        }
                                        // Mask 2 marks the party as a To recipient.
                                        activityParty["participationtypemask"] = new OptionSetValue(2);
                                        activityPartyCollectionRecipientTo.Entities.Add(activityParty);
                                    }
                                }
                            }
                        }
                    }
                    else if (input.ElementTypeId == this._inputId_EmailFromPartyId)
                    {
                        // Unlike the recipient inputs, pipes are not separators here, so "a|b"
                        // stays one address.
                        if (!String.IsNullOrWhiteSpace(input.OutputValue))
                        {
                            //split on new lines
                            foreach (String line in input.OutputValue.Split('\n'))
                            {
                                //split on semicolon
                                foreach (string lidpart in line.Split(';'))
                                {
                                    if (String.IsNullOrWhiteSpace(lidpart)) continue;
                                    Guid partyId;
                                    Entity activityParty = new Entity("activityparty");
                                    //if the input is a guid if not email
                                    if (Guid.TryParse(lidpart.Trim(), out partyId))
                                    {
                                        // Guid senders are referenced as systemuser records, not
                                        // contacts as the recipients are.
                                        activityParty["partyid"] = new EntityReference("systemuser", partyId);
                                    }
                                    else
                                    {
                                        activityParty["addressused"] = lidpart.Trim();
                                    }
                                    // Mask 1 marks the party as the sender.
                                    activityParty["participationtypemask"] = new OptionSetValue(1);
                                    activityPartyCollectionSender.Entities.Add(activityParty);
                                }
                            }
                        }
                    }
                }

                // The checks run in this order and the first missing value throws; the catch block
                // turns its text into the run's message.
                if (string.IsNullOrEmpty(DynamicsConnectionString)) throw new ApplicationException("No Dynamics connection string. Set a default in Manag before using the Dynamics action in Design.");
                if (string.IsNullOrEmpty(entityName)) throw new ApplicationException("No Dynamics entity name. Check action properties in Design.");
                if (string.IsNullOrEmpty(stateCode)) throw new ApplicationException("No Dynamics State Code property. Check action properties in Design.");
                if (string.IsNullOrEmpty(statusCode)) throw new ApplicationException("No Dynamics Status Code property. Check action properties in Design.");
                if (string.IsNullOrEmpty(entityId)) throw new ApplicationException("No Dynamics entity ID. Check action properties in Design.");

                if (DebugMode)
                {
                    CreateEntityAction.AddInfoMessage("Create Email Activity for " + entityName, properties);
                }

                Guid regardingEntityGuid = Guid.Empty;
                Guid newActivityGuid = Guid.Empty;
                // The client is requested only after validation, so missing inputs fail before
                // GetCrmService is called.
                var client = DynamicsConnection.GetCrmService(DynamicsConnectionString, properties.Context.BusinessUnitGuid);

                // If entityId is not a Guid, TryParse leaves regardingEntityGuid as Guid.Empty,
                // and the regarding reference is built with the empty Guid.
                Guid.TryParse(entityId, out regardingEntityGuid);

                // Lower-cased to form the logical name: "Account" becomes "account".
                EntityReference RegardingEntity = new EntityReference(entityName.ToLower(), regardingEntityGuid);
                // Parse throws on non-numeric or out-of-range text; the exception is caught below
                // and ends the run unsuccessfully.
                OptionSetValue stateCodeOptionSetValue = new OptionSetValue(Int32.Parse(stateCode));
                OptionSetValue statusCodeOptionSetValue = new OptionSetValue(Int32.Parse(statusCode));

                Entity entity = new Entity("email");
                // The activity id is generated here and set on the entity before Create.
                Guid activityId = Guid.NewGuid();
                entity["to"] = activityPartyCollectionRecipientTo;
                entity["cc"] = activityPartyCollectionRecipientCC;
                entity["bcc"] = activityPartyCollectionRecipientBCC;
                entity["from"] = activityPartyCollectionSender;
                entity["statecode"] = stateCodeOptionSetValue;
                entity["statuscode"] = statusCodeOptionSetValue;
                entity["description"] = emailBody;
                entity["subject"] = emailSubject;
                entity["directioncode"] = directionCode;
                entity["regardingobjectid"] = RegardingEntity;
                entity["activityid"] = activityId;
                // newActivityGuid holds the id that Create returns; the attachments and the output
                // both use it.
                newActivityGuid = client.Create(entity);

                if (DebugMode)
                {
                    CreateEntityAction.AddInfoMessage("Created Email Entity for '" + entityName + "' with id '" + newActivityGuid.ToString() + "'", properties);
                }

                // Attachments come after the email because each one must reference its id; an
                // exception from here on leaves the email already created even though the result
                // reports failure.
                if (includeAttachments)
                {
                    if (DebugMode)
                    {
                        CreateEntityAction.AddInfoMessage("Adding Attachments to Entity", properties);
                    }
                    // Creates one attachment record for each document in properties.Documents.
                    foreach (Document doc in properties.Documents)
                    {
                        Entity attachment = new Entity("activitymimeattachment");
                        // The object type code is set as the text "email", alongside the objectid
                        // reference to the new record.
                        attachment["objecttypecode"] = "email";
                        attachment["objectid"] = new EntityReference("email", newActivityGuid);
                        string mimeType = "";
                        // Exact, case-sensitive match on the extension, so ".PDF" or "pdf" fall
                        // through to application/octet-stream.
                        switch (doc.Extension)
                        {
                            case ".pdf": mimeType = "application/pdf"; break;
                            case ".doc": mimeType = "application/msword"; break;
                            case ".docx": mimeType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document"; break;
                            case ".ppt": mimeType = "application/vnd.ms-powerpoint"; break;
                            case ".pptx": mimeType = "application/vnd.openxmlformats-officedocument.presentationml.presentation"; break;
                            case ".xls": mimeType = "application/vnd.ms-excel"; break;
                            case ".xlsx": mimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"; break;
                            default: mimeType = "application/octet-stream"; break;
                        }
                        // The file name joins the display name and extension, e.g. "Report" and
                        // ".pdf" give "Report.pdf".
                        attachment["filename"] = doc.DisplayName + doc.Extension;
                        attachment["mimetype"] = mimeType;
                        // The whole document is copied into memory and then base64-encoded into
                        // the body, so memory use grows with document size.
                        using (var stream = properties.GetDocumentStream(doc))
                        {
                            using (var ms = new MemoryStream())
                            {
                                stream.CopyTo(ms);
                                attachment["body"] = Convert.ToBase64String(ms.ToArray());
                            }
                        }
                        if (DebugMode)
                        {
                            CreateEntityAction.AddInfoMessage("Email Activity Adding Attachment: " + doc.DisplayName, properties);
                        }
                        // One Create call per attachment; each is a separate request after the
                        // email exists.
                        client.Create(attachment);
                    }
                }

                if (DebugMode)
                {
                    CreateEntityAction.AddInfoMessage("Email Activity Complete", properties);
                }
                // The output uses the same id and name that GetAvailableOutputs lists.
                var output = new ActionOutput();
                output.ID = _outputId_EmailActivityId;
                output.Name = _outputName_EmailActivityId;
                output.Value = newActivityGuid.ToString();
                result.Outputs.Add(output);

                // Reached only after the email and every requested attachment were created without
                // an exception.
                result.Result = Intelledox.QAWizard.Design.ActionResultType.FinishedSuccessfully;
            }
            catch (System.Exception ex)
            {
                // Only the exception message is added to the run; the exception type and stack
                // trace are not reported.
                properties.AddMessage(ex.Message);
                result.Result = Intelledox.QAWizard.Design.ActionResultType.FinishedUnsuccessfully;
            }
            return result;
        }

        /// <summary>
        /// This action can be run.
        /// </summary>
        public override bool SupportsRun()
        {
            return true;
        }

        /// <summary>
        /// This action provides no designer UI.
        /// </summary>
        public override bool SupportsUI()
        {
            return false;
        }
    }
}
