/*
 * Builds Dynamics CRM service clients and caches them for reuse. Each public GetCrmService
 * overload packs its inputs into a tuple key and gives GetCachedClient a factory, the matching
 * private GetCrmClient. That factory resolves the connection string and creates the client.
 * Resolving may replace a braced data source name with a stored data service's connection string
 * and credentials, then merges a username and password into the string. When an impersonation name
 * is given, the new client looks up that system user and sets CallerId, or is disposed and an
 * exception thrown. BuildCrmFetchQuery is a separate FetchXML helper.
 */
using Intelledox.Controller;
using Intelledox.Model;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Security;

namespace Dynamics365Extension
{
    public static class DynamicsConnection
    {
        /// <summary>
        /// Passes empty credentials, so only those of a matched data service, if any, end up in the
        /// string.
        /// </summary>
        private static string GetCrmConnectionString(string baseConnectionString, Guid businessUnit)
        {
            return GetCrmConnectionString(baseConnectionString, "", "", businessUnit);
        }

        private static string GetCrmConnectionString(string baseConnectionString, string userName, string password)
        {
            string connectionString = baseConnectionString;
            // Credentials are merged only when both are non-empty; otherwise the base string comes
            // back unchanged.
            if (!String.IsNullOrEmpty(userName) && !String.IsNullOrEmpty(password))
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = connectionString;

                if (userName.Contains("\\"))
                {
                    string domain = userName.Split('\\')[0];
                    userName = userName.Split('\\')[1];
                    builder.Add("Domain", domain);
                }

                builder.Add("Username", userName);
                builder.Add("Password", password);
                // The builder re-serialises every entry, so the result is the base string's
                // entries plus Domain, Username and Password.
                connectionString = builder.ConnectionString;
            }

            return connectionString;
        }

        private static string GetCrmConnectionString(string baseConnectionString, string userName, string password, Guid businessUnit)
        {
            string connectionString = baseConnectionString;
            // A value in braces, such as "{Sales CRM}", names a data service of the business unit
            // rather than being a connection string; all leading and trailing braces are trimmed
            // before the name lookup.
            if (!string.IsNullOrWhiteSpace(connectionString) && connectionString.StartsWith("{"))
            {
                DataService ds = LookupInfinitiDatasource(connectionString.TrimStart('{').TrimEnd('}'), businessUnit);
                // If no data service matches, the braced text itself goes on as the connection
                // string with the passed credentials.
                if (ds != null)
                {
                    // The data service is fetched again with the business unit's tenant key, and
                    // that copy's connection string, username and password replace the inputs.
                    byte[] key = BusinessUnitController.GetBusinessUnit(businessUnit).TenantKey;
                    ds = DataServiceController.GetDataService(ds.DataServiceGuid, key);

                    connectionString = ds.ConnectionString;
                    userName = ds.Username;
                    password = ds.Password;
                }
            }

            return GetCrmConnectionString(connectionString, userName, password);
        }

        public static CrmServiceClient GetCrmService(string connectionString, string username, string password)
        {
            // The key holds each input apart, the password itself among them, so only the same
            // credentials share a client.
            return GetCachedClient((connectionString, username, password), () => GetCrmClient(connectionString, username, password));
        }
        private static CrmServiceClient GetCrmClient(string connectionString, string username, string password)
        {
            connectionString = GetCrmConnectionString(connectionString, username, password);

            return new CrmServiceClient(connectionString);
        }

        /// <summary>
        /// The impersonation name is part of the key because CallerId is set on the client itself,
        /// so each impersonated user needs a client of its own.
        /// </summary>
        public static CrmServiceClient GetCrmService(string connectionString, string username, string password, string impersonateUsername)
        {
            return GetCachedClient((connectionString, username, password, impersonateUsername), () => GetCrmClient(connectionString, username, password, impersonateUsername));
        }

        private static CrmServiceClient GetCrmClient(string connectionString, string username, string password, string impersonateUsername)
        {
            connectionString = GetCrmConnectionString(connectionString, username, password);

            // An empty impersonation name gives a plain client with no CallerId.
            if (string.IsNullOrEmpty(impersonateUsername))
            {
                return new CrmServiceClient(connectionString);
            }
            else
            {
                //Impersonate
                CrmServiceClient serviceProxy = new CrmServiceClient(connectionString);

                bool impersonateUserNotFound = false;
                EntityCollection userQuery;
                try
                {
                    // Asks only for systemuserid of users whose domainname equals the given name;
                    // the first match's Id becomes CallerId, so later requests through this client
                    // run as that user.
                    userQuery = serviceProxy.RetrieveMultiple(new QueryExpression("systemuser")
                    {
                        ColumnSet = new ColumnSet("systemuserid") { AllColumns = false },
                        Distinct = true,
                        Criteria = {
                            Filters = {
                                new FilterExpression {
                                Conditions = {
                                    new ConditionExpression("domainname", ConditionOperator.Equal, impersonateUsername)
                                }}}}
                    });
                }
                catch
                {
                    // The client is disposed before the rethrow, so the exception leaves the cache
                    // factory and no entry is added for this key.
                    serviceProxy.Dispose();
                    throw;
                }

                if (userQuery != null && userQuery.Entities.Count > 0)
                {
                    serviceProxy.CallerId = userQuery.Entities[0].Id;
                }
                else
                {
                    impersonateUserNotFound = true;
                }

                if (impersonateUserNotFound == true)
                {
                    // A name with no matching user disposes the client and throws, again leaving
                    // nothing in the cache.
                    serviceProxy.Dispose();
                    throw new ApplicationException("Unable to find user for impersonation: '" + impersonateUsername + "'.");
                }

                return serviceProxy;
            }
        }

        /// <summary>
        /// The key is the raw inputs, so a braced data source name is looked up again only when a
        /// client is created or replaced.
        /// </summary>
        public static CrmServiceClient GetCrmService(string connectionString, Guid businessUnit)
        {
            return GetCachedClient((connectionString, businessUnit), () => GetCrmClient(connectionString, businessUnit));
        }
        private static CrmServiceClient GetCrmClient(string connectionString, Guid businessUnit)
        {
            connectionString = GetCrmConnectionString(connectionString, businessUnit);

            return new CrmServiceClient(connectionString);
        }

        public static CrmServiceClient GetCrmService(string connectionString, string username, string password, Guid businessUnit)
        {
            return GetCachedClient((connectionString, username, password, businessUnit), () => GetCrmClient(connectionString, username, password, businessUnit));
        }
        private static CrmServiceClient GetCrmClient(string connectionString, string username, string password, Guid businessUnit)
        {
            connectionString = GetCrmConnectionString(connectionString, username, password, businessUnit);

            return new CrmServiceClient(connectionString);
        }

        public static CrmServiceClient GetCrmService(string connectionString, Guid businessUnit, string impersonateUsername)
        {
            return GetCachedClient((connectionString, businessUnit, impersonateUsername), () => GetCrmClient(connectionString, businessUnit, impersonateUsername));
        }
        private static CrmServiceClient GetCrmClient(string connectionString, Guid businessUnit, string impersonateUsername)
        {
            // When no data service matched, the braced text is still passed on unchanged;
            // resolving it a second time in the call below finds nothing again and leaves it as
            // is.
            connectionString = GetCrmConnectionString(connectionString, businessUnit);

            if (string.IsNullOrEmpty(impersonateUsername))
            {
                return GetCrmClient(connectionString, businessUnit);
            }
            else
            {
                //Impersonate
                CrmServiceClient serviceProxy = GetCrmClient(connectionString, businessUnit);

                bool impersonateUserNotFound = false;
                EntityCollection userQuery;
                try
                {
                    userQuery = serviceProxy.RetrieveMultiple(new QueryExpression("systemuser")
                    {
                        ColumnSet = new ColumnSet("systemuserid") { AllColumns = false },
                        Distinct = true,
                        Criteria = {
                            Filters = {
                                new FilterExpression {
                                Conditions = {
                                    new ConditionExpression("domainname", ConditionOperator.Equal, impersonateUsername)
                                }}}}
                    });
                }
                catch
                {
                    serviceProxy.Dispose();
                    throw;
                }

                if (userQuery != null && userQuery.Entities.Count > 0)
                {
                    serviceProxy.CallerId = userQuery.Entities[0].Id;
                }
                else
                {
                    impersonateUserNotFound = true;
                }

                if (impersonateUserNotFound == true)
                {
                    serviceProxy.Dispose();
                    throw new ApplicationException("Unable to find user for impersonation: '" + impersonateUsername + "'.");
                }

                return serviceProxy;
            }
        }

        /// <summary>
        /// Scans the business unit's data services in order and returns the first whose name
        /// matches ignoring case, or null if none does.
        /// </summary>
        private static DataService LookupInfinitiDatasource(string datasourceName, Guid businessUnit)
        {
            Collection<DataService> dataServices = DataServiceController.GetDataServices(businessUnit);
            foreach (DataService ds in dataServices)
            {
                if (string.Equals(datasourceName, ds.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return ds;
                }
            }
            return null;
        }

        /// <summary>
        /// For ("Contact", false, "fullname", "emailaddress1") this yields "&lt;fetch
        /// mapping='logical'&gt;&lt;entity name='contact'&gt;&lt;attribute name='fullname'
        /// /&gt;&lt;attribute name='emailaddress1' /&gt;&lt;/entity&gt;&lt;/fetch&gt;". When
        /// allAttributes is true the attribute list is ignored; when it is false with no
        /// attributes, a single "&lt;attribute name='' /&gt;" is written.
        /// </summary>
        public static string BuildCrmFetchQuery(string entityName, bool allAttributes, params string[] attributes)
        {
            string attributeString = "";
            if (allAttributes)
            {
                attributeString = "<all-attributes />";
            }
            else
            {
                // SecurityElement.Escape turns quotes, ampersands and angle brackets into
                // entities, so a name cannot end the single-quoted attribute value.
                attributeString = "<attribute name='" + string.Join("' /><attribute name='", attributes.Select(SecurityElement.Escape)) + "' />";
            }

            // The entity name is lower-cased before escaping; attribute names keep their case.
            return string.Format("<fetch mapping='logical'><entity name='{0}'>{1}</entity></fetch>", SecurityElement.Escape(entityName.ToLower()), attributeString);
        }

        /// <summary>
        /// A cached client that is not ready is replaced by a new one, so a failed connection is
        /// retried on the next call with the same inputs.
        /// </summary>
        private static CrmServiceClient GetCachedClient(object key, Func<CrmServiceClient> getCrmClient)
        {
            // Keys are value tuples, so a cached client is found only when every element is equal,
            // and tuples of different shape never collide. Under concurrent calls
            // ConcurrentDictionary may run a factory more than once, but only one result is
            // stored.
            return _crmClientCache.AddOrUpdate(key, newKey => getCrmClient(), (cachedKey, client) => client.IsReady ? client : getCrmClient());
        }

        /// <summary>
        /// Clients are shared across threads and kept for the life of the process; only
        /// GetCachedClient replaces one, and only one that is not ready.
        /// </summary>
        private static ConcurrentDictionary<object, CrmServiceClient> _crmClientCache = new ConcurrentDictionary<object, CrmServiceClient>();
    }
}
