/*
 * Exposes Dynamics CRM entity records and option-set choices as read-only DataTables through the
 * DatasourceProvider contract. A query names an entity or option set. It may be followed by a
 * bracketed field list such as "contact [firstname|lastname|full:{firstname} {lastname}]", where
 * each alias:template entry becomes a computed column filled per row from other fields. GetSchema
 * and GetAvailableKeyFields describe the columns. GetData parses the list, opens a service client
 * (impersonating a user supplied through a "(ImpersonateUser)" filter), builds typed columns from
 * cached entity metadata, turns the DataFilter tree into SDK filter conditions, retrieves the
 * records and copies attribute values into rows. Entity metadata and the entity list are kept
 * briefly in the process-wide MemoryCache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using Intelledox.Datasource;
using Intelledox.Model;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;

namespace Dynamics365Extension
{
    /// <summary>
    /// Read-only provider for two object kinds, entity and option set, told apart only by the two
    /// GUID fields at the bottom. GetCrmSchema returns null for any other objectType.
    /// </summary>
    internal class DynamicsDataProvider: DatasourceProvider
    {
        /// <summary>
        /// Neither inserts nor updates are offered, and Update throws.
        /// </summary>
        public override bool CanInsert => false;

        public override bool CanUpdate => false;

        /// <summary>
        /// Returns a table with no rows whose columns are the fields usable as keys. Option sets
        /// have none. For an entity with a bracket list, the columns come from the list, but an
        /// alias:template entry contributes only the fields named in its braces, not the alias
        /// itself. Without a list, every attribute of the entity is loaded from metadata as a typed
        /// column. The impersonation pseudo-column is appended in both cases, so a form can pass
        /// the user to impersonate as a filter.
        /// </summary>
        public override DataTable GetAvailableKeyFields(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            var result = default(DataTable);

            if (objectType == _optionSetType)
            {
                result = new DataTable();
            }
            else if (objectType == _entityType)
            {
                // Both brackets must be present. Text from the first '[' onward is taken with all
                // brackets removed, so "account [name|accountid]" yields "name|accountid".
                if (query.Contains('[') && query.Contains(']'))
                {
                    result = new DataTable();

                    var fields = query.Substring(query.IndexOf('[')).Replace("]", "").Replace("[", "").Trim();
                    // Pipe is the default separator. Comma is used only when the list has commas
                    // and no pipe, so "a,b" splits on commas but "a|b,c" gives "a" and "b,c".
                    var separator = '|';
                    if (fields.Contains(",") && (!fields.Contains("|")))
                    {
                        separator = ',';
                    }
                    foreach (string field in fields.Split(new char[] {separator}, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (field.Contains(":"))
                        {
                            // Only the first colon splits, so a template may itself contain
                            // colons. The alias before the colon is ignored here.
                            var columnValue = field.Split(new char[] {':'}, 2)[1];
                            // The lazy pattern picks out each {name} separately, so "{a} - {b}"
                            // gives a and b. A name referenced twice is added only once.
                            var regex = new Regex(@"\{(.*?)\}");
                            var matches = regex.Matches(columnValue);
                            foreach (var item in matches)
                            {
                                var fieldName = ((Match) item).Value.TrimStart(new char[] {'{'}).TrimEnd(new char[] {'}'});
                                if (!result.Columns.Contains(fieldName))
                                {
                                    result.Columns.Add(fieldName);
                                }
                            }
                        }
                        else if (!result.Columns.Contains(field.Trim()))
                        {
                            result.Columns.Add(field.Trim());
                        }
                    }
                }
                else
                {
                    // No impersonation here; the client is opened with the given credentials only.
                    CrmServiceClient serviceProxy = DynamicsConnection.GetCrmService(connectionString, username, password);
                    result = GetCrmFields(serviceProxy, connectionString, query);
                }
            }

            result.Columns.Add(_impersonateUserField);

            return result;
        }

        /// <summary>
        /// Searches the filter tree depth first and returns the first non-empty value of a Compare
        /// clause on the impersonation pseudo-field, matched in any case. It returns "" for a null
        /// filter or when nothing matches. A Compare clause on another field ends its branch, and
        /// only clauses with sub-filters are descended into. Example: AND(status=1,
        /// (ImpersonateUser)=u1) returns "u1".
        /// </summary>
        private string GetImpersonationUser(DataFilter criteria)
        {
            if (criteria != null)
            {
                if (criteria.DataFilterType == ClauseType.Compare)
                {
                    if (criteria.FieldName.Equals(_impersonateUserField, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return criteria.FieldValue;
                    }
                }
                else if (criteria.SubFilters != null && criteria.SubFilters.Count > 0)
                {
                    foreach (var subFilter in criteria.SubFilters)
                    {
                        // An empty result from one branch lets the loop try the next sibling, so
                        // an empty impersonation value does not stop the search.
                        var filterName = GetImpersonationUser(subFilter);
                        if (!string.IsNullOrEmpty(filterName))
                        {
                            return filterName;
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Loads rows for an option set or an entity. The bracket list is parsed into crmFields
        /// (attributes to request) and metaDummyFields (alias to template), and the query is cut to
        /// the bare name. A service client is then opened as the impersonated user when the filter
        /// carries one. Columns come from GetCrmSchema, called with the untrimmed query so the
        /// metadata lookup is narrowed to the listed fields, and alias columns are appended after
        /// them. Failures after schema retrieval are logged with a masked connection string and
        /// rethrown wrapped.
        /// </summary>
        public override DataTable GetData(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            // Start time feeds the Duration diagnostic logged on failure.
            var start = DateTime.UtcNow;
            // Keeps the full text including the bracket list, because query itself is shortened
            // below.
            string orgMetadataQuery = query;
            var crmFields = new List<string>();
            var metaDummyFields = new Dictionary<string, string>();
            if (query.Contains('[') && query.Contains(']'))
            {
                //User specified the fields from CRM to load
                var fields = query.Substring(query.IndexOf('[')).Replace("]", "").Replace("[", "").Trim();
                var separator = '|';
                if (fields.Contains(",") && (!fields.Contains("|")))
                {
                    separator = ',';
                }
                foreach (string field in fields.Split(new char[] {separator}, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (field.Contains(":"))
                    {
                        var columnName = field.Split(new char[] {':'}, 2)[0];
                        var columnValue = field.Split(new char[] {':'}, 2)[1];

                        // The first definition of an alias wins. A later entry with the same alias
                        // is skipped, together with the fields it references.
                        if (!metaDummyFields.ContainsKey(columnName))
                        {
                            metaDummyFields.Add(columnName, columnValue);

                            var regex = new Regex(@"\{(.*?)\}");

                            var matches = regex.Matches(columnValue);
                            foreach (var item in matches)
                            {
                                var fieldName = ((Match)item).Value.TrimStart(new char[] { '{' }).TrimEnd(new char[] { '}' });
                                // Template fields are added once each, but plain entries in the
                                // else branch are added as often as they are listed.
                                if (!crmFields.Contains(fieldName))
                                {
                                    crmFields.Add(fieldName);
                                }
                            }
                        }
                    }
                    else
                    {
                        crmFields.Add(field.Trim());
                    }
                }

                // From here on, query holds only the entity or option-set name; "contact
                // [fullname]" becomes "contact".
                query = query.Substring(0, query.IndexOf('[')).Trim();
            }

            var impUser = GetImpersonationUser(criteria);
            // An empty impUser is passed when no impersonation filter exists.
            CrmServiceClient serviceProxy = DynamicsConnection.GetCrmService(connectionString, username, password, impUser);

            // The schema must exist before rows are built, because the copy loop keeps only
            // attributes whose names are already columns.
            var result = GetCrmSchema(serviceProxy, connectionString, orgMetadataQuery, objectType);

            foreach(var newField in metaDummyFields)
            {
                // Alias columns are added as string columns after the metadata columns. An alias
                // equal to a real attribute name reuses that column and its type.
                if (!result.Columns.Contains(newField.Key))
                {
                    result.Columns.Add(newField.Key);
                }
            }

            // Any failure while loading is logged and thrown on to the caller.
            try
            {
                if (objectType == _optionSetType)
                {
                    //Field type has been recoreded
                    if (query.Contains('.'))
                    {
                        //Pick attribute
                        var reqMetadata = new Microsoft.Xrm.Sdk.Messages.RetrieveAttributeRequest();
                        // A name of the form "entity.attribute" selects a choice attribute on an
                        // entity. The part before the first dot is the entity logical name and the
                        // part after it is the attribute.
                        reqMetadata.EntityLogicalName = query.Trim().Split('.')[0];
                        // An empty MetadataId leaves the lookup to the two logical names.
                        reqMetadata.MetadataId = Guid.Empty;
                        reqMetadata.LogicalName = query.Trim().Split('.')[1];
                        reqMetadata.RetrieveAsIfPublished = true;

                        OrganizationResponse resp = null;
                        using (OrganizationServiceContext ctx = new OrganizationServiceContext(serviceProxy))
                        {
                            resp = ctx.Execute(reqMetadata);
                        }

                        if (resp != null && resp.Results != null)
                        {
                            foreach (var attributeResult in resp.Results)
                            {
                                // Each result is cast to EnumAttributeMetadata, so the named
                                // attribute must be a choice-style attribute. Any other type fails
                                // the cast and ends in the catch block.
                                var attribMetadata = (EnumAttributeMetadata) attributeResult.Value;

                                foreach (var optionMetadata in attribMetadata.OptionSet.Options)
                                {
                                    var row = result.NewRow();
                                    result.BeginLoadData();
                                    // Key is the first localized label, trimmed, and Value is the
                                    // integer option value. Description is set only when a
                                    // localized description exists; otherwise the cell stays
                                    // DBNull.
                                    row["Key"] = optionMetadata.Label.LocalizedLabels[0].Label.Trim();
                                    row["Value"] = optionMetadata.Value.Value;
                                    if (optionMetadata.Description != null && optionMetadata.Description.LocalizedLabels != null && optionMetadata.Description.LocalizedLabels.Count > 0)
                                    {
                                        row["Description"] = optionMetadata.Description.LocalizedLabels[0].Label.Trim();
                                    }
                                    result.Rows.Add(row);
                                    result.EndLoadData();
                                }
                            }
                        }
                    }
                    else
                    {
                        //select optionset

                        var req = new Microsoft.Xrm.Sdk.Messages.RetrieveOptionSetRequest { Name = query.Trim() };
                        // A name without a dot is treated as a global option set. The metadata is
                        // cast to OptionSetMetadata, so a boolean option set fails the cast and is
                        // reported through the catch block.
                        var resp = (Microsoft.Xrm.Sdk.Messages.RetrieveOptionSetResponse)serviceProxy.Execute(req);

                        foreach (var optionMetadata in ((OptionSetMetadata) resp.OptionSetMetadata).Options)
                        {
                            var row = result.NewRow();
                            result.BeginLoadData();
                            row["Key"] = optionMetadata.Label.LocalizedLabels[0].Label.Trim();
                            row["Value"] = optionMetadata.Value.Value;
                            if (optionMetadata.Description != null && optionMetadata.Description.LocalizedLabels != null && optionMetadata.Description.LocalizedLabels.Count > 0)
                            {
                                row["Description"] = optionMetadata.Description.LocalizedLabels[0].Label.Trim();
                            }
                            result.Rows.Add(row);
                            result.EndLoadData();
                        }
                    }
                }
                else if (objectType == _entityType)
                {

                    var results = default(EntityCollection);
                    // The DataFilter tree is converted first. A result with no conditions and no
                    // child filters sends the request down the unfiltered paths below.
                    var crmCriteria = GetCriteriaFilter(criteria);

                    if (crmCriteria.Conditions.Count > 0 || crmCriteria.Filters.Count > 0)
                    {
                        foreach (var condition in crmCriteria.Conditions)
                        {
                            // Only top-level conditions are scanned, so a "{currentuserid}" token
                            // inside a nested group is sent unchanged. The token, matched in any
                            // case, is replaced by the impersonated caller's id when one is set,
                            // and otherwise by the id WhoAmI reports for the connected account.
                            if (condition.Values.Count == 1 && condition.Values[0] is string && condition.Values[0].ToString().Equals("{currentuserid}", StringComparison.OrdinalIgnoreCase))
                            {
                                var userId = serviceProxy.CallerId;
                                if (userId != Guid.Empty)
                                {
                                    condition.Values[0] = userId.ToString();
                                }
                                else
                                {
                                    var whoAmI = (Microsoft.Crm.Sdk.Messages.WhoAmIResponse)serviceProxy.Execute(new Microsoft.Crm.Sdk.Messages.WhoAmIRequest());
                                    if (whoAmI != null)
                                    {
                                        condition.Values[0] = whoAmI.UserId.ToString();
                                    }
                                }
                            }
                        }

                        // The name is lowered before use, since entity logical names are lower
                        // case.
                        var subQuery = new QueryExpression(query.ToLower());
                        // No field list means all attributes are requested.
                        if (crmFields.Count == 0)
                        {
                            subQuery.ColumnSet = new ColumnSet(true);
                        }
                        else
                        {
                            subQuery.ColumnSet = new ColumnSet();
                            subQuery.ColumnSet.AddColumns(crmFields.ToArray());
                        }
                        // Distinct drops duplicate records, and the converted filter becomes a
                        // child of the query's root criteria.
                        subQuery.Distinct = true;
                        subQuery.Criteria.AddFilter(crmCriteria);

                        var req = new RetrieveMultipleRequest();
                        req.Query = subQuery;

                        using (OrganizationServiceContext ctx = new OrganizationServiceContext(serviceProxy))
                        {
                            results = (EntityCollection)ctx.Execute(req).Results["EntityCollection"];
                        }
                    }
                    else
                    {
                        //Select All from table
                        if (crmFields.Count == 0)
                        {
                            var req = new RetrieveMultipleRequest();
                            // Without criteria, the FetchXML text comes from
                            // DynamicsConnection.BuildCrmFetchQuery, which gets the bare name and
                            // true when no field list was given.
                            req.Query = new FetchExpression(DynamicsConnection.BuildCrmFetchQuery(query, true));

                            using (OrganizationServiceContext ctx = new OrganizationServiceContext(serviceProxy))
                            {
                                results = (EntityCollection)ctx.Execute(req).Results["EntityCollection"];
                            }
                        }
                        else
                        {
                            var req = new RetrieveMultipleRequest();
                            // With a field list, false and the requested names are passed instead.
                            req.Query = new FetchExpression(DynamicsConnection.BuildCrmFetchQuery(query, false, crmFields.ToArray()));

                            using (OrganizationServiceContext ctx = new OrganizationServiceContext(serviceProxy))
                            {
                                results = (EntityCollection)ctx.Execute(req).Results["EntityCollection"];
                            }
                        }
                    }

                    // A single BeginLoadData/EndLoadData pair spans all entity rows, unlike the
                    // per-row pairs used for option sets.
                    result.BeginLoadData();

                    //Copy data into data table
                    foreach (var item in results.Entities)
                    {
                        var row = result.NewRow();
                        // The keys are copied to a list so the checks below can ask whether the
                        // record also returned its own "<field>name" attribute.
                        var attributeKeys = item.Attributes.Keys.ToList();

                        //Only columns that appear in Data Source definition will be imported
                        foreach (var fld in attributeKeys)
                        {
                            if (result.Columns.Contains(fld))
                            {
                                object val;
                                item.Attributes.TryGetValue(fld, out val);
                                // Choice values are stored as their integer. When the schema has a
                                // "<field>name" column that the record did not supply, the
                                // formatted label is written there, so statuscode fills
                                // statuscodename with its display text.
                                if (val is OptionSetValue)
                                {
                                    var fldVal = (OptionSetValue) val;
                                    row.SetField(fld, fldVal.Value);

                                    var pickName = fld + "name";
                                    if (result.Columns.Contains(pickName) && !attributeKeys.Contains(pickName))
                                    {
                                        row.SetField(pickName, item.FormattedValues[fld]);
                                    }
                                }
                                else if (val is Money)
                                {
                                    // Money is unwrapped to its decimal amount.
                                    var fldVal = (Money) val;
                                    row.SetField(fld, fldVal.Value);
                                }
                                else if (val is EntityReference)
                                {
                                    // Lookups store the referenced record's Id. A "<field>name"
                                    // column not returned by the record receives the reference's
                                    // Name instead.
                                    var fldVal = (EntityReference) val;
                                    row.SetField(fld, fldVal.Id);

                                    var refName = fld + "name";
                                    if (result.Columns.Contains(refName) && !attributeKeys.Contains(refName))
                                    {
                                        row.SetField(refName, fldVal.Name);
                                    }
                                }
                                else if (val is DateTime)
                                {
                                    // Dates are stored as the service returns them.
                                    row.SetField(fld, val);
                                }
                                else if (val is int)
                                {
                                    int tinyint;

                                    // Parsing its own invariant text succeeds for every int,
                                    // negatives included, since NumberStyles.Number permits a
                                    // leading sign, so the value is written unchanged.
                                    if (int.TryParse(val.ToString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out tinyint))
                                    {
                                        row.SetField(fld, val);
                                    }
                                }
                                else if (val is bool)
                                {
                                    // Booleans are written as the text "True" or "False"; the
                                    // column's own type decides how that text is stored.
                                    row.SetField(fld, val.ToString());
                                }
                                else if (item.FormattedValues.ContainsKey(fld))
                                {
                                    row.SetField(fld, item.FormattedValues[fld]);
                                }
                                else
                                {
                                    row.SetField(fld, val);
                                }
                            }
                        }

                        // Templates are applied after all attributes are copied, so every {name}
                        // reads the value just set in this row. An unset cell is DBNull, whose
                        // text is empty. Example: "{firstname} {lastname}" with A and B gives "A
                        // B", and with firstname unset gives " B".
                        foreach (var meta in metaDummyFields)
                        {
                            string metaVal = meta.Value;

                            var regex = new Regex(@"\{(.*?)\}");
                            var matches = regex.Matches(metaVal);
                            foreach (var match in matches)
                            {
                                string metaItem = ((Match)match).Value;
                                // The braces are stripped to find the column, but the whole
                                // "{name}" token is what gets replaced. Replace changes every
                                // occurrence, so a repeated token is fully substituted on its
                                // first match.
                                var fieldValue = row[metaItem.TrimStart(new char[] { '{' }).TrimEnd(new char[] { '}' })].ToString() ?? string.Empty;
                                metaVal = metaVal.Replace(metaItem, fieldValue);
                            }

                            // The alias column receives the substituted text, overwriting any
                            // value copied into it from a same-named attribute.
                            row[meta.Key] = metaVal;
                        }

                        result.Rows.Add(row);
                    }

                    result.EndLoadData();
                }
            }
            catch (Exception ex)
            {
                // Two events are logged: the full exception, then an HTML diagnostics table with
                // the masked connection string, the trimmed entity name, the object type and the
                // elapsed milliseconds.
                LogEvent("Error in xRMDataProvider: " + ex.ToString(), TraceEventType.Error);
                var diagTable = new Dictionary<string, string>();
                diagTable.Add("CRM Connection String", MaskConnectionString(connectionString));
                diagTable.Add("Entity", query);
                diagTable.Add("ObjectType", objectType.ToString());
                diagTable.Add("Duration", DateTime.UtcNow.Subtract(start).TotalMilliseconds + "ms");

                LogEvent(BuildDiagTable("Error Diagnostics", diagTable), TraceEventType.Information);

                throw new IntelledoxDatasourceException("Unable to retrieve Dynamics xRM data", ex);
            }

            return result;
        }

        /// <summary>
        /// Runs the whole GetData load and reads from the resulting in-memory table, so nothing is
        /// streamed from the service.
        /// </summary>
        public override IDataReader GetDataReader(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            return GetData(connectionString, query, objectType, criteria, username, password, windowsAuthentication).CreateDataReader();
        }

        /// <summary>
        /// For an entity with a bracket list, the schema is built from the text alone with no
        /// service call. Alias names, the fields their templates reference and plain entries all
        /// become string columns, each added once. Otherwise the connection is opened and metadata
        /// decides the columns and their types, as in GetData.
        /// </summary>
        public override DataTable GetSchema(string connectionString, string query, Guid objectType, DataFilter criteria, string username, string password, bool windowsAuthentication)
        {
            if ((objectType == _entityType) && query.Contains('[') && query.Contains(']'))
            {
                var result = new DataTable();

                var fields = query.Substring(query.IndexOf('[')).Replace("]", "").Replace("[", "").Trim();
                var separator = '|';
                if (fields.Contains(",") && (!fields.Contains("|")))
                {
                    separator = ',';
                }
                foreach (string field in fields.Split(new char[] {separator}, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (field.Contains(":"))
                    {
                        // Unlike GetAvailableKeyFields, the alias name itself becomes a column
                        // here, added before the fields it references.
                        var columnName = field.Split(new char[] {':'}, 2)[0];
                        var columnValue = field.Split(new char[] {':'}, 2)[1];
                        if (!result.Columns.Contains(columnName))
                        {
                            result.Columns.Add(columnName);
                        }

                        var regex = new Regex(@"\{(.*?)\}");
                        var matches = regex.Matches(columnValue);
                        foreach (var item in matches)
                        {
                            var fieldName = ((Match)item).Value.TrimStart(new char[] { '{' }).TrimEnd(new char[] { '}' });
                            if (!result.Columns.Contains(fieldName))
                            {
                                result.Columns.Add(fieldName);
                            }
                        }
                    }
                    else if (!result.Columns.Contains(field.Trim()))
                    {
                        result.Columns.Add(field.Trim());
                    }
                }

                return result;
            }
            else
            {
                CrmServiceClient serviceProxy = DynamicsConnection.GetCrmService(connectionString, username, password);
                return GetCrmSchema(serviceProxy, connectionString, query, objectType);
            }
        }

        

        /// <summary>
        /// Builds the empty result table. Option sets get a fixed layout: Key up to 255 characters,
        /// integer Value, and Description up to 1000 characters. Entities get typed metadata
        /// columns, and any other object type gets null.
        /// </summary>
        private DataTable GetCrmSchema(CrmServiceClient serviceProxy, string connectionString, string query, Guid objectType)
        {
            if (objectType == _optionSetType)
            {
                var table = new DataTable();

                var dcKey = table.Columns.Add("Key", typeof(string));
                dcKey.MaxLength = 255;
                table.Columns.Add("Value", typeof(int));

                var dcDescription = table.Columns.Add("Description", typeof(string));
                dcDescription.MaxLength = 1000;

                return table;
            }
            else if (objectType == _entityType)
            {
                return GetCrmFields(serviceProxy, connectionString, query);
            }

            return null;
        }

        /// <summary>
        /// Turns the cached or fetched attribute map into typed columns. Failures are logged with
        /// the masked connection string and the query text, then rethrown. A metadata error
        /// therefore arrives wrapped twice in IntelledoxDatasourceException.
        /// </summary>
        private DataTable GetCrmFields(CrmServiceClient serviceProxy, string connectionString, string query)
        {
            try
            {
                return ListToTable(GetFields(serviceProxy, query, connectionString));
            }
            catch (Exception ex)
            {
                LogEvent(ex.ToString(), TraceEventType.Error);
                var diagTable = new Dictionary<string, string>();
                diagTable.Add("CRM Connection String", MaskConnectionString(connectionString));
                diagTable.Add("Entity", query);

                LogEvent(BuildDiagTable("Error Diagnostics", diagTable), TraceEventType.Information);

                throw new IntelledoxDatasourceException("Unable to retrieve Dynamics xRM fields", ex);
            }
        }

        /// <summary>
        /// One string column per name, in list order.
        /// </summary>
        private DataTable ListToTable(List<string> fields)
        {
            var result = new DataTable();

            foreach (string fld in fields)
            {
                result.Columns.Add(fld, typeof(string));
            }

            return result;
        }

        /// <summary>
        /// Maps metadata type codes to column types: BigInt to long, Boolean to bool, DateTime to
        /// DateTime, Decimal to decimal, Double to double and Integer to int. Every other code,
        /// including Money, Picklist and Lookup, gets a string column.
        /// </summary>
        private DataTable ListToTable(Dictionary<string, AttributeTypeCode> fields)
        {
            var result = new DataTable();

            foreach (KeyValuePair<string, AttributeTypeCode> fld in fields)
            {
                if (fld.Value == AttributeTypeCode.BigInt)
                {
                    result.Columns.Add(fld.Key, typeof(long));
                }
                else if (fld.Value == AttributeTypeCode.Boolean)
                {
                    result.Columns.Add(fld.Key, typeof(bool));
                }
                else if (fld.Value == AttributeTypeCode.DateTime)
                {
                    result.Columns.Add(fld.Key, typeof(DateTime));
                }
                else if (fld.Value == AttributeTypeCode.Decimal)
                {
                    result.Columns.Add(fld.Key, typeof(decimal));
                }
                else if (fld.Value == AttributeTypeCode.Double)
                {
                    result.Columns.Add(fld.Key, typeof(double));
                }
                else if (fld.Value == AttributeTypeCode.Integer)
                {
                    result.Columns.Add(fld.Key, typeof(int));
                }
                else
                {
                    result.Columns.Add(fld.Key, typeof(string));
                }
            }

            return result;
        }

        /// <summary>
        /// Returns attribute logical names with their type codes for the entity named before the
        /// bracket list. When a list is given, it keeps only listed fields and fields referenced by
        /// templates. The map is cached for _schemaCacheSeconds under "CRM" + the full query text +
        /// "_" + the connection string. The cached dictionary itself is returned, so callers must
        /// not modify it.
        /// </summary>
        private Dictionary<string, AttributeTypeCode> GetFields(CrmServiceClient serviceProxy, string query, string connectionString)
        {
            var dynFields = new List<string>();
            string filterQuery = query;
            // Only '[' is checked here, while the callers require both brackets before parsing.
            if (query.Contains("["))
            {
                //Collect the fields the user asked for
                var fields = query.Substring(query.IndexOf('[')).Replace("]", "").Replace("[", "").Trim();
                var separator = '|';
                if (fields.Contains(",") && (!fields.Contains("|")))
                {
                    separator = ',';
                }
                foreach (string field in fields.Split(new char[] {separator}, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (field.Contains(":"))
                    {
                        var columnValue = field.Split(new char[] {':'}, 2)[1];
                        var regex = new Regex(@"\{(.*?)\}");
                        var matches = regex.Matches(columnValue);
                        foreach (var item in matches)
                        {
                            var fieldName = ((Match)item).Value.TrimStart(new char[] { '{' }).TrimEnd(new char[] { '}' });
                            if (!dynFields.Contains(fieldName))
                            {
                                dynFields.Add(fieldName);
                            }
                        }
                    }
                    else
                    {
                        dynFields.Add(field.Trim());
                    }
                }

                query = query.Substring(0, query.IndexOf('[')).Trim();
            }

            // The key uses filterQuery, the untrimmed text, so "contact [a]" and "contact [b]" are
            // separate entries. On a miss the cache yields null and the cast passes it through.
            var flds = (Dictionary<string, AttributeTypeCode>)_cache["CRM" + filterQuery + "_" + connectionString];
            if (flds != null)
            {
                return flds;
            }

            flds = new Dictionary<string, AttributeTypeCode>();

            try
            {
                //Entity Request - needs entities
                var entityRequest = new RetrieveEntityRequest
                {
                    // To get attribute metadata then EntityFilters MUST contain "Attributes"
                    EntityFilters = EntityFilters.Attributes,
                    RetrieveAsIfPublished = true,
                    LogicalName = query.ToLower(),
                };

                RetrieveEntityResponse entityResponse = null;
                using (OrganizationServiceContext ctx = new OrganizationServiceContext(serviceProxy))
                {
                    entityResponse = (RetrieveEntityResponse)ctx.Execute(entityRequest);
                }

                //Create table schema and store creation types
                foreach (var attrMetadata in entityResponse.EntityMetadata.Attributes)
                {
                    // Listed names match in any case, while the column keeps the metadata
                    // spelling. A listed name the entity lacks is silently absent from the result.
                    if (!flds.ContainsKey(attrMetadata.LogicalName))
                    {
                        //Add if metatdata row required, or no filter is set (request entire table)
                        if ((dynFields.Count == 0) || dynFields.Contains(attrMetadata.LogicalName, StringComparer.OrdinalIgnoreCase))
                        {
                            flds.Add(attrMetadata.LogicalName, attrMetadata.AttributeType.Value);
                        }
                    }
                }

                // The entry expires a fixed 60 seconds after it is stored, however often it is
                // read, unlike the sliding entry in ObjectList.
                var dicItemPolicy = new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(_schemaCacheSeconds) };
                _cache.Set("CRM" + filterQuery + "_" + connectionString, flds, dicItemPolicy);

                return flds;
            }
            catch (Exception ex)
            {
                throw new IntelledoxDatasourceException("Unable to retrieve Dynamics xRM fields - data ", ex);
            }
        }

        /// <summary>
        /// Converts a DataFilter tree into an SDK FilterExpression. The tree is first normalized by
        /// ExtractCriteria. An And/Or node sets the operator, nested groups recurse into child
        /// filters and leaves become conditions. A lone Compare node becomes one condition under
        /// the default And operator. Conditions on the impersonation pseudo-field are dropped, and
        /// a null filter yields an empty expression, which GetData treats as no criteria.
        /// </summary>
        private FilterExpression GetCriteriaFilter(DataFilter crit)
        {
            var results = new FilterExpression();

            if (crit != null)
            {
                var critSaved = ExtractCriteria(crit);

                if (critSaved.DataFilterType == ClauseType.Operator_And || critSaved.DataFilterType == ClauseType.Operator_Or)
                {
                    if (critSaved.DataFilterType == ClauseType.Operator_Or)
                    {
                        results.FilterOperator = LogicalOperator.Or;
                    }
                    else
                    {
                        results.FilterOperator = LogicalOperator.And;
                    }

                    foreach (var subCrit in critSaved.SubFilters)
                    {
                        if (subCrit.DataFilterType == ClauseType.Operator_And || subCrit.DataFilterType == ClauseType.Operator_Or)
                        {
                            // Nested groups become child filters with their own And/Or operator.
                            results.AddFilter(GetCriteriaFilter(subCrit));

                            //Check if user has selected operation for null values
                            if (string.IsNullOrEmpty(subCrit.FieldValue) && (subCrit.CompareType == ComparisonType.Equals || subCrit.CompareType == ComparisonType.NotEqualTo))
                            {
                                results.AddCondition(GetCriteriaCondition(subCrit, true));
                            }
                        }
                        else
                        {
                            if (subCrit.FieldName.Equals(_impersonateUserField, StringComparison.InvariantCultureIgnoreCase))
                            {
                                //The impersonation field enables form permissions in the UI, but is not a valid CRM field
                                continue;
                            }

                            // An empty value under Equals or NotEqualTo gets a second condition.
                            // Equals "" yields a Null test followed by an equality with "", and
                            // NotEqualTo "" yields NotNull followed by inequality with "". Both
                            // join this node's operator.
                            results.AddCondition(GetCriteriaCondition(subCrit));
                            if(string.IsNullOrEmpty(subCrit.FieldValue))
                            {
                                //Check if user has selected operation for null values
                                if (subCrit.CompareType == ComparisonType.Equals || subCrit.CompareType == ComparisonType.NotEqualTo)
                                {
                                    results.AddCondition(GetCriteriaCondition(subCrit, true));
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A lone Compare on the impersonation field leaves the filter empty.
                    if (critSaved.FieldName.Equals(_impersonateUserField, StringComparison.InvariantCultureIgnoreCase))
                    {
                        //The impersonation field enables form permissions in the UI, but is not a valid CRM field
                        return results;
                    }

                    results.AddCondition(GetCriteriaCondition(critSaved));

                    //Check if user has selected operation for null values
                    if (string.IsNullOrEmpty(critSaved.FieldValue))
                    {
                        if (critSaved.CompareType == ComparisonType.Equals || critSaved.CompareType == ComparisonType.NotEqualTo)
                        {
                            results.AddCondition(GetCriteriaCondition(critSaved, true));
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Copies the filter tree, splitting each Compare whose value contains '|' into an OR group
        /// of Compares with the same field and comparison, one per piece. Example: status Equals
        /// "1|2" becomes OR(status = 1, status = 2), and "a||b" also yields an empty piece that is
        /// later treated as a null test. Nodes other than And, Or and Compare keep only their type.
        /// The caller's filter is left unchanged.
        /// </summary>
        private DataFilter ExtractCriteria(DataFilter crit)
        {
            var results = new DataFilter();
            results.DataFilterType = crit.DataFilterType;

            if (crit.DataFilterType == ClauseType.Operator_And || crit.DataFilterType == ClauseType.Operator_Or)
            {
                foreach (var subCrit in crit.SubFilters)
                {
                    results.SubFilters.Add(ExtractCriteria(subCrit));
                }
            }
            else if (crit.DataFilterType == ClauseType.Compare)
            {
                if (crit.FieldValue.Contains('|'))
                {
                    //Multiple selections
                    results.DataFilterType = ClauseType.Operator_Or;

                    var subValues = crit.FieldValue.Split('|');
                    foreach (string item in subValues)
                    {
                        var subCrit = new DataFilter();
                        subCrit.CompareType = crit.CompareType;
                        subCrit.FieldName = crit.FieldName;
                        subCrit.FieldValue = item;
                        results.SubFilters.Add(subCrit);
                    }
                }
                else
                {
                    results.CompareType = crit.CompareType;
                    results.FieldName = crit.FieldName;
                    results.FieldValue = crit.FieldValue;

                }
            }

            return results;
        }

        /// <summary>
        /// Builds one condition from a leaf comparison. Contains and DoesNotContain wrap the value
        /// in % for Like and NotLike, while StartsWith, EndsWith and the ordering comparisons map
        /// directly. For Equals, the text "{null}" in any case, or an empty value with EmptyValue
        /// false, becomes a Null test with no value; an empty value with EmptyValue true becomes
        /// equality with "". NotEqualTo mirrors this with NotNull but compares "{null}" literally.
        /// A null FieldValue returns a condition with no attribute, operator or value.
        /// </summary>
        private ConditionExpression GetCriteriaCondition(DataFilter criteria, bool EmptyValue = false)
        {
            var isNull = false;

            var result = new ConditionExpression();
            if (criteria.FieldValue != null)
            {
                result.AttributeName = criteria.FieldName;
                string crmFilterValue = criteria.FieldValue;
                switch (criteria.CompareType)
                {
                    case ComparisonType.Contains:
                        result.Operator = ConditionOperator.Like;
                        crmFilterValue = "%" + crmFilterValue + "%";
                        break;
                    case ComparisonType.DoesNotContain:
                        result.Operator = ConditionOperator.NotLike;
                        crmFilterValue = "%" + crmFilterValue + "%";
                        break;
                    case ComparisonType.Equals:
                        if (EmptyValue || !string.IsNullOrEmpty(criteria.FieldValue))
                        {
                            if (!criteria.FieldValue.Equals("{null}", StringComparison.OrdinalIgnoreCase))
                            {
                                result.Operator = ConditionOperator.Equal;
                                break;
                            }
                        }

                        //Handle null value operators
                        if (string.IsNullOrEmpty(criteria.FieldValue))
                        {
                            result.Operator = ConditionOperator.Null;
                            isNull = true;
                        }
                        else if(criteria.FieldValue.Equals("{null}", StringComparison.OrdinalIgnoreCase))
                        {
                            result.Operator = ConditionOperator.Null;
                            isNull = true;
                        }
                        break;
                    case ComparisonType.EndsWith:
                        result.Operator = ConditionOperator.EndsWith;
                        break;
                    case ComparisonType.GreaterThanEqualTo:
                        result.Operator = ConditionOperator.GreaterEqual;
                        break;
                    case ComparisonType.GreaterThanValue:
                        result.Operator = ConditionOperator.GreaterThan;
                        break;
                    case ComparisonType.LessThanEqualTo:
                        result.Operator = ConditionOperator.LessEqual;
                        break;
                    case ComparisonType.LessThanValue:
                        result.Operator = ConditionOperator.LessThan;
                        break;
                    case ComparisonType.StartsWith:
                        result.Operator = ConditionOperator.BeginsWith;
                        break;
                    case ComparisonType.NotEqualTo:
                        if (EmptyValue || !string.IsNullOrEmpty(criteria.FieldValue))
                        {
                            result.Operator = ConditionOperator.NotEqual;
                        }
                        else
                        {
                            //Handle null value operators
                            result.Operator = ConditionOperator.NotNull;
                            isNull = true;
                        }
                        break;
                }

                if (!isNull)
                {
                    // Values accepted by DateTime.TryParse under the current culture are sent as
                    // DateTime, and all others as text. A %-wrapped Like value therefore stays
                    // text.
                    DateTime tmpval;
                    if (DateTime.TryParse(crmFilterValue, out tmpval))
                    {
                        result.Values.Add(tmpval);
                    }
                    else
                    {
                        result.Values.Add(crmFilterValue);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Drops every ';'-separated segment whose trimmed key starts with "provider" in any case
        /// and rejoins the rest, so "Provider=P;Data Source=D" gives "Data Source=D". A string
        /// without "provider" anywhere is returned as given.
        /// </summary>
        private string CreateSqlConnString(string connstring)
        {
            var result = connstring;

            if (!string.IsNullOrEmpty(connstring) && connstring.ToLower().Contains("provider"))
            {
                result = "";
                foreach (var keyValue in connstring.Split(';'))
                {
                    if (!keyValue.Trim().ToLower().StartsWith("provider"))
                    {
                        if (!string.IsNullOrEmpty(result))
                            result += ";";
                        result += keyValue;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the connection string for diagnostics, replacing the values of password, pwd
        /// and clientsecret keys (trimmed, any case) with asterisks while keeping the key text as
        /// written. Example: "Url=u;Password=x" gives "Url=u;Password=*****".
        /// </summary>
        private string MaskConnectionString(string connstring)
        {
            var result = connstring;

            if (!string.IsNullOrEmpty(connstring))
            {
                result = "";
                foreach (var keyValue in connstring.Split(';'))
                {
                    if (!string.IsNullOrEmpty(result))
                        result += ";";

                    // Only the text before the first '=' is the key, and a segment without '=' is
                    // kept unchanged.
                    var key = keyValue.Split('=')[0].Trim().ToLower();
                    if (key == "password" || key == "pwd" || key == "clientsecret")
                        result += keyValue.Split('=')[0] + "=*****";
                    else
                        result += keyValue;
                }
            }

            return result;
        }

        /// <summary>
        /// Renders a heading and a two-column HTML table with one row per item, in dictionary
        /// order. A null dictionary yields the heading alone, and keys and values are inserted as
        /// given.
        /// </summary>
        private string BuildDiagTable(string heading, Dictionary<string, string> diagItems)
        {
            string result = "<h1>" + heading + "</h1>";

            if (diagItems != null)
            { 
                result += "<table><tr><th>Item</th><th>Value</th></tr>";
            
                foreach (var diagItem in diagItems)
                {
                    result += "<tr>";
                    result += "<td>" + diagItem.Key + "</td>";
                    result += "<td>" + diagItem.Value + "</td>";
                    result += "</tr>";
                }
            
                result += "</table>";
            }
            
            return result;
        }

        /// <summary>
        /// Lists selectable entity names; option sets and other types get an empty array. Each
        /// entity contributes its logical name and a ready-made query with its primary id and name
        /// fields, such as "account [accountid|name]", in the bracket syntax GetData parses. The
        /// list is cached per connection string with a sliding expiration, so it stays cached while
        /// it keeps being read.
        /// </summary>
        public override string[] ObjectList(string connectionString, Guid objectType, string username, string password, bool windowsAuthentication, string prefixText)
        {
            var results = new List<string>();
            if (objectType == _entityType)
            {
                string itemKey = "crm-objectlist-" + connectionString;

                //Check this or other APP Servers for cached metadata
                if (_cache.Contains(itemKey))
                {
                    // A copy is taken so the sort below never reorders the cached list.
                    results = new List<string>((List<string>) _cache[itemKey]);
                }
                else
                {
                    CrmServiceClient serviceProxy = DynamicsConnection.GetCrmService(connectionString, username, password);

                    var entityRequest = new RetrieveAllEntitiesRequest
                    {
                        EntityFilters = EntityFilters.Entity,
                        RetrieveAsIfPublished = true,
                    };

                    RetrieveAllEntitiesResponse entityResponse = (RetrieveAllEntitiesResponse) serviceProxy.Execute(entityRequest);
                    foreach (var entityMd in entityResponse.EntityMetadata)
                    {
                        results.Add(entityMd.LogicalName);
                        results.Add(entityMd.LogicalName + " [" + entityMd.PrimaryIdAttribute + "|" + entityMd.PrimaryNameAttribute + "]");
                    }

                    var dicItemPolicy = new CacheItemPolicy { SlidingExpiration = TimeSpan.FromSeconds(_schemaCacheSeconds) };
                    // A separate copy is stored for the same reason. Add leaves an existing entry
                    // in place if another call stored one first.
                    _cache.Add(itemKey, new List<string>(results), dicItemPolicy);
                }

                // With a prefix, only names starting with it (in any case) are returned, sorted.
                if (!string.IsNullOrWhiteSpace(prefixText))
                {
                    results.Sort();
                    return results.Where(item => item.StartsWith(prefixText, StringComparison.OrdinalIgnoreCase)).ToArray();
                }
            }

            results.Sort();
            return results.ToArray();
        }

        /// <summary>
        /// Both kinds are offered with the same two flags, and their GUIDs are the fields every
        /// other method compares against.
        /// </summary>
        public override ObjectType[] ObjectTypes()
        {
            var result = new List<ObjectType>()
            {
                new ObjectType(_entityType, "Entity", false, true),
                new ObjectType(_optionSetType, "Option Set", false, true)
            };

            return result.ToArray();
        }

        /// <summary>
        /// Returns true when the client reports ready. Otherwise it throws with the client's last
        /// error text, so false is never returned.
        /// </summary>
        public override bool TestConnection(string connectionString, string userName, string password, bool windowsAuthentication)
        {
            var result = false;

            CrmServiceClient serviceProxy = DynamicsConnection.GetCrmService(connectionString, userName, password);

            if (serviceProxy.IsReady)
            {
                result = true;
            }
            else
            {
                result = false;
                throw new IntelledoxDatasourceException(serviceProxy.LastCrmError);
            }
            return result;
        }

        public override bool Update(string connectionString, string query, Guid objectType, DataFilter criteria, DataTable data, string username, string password, bool windowsAuthentication)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The two GUIDs are the only object types this provider recognizes.
        /// </summary>
        private Guid _optionSetType = new Guid("AE85D70B-A5D0-42CB-AA0D-CFBEFB259046");
        private Guid _entityType = new Guid("355FBBC6-BFD8-48CD-8EC6-C18D623CDA61");
        /// <summary>
        /// Pseudo-column added to key fields. A filter on it selects the user to impersonate and is
        /// never sent to the server as a condition.
        /// </summary>
        private string _impersonateUserField = "(ImpersonateUser)";
        /// <summary>
        /// Lifetime in seconds for both caches: absolute for entity fields, sliding for the entity
        /// list.
        /// </summary>
        private int _schemaCacheSeconds = 60;
        /// <summary>
        /// Process-wide MemoryCache.Default. Keys start with "CRM" or "crm-objectlist-" and include
        /// the connection string, so different organizations never share entries.
        /// </summary>
        private ObjectCache _cache = MemoryCache.Default;
    }
}
