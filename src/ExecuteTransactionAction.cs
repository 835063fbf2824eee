/*
 * Runs a batch of Dynamics 365 requests, collected earlier in the interview session, as a single
 * ExecuteTransactionRequest. RunAsync reads the global settings, lets inputs replace the
 * connection string and name a user to impersonate, and then looks up an
 * OrganizationRequestCollection in the wizard's SessionPropertyBag under
 * ExtensionSettings.TransactionPropertyName. When that entry exists and is not null, the requests
 * go to the service in one call, and in debug mode each response is logged. When there is no
 * entry, the action still reports OK. Errors become messages with an Unknown result, and in debug
 * mode the elapsed time is reported whether or not the run succeeded.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Description;
using Intelledox.Extension.Action;
using Intelledox.QAWizard;
using Intelledox.Extension;
using Microsoft.Xrm.Sdk.WebServiceClient;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Sdk.Messages;
using Intelledox.Controller;
using System.Diagnostics;

namespace Dynamics365Extension
{
    class ExecuteTransactionAction : ActionConnector
    {
        public override List<GlobalSetting> GetAvailableGlobalSettings()
        {
            return ExtensionSettings.GetAvailableGlobalSettings();
        }

        /// <summary>
        /// These Guids are matched against each input's ElementTypeId in RunAsync, and the names
        /// are what GetAvailableInputs lists.
        /// </summary>
        private Guid _inputId_CrmConnectionString = new Guid("5fb951ad-a7c5-4280-8e43-9c574ce91a25");
        private string _inputName_CrmConnectionString = "CRM Connection String";

        private Guid _inputId_ImpersonateUsername = new Guid("e8ace4a5-de15-49fb-bcb2-6b8624769441");
        private string _inputName_ImpersonateUsername = "Impersonate Username";

        public override List<AvailableInput> GetAvailableInputs()
        {
            return new List<AvailableInput>
            {
                new AvailableInput { Id = _inputId_CrmConnectionString, Name = _inputName_CrmConnectionString },
                new AvailableInput { Id = _inputId_ImpersonateUsername, Name = _inputName_ImpersonateUsername }
            };
        }


        public override ExtensionIdentity ExtensionIdentity { get; protected set; } = new ExtensionIdentity
        {
            Id = new Guid("2e966157-8987-4936-a4a6-d285117cac82"),
            ModuleId = ExtensionSettings.ModuleId,
            Name = "Dynamics Execute Transaction"
        };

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
            // debug and sw are declared outside the try so the timing report after the catch can
            // see them. sw stays null unless debug mode was read as true, so a failure before that
            // point produces no timing.
            var debug = false;
            Stopwatch sw = null;
            try
            {
                var defaultCrmConnection = properties.GetGlobalSettingsValue<string>(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DefaultConnectionString, string.Empty);
                debug = properties.GetGlobalSettingsValue<bool>(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_DebugMode, false);
                var forceImpersonateUser = properties.GetGlobalSettingsValue<bool>(properties.Context.BusinessUnitGuid, ExtensionSettings.globalSettingId_ForceImpersonate, false);

                String impersonatedUserName = String.Empty;

                if (debug)
                {
                    sw = Stopwatch.StartNew();
                }

                foreach (var input in properties.ActionInputs)
                {
                    if (input.ElementTypeId == _inputId_CrmConnectionString)
                    {
                        // A supplied connection string replaces the global default, even when it
                        // is empty. An empty value then fails the check below.
                        defaultCrmConnection = input.OutputValue;
                    }
                    else if (input.ElementTypeId == _inputId_ImpersonateUsername)
                    {
                        impersonatedUserName = input.OutputValue;
                    }
                }

                // A username from the input always wins. If Force impersonate is off and no name
                // was given, impersonatedUserName stays empty when it is passed to GetCrmService.
                if (forceImpersonateUser && String.IsNullOrWhiteSpace(impersonatedUserName))
                {
                    // ForceImpersonateUser setting met and name not specified in input, fall back to current user on web interview
                    impersonatedUserName = UserController.GetUser(properties.Context.UserGuid).Username;
                }

                if (String.IsNullOrEmpty(defaultCrmConnection))
                {
                    throw new ApplicationException("No Dynamics connection string. Set a default in Manage before using the Dynamics action in Design.");
                }

                object transactionRequests = null;
                // When the key is absent or its value is null, no request is sent, yet the result
                // below is still OK.
                if (properties.Context.Wizard.SessionPropertyBag.ContainsKey(ExtensionSettings.TransactionPropertyName))
                {
                    transactionRequests = properties.Context.Wizard.SessionPropertyBag[ExtensionSettings.TransactionPropertyName];
                    if (transactionRequests != null)
                    {
                        // If the bag holds any other type under this key, this cast throws
                        // InvalidCastException, and the catch reports it as a message.
                        var requests = (OrganizationRequestCollection)transactionRequests;

                        if (debug)
                        {
                            CreateEntityAction.AddInfoMessage($"About to execute transaction with {requests.Count.ToString()} requests...", properties);
                        }

                        // The connection is opened only when there are requests to run, and it is
                        // opened as the impersonated user when a name is set.
                        var service = DynamicsConnection.GetCrmService(defaultCrmConnection, properties.Context.BusinessUnitGuid, impersonatedUserName);

                        // Required for our early-bound entities.
                        service.OrganizationServiceProxy.EnableProxyTypes();

                        // Execute all the requests in the request collection using a single web method call.
                        ExecuteTransactionRequest requestWithResults = new ExecuteTransactionRequest()
                        {
                            ReturnResponses = true,
                            Requests = requests
                        };
                        // ExecuteTransactionRequest runs every request in one transaction. If any
                        // request fails, none take effect and the call throws a fault, which ends
                        // up in the catch. ReturnResponses = true is what fills Responses for the
                        // debug log below.
                        ExecuteTransactionResponse responseWithResults = (ExecuteTransactionResponse)service.Execute(requestWithResults);

                        if (debug)
                        {
                            // i counts from 1 and the responses follow request order, so "Response
                            // 2" belongs to the second request in the collection.
                            int i = 1;
                            foreach (var response in responseWithResults.Responses)
                            {                                
                                if (response is CreateResponse)
                                {
                                    CreateEntityAction.AddInfoMessage($"Response {i.ToString()}: Created entity with id={((CreateResponse)response).id.ToString()}.", properties);
                                }
                                else if (response is UpdateResponse)
                                {
                                    CreateEntityAction.AddInfoMessage($"Response {i.ToString()}: Updated entity.", properties);
                                }
                                else
                                {
                                    // For any other response type, every entry of Results is
                                    // logged, so one response can produce several messages.
                                    foreach (var kvp in response.Results)
                                    {
                                        CreateEntityAction.AddInfoMessage($"Response {i.ToString()}: {kvp.Key}={kvp.Value}", properties);
                                    }
                                }
                                i++;
                            }
                        }
                    }
                }

                if (debug)
                {
                    CreateEntityAction.AddInfoMessage("Transaction executed.", properties);
                }
                result.Result = Intelledox.QAWizard.Design.ActionResultType.OK;
            }
            catch (Exception exc)
            {
                properties.AddMessage(exc.Message);
                result.Result = Intelledox.QAWizard.Design.ActionResultType.Unknown;
            }

            // This runs after the try/catch, so the elapsed time is reported on failure as well.
            // When debug mode is off, sw is null and nothing is logged.
            if (sw != null)
            {
                sw.Stop();
                CreateEntityAction.AddInfoMessage($"Execute Transaction Action completed in {sw.ElapsedMilliseconds.ToString()}ms.", properties);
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
    }
}
