// Stand-in for Microsoft.Xrm.Tooling.Connector's CrmServiceClient (its package cannot be restored
// here): reads the connection string's Url and hands every call on to the stand-in organization
// at that Url (Organization.cs). Sign-in is not rebuilt: credentials are not checked.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using DynamicsStandIn;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Tooling.Connector
{
    public class CrmServiceClient : IOrganizationService, IDisposable
    {
        private readonly Organization _organization;
        private readonly string _userName;

        /// <summary>
        /// Only Url, Username and Domain are read here. The password and authentication type are
        /// ignored and nothing signs in, unlike the real client, which authenticates when
        /// constructed and is not ready when sign-in fails.
        /// </summary>
        public CrmServiceClient(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var url = builder.TryGetValue("Url", out var value) ? value as string : null;
            if (string.IsNullOrWhiteSpace(url))
            {
                LastCrmError = "The connection string holds no Url.";
            }
            else if ((_organization = Organization.At(url)) == null)
            {
                LastCrmError = "No organization answers at '" + url + "'.";
            }
            _userName = builder.TryGetValue("Username", out var user) ? user as string : null;
            if (_userName != null && builder.TryGetValue("Domain", out var domain))
            {
                _userName = domain + "\\" + _userName;
            }
        }

        public bool IsReady => _organization != null;

        public string LastCrmError { get; private set; } = "";

        /// <summary>
        /// The systemuser that requests run as; empty for the connection's own user.
        /// </summary>
        public Guid CallerId { get; set; }

        public ServiceProxy OrganizationServiceProxy { get; } = new ServiceProxy();

        public Guid Create(Entity entity)
        {
            return ((CreateResponse)Execute(new CreateRequest { Target = entity })).id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return OrganizationServiceProxy.Typed(((RetrieveResponse)Execute(new RetrieveRequest { Target = new EntityReference(entityName, id), ColumnSet = columnSet })).Entity);
        }

        public void Update(Entity entity)
        {
            Execute(new UpdateRequest { Target = entity });
        }

        public void Delete(string entityName, Guid id)
        {
            Execute(new DeleteRequest { Target = new EntityReference(entityName, id) });
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            Execute(new AssociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            Execute(new DisassociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var collection = ((RetrieveMultipleResponse)Execute(new RetrieveMultipleRequest { Query = query })).EntityCollection;
            return new EntityCollection(collection.Entities.Select(OrganizationServiceProxy.Typed).ToList()) { EntityName = collection.EntityName };
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (!IsReady)
            {
                throw new InvalidOperationException(LastCrmError);
            }
            return _organization.Execute(request, CallerId, _userName);
        }

        /// <summary>
        /// Dispose does nothing here, unlike the real client, which releases its service
        /// connection.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The service proxy behind the client: once proxy types are on, retrieved records come back
    /// as the early-bound classes of the assemblies marked with ProxyTypesAssembly.
    /// </summary>
    public class ServiceProxy
    {
        private Dictionary<string, Type> _proxyTypes = new Dictionary<string, Type>();

        public void EnableProxyTypes()
        {
            _proxyTypes = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.IsDefined(typeof(ProxyTypesAssemblyAttribute)))
                .SelectMany(LoadableTypes)
                .Where(t => t.IsDefined(typeof(EntityLogicalNameAttribute)))
                .ToDictionary(t => t.GetCustomAttribute<EntityLogicalNameAttribute>().LogicalName);
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        internal Entity Typed(Entity entity)
        {
            if (!_proxyTypes.TryGetValue(entity.LogicalName, out var type))
            {
                return entity;
            }
            return (Entity)typeof(Entity).GetMethod(nameof(Entity.ToEntity)).MakeGenericMethod(type).Invoke(entity, null);
        }
    }
}
