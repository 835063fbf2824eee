// Stand-in for the host platform's registries (the host cannot be had here): users, business
// units and data services. The host fills them; the stand-in holds only what it is given.
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using Intelledox.Model;

namespace Intelledox.Controller
{
    public static class UserController
    {
        private static readonly ConcurrentDictionary<Guid, User> _users = new ConcurrentDictionary<Guid, User>();

        public static void AddUser(User user)
        {
            _users[user.UserGuid] = user;
        }

        public static User GetUser(Guid userGuid)
        {
            return _users.TryGetValue(userGuid, out var user) ? user : null;
        }
    }

    public static class BusinessUnitController
    {
        private static readonly ConcurrentDictionary<Guid, BusinessUnit> _businessUnits = new ConcurrentDictionary<Guid, BusinessUnit>();

        public static void AddBusinessUnit(BusinessUnit businessUnit)
        {
            _businessUnits[businessUnit.BusinessUnitGuid] = businessUnit;
        }

        public static BusinessUnit GetBusinessUnit(Guid businessUnitGuid)
        {
            return _businessUnits.TryGetValue(businessUnitGuid, out var businessUnit) ? businessUnit : null;
        }
    }

    public static class DataServiceController
    {
        private static readonly ConcurrentDictionary<Guid, DataService> _dataServices = new ConcurrentDictionary<Guid, DataService>();

        public static void AddDataService(DataService dataService)
        {
            _dataServices[dataService.DataServiceGuid] = dataService;
        }

        /// <summary>
        /// Lists the business unit's data services without their connection strings and credentials.
        /// </summary>
        public static Collection<DataService> GetDataServices(Guid businessUnit)
        {
            return new Collection<DataService>(_dataServices.Values
                .Where(ds => ds.BusinessUnitGuid == businessUnit)
                .Select(ds => new DataService { DataServiceGuid = ds.DataServiceGuid, BusinessUnitGuid = ds.BusinessUnitGuid, Name = ds.Name })
                .ToList());
        }

        /// <summary>
        /// The whole data service, when the key is its business unit's tenant key; else null.
        /// </summary>
        public static DataService GetDataService(Guid dataServiceGuid, byte[] tenantKey)
        {
            if (_dataServices.TryGetValue(dataServiceGuid, out var ds)
                && BusinessUnitController.GetBusinessUnit(ds.BusinessUnitGuid)?.TenantKey?.SequenceEqual(tenantKey ?? new byte[0]) == true)
            {
                return ds;
            }
            return null;
        }
    }
}
