// Stand-in for the host platform's data source SDK (the host cannot be had here): the provider
// base class, the filter tree a form sends and the types that go with them.
using System;
using System.Collections.Generic;
using System.Data;

namespace Intelledox.Datasource
{
    public abstract class DatasourceProvider
    {
        public abstract bool CanInsert { get; }
        public abstract bool CanUpdate { get; }
        public abstract DataTable GetAvailableKeyFields(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract DataTable GetData(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract IDataReader GetDataReader(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract DataTable GetSchema(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication);
        public abstract string[] ObjectList(string connectionString, Guid objectType, string username, string password, bool windowsAuthentication, string prefixText);
        public abstract ObjectType[] ObjectTypes();
        public abstract bool TestConnection(string connectionString, string userName, string password, bool windowsAuthentication);
        public abstract bool Update(string connectionString, string query, Guid objectType, DataFilter criteria, DataTable data, string username, string password, bool windowsAuthentication);

        /// <summary>
        /// Writes to the host's log, here standard error.
        /// </summary>
        protected void LogEvent(string message, TraceEventType eventType)
        {
            Console.Error.WriteLine(eventType + ": " + message);
        }
    }

    public enum TraceEventType
    {
        Critical,
        Error,
        Warning,
        Information,
        Verbose
    }

    public class DataFilter
    {
        public ClauseType DataFilterType { get; set; }
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
        public ComparisonType CompareType { get; set; }
        public List<DataFilter> SubFilters { get; } = new List<DataFilter>();
    }

    public enum ClauseType
    {
        Compare,
        Operator_And,
        Operator_Or
    }

    public enum ComparisonType
    {
        Contains,
        DoesNotContain,
        Equals,
        EndsWith,
        GreaterThanEqualTo,
        GreaterThanValue,
        LessThanEqualTo,
        LessThanValue,
        StartsWith,
        NotEqualTo
    }

    public class ObjectType
    {
        public Guid Id { get; }
        public string Name { get; }
        public bool SupportsInsert { get; }
        public bool SupportsQuery { get; }

        public ObjectType(Guid id, string name, bool supportsInsert, bool supportsQuery)
        {
            Id = id;
            Name = name;
            SupportsInsert = supportsInsert;
            SupportsQuery = supportsQuery;
        }
    }

    public class IntelledoxDatasourceException : Exception
    {
        public IntelledoxDatasourceException(string message) : base(message)
        {
        }

        public IntelledoxDatasourceException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
