// Stand-in for a Dynamics 365 organization (no Dynamics server can be had here): a plain
// in-memory organization per Url, its metadata and first records loaded from organization.xml.
// It answers the requests that CrmServiceClient hands on; everything it hands out is a copy.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace DynamicsStandIn
{
    internal class Organization
    {
        private static readonly object _loadLock = new object();
        private static Dictionary<string, Organization> _organizations;

        private readonly object _sync = new object();
        private readonly Dictionary<string, EntityDef> _entities = new Dictionary<string, EntityDef>();
        private readonly Dictionary<string, List<OptionDef>> _optionSets = new Dictionary<string, List<OptionDef>>();
        private readonly List<RelationshipDef> _relationships = new List<RelationshipDef>();
        private Dictionary<string, Dictionary<Guid, Entity>> _records = new Dictionary<string, Dictionary<Guid, Entity>>();

        /// <summary>
        /// The organization at this Url (any case, with or without a closing '/'), or null.
        /// </summary>
        public static Organization At(string url)
        {
            lock (_loadLock)
            {
                if (_organizations == null)
                {
                    _organizations = XDocument.Load(Path.Combine(System.AppContext.BaseDirectory, "Crm", "organization.xml")).Root
                        .Elements("organization").ToDictionary(o => Key((string)o.Attribute("url")), o => new Organization(o));
                }
            }
            return _organizations.TryGetValue(Key(url), out var organization) ? organization : null;
        }

        private static string Key(string url)
        {
            return (url ?? "").Trim().TrimEnd('/').ToLowerInvariant();
        }

        private Organization(XElement seed)
        {
            foreach (var optionSet in seed.Elements("optionset"))
            {
                _optionSets[(string)optionSet.Attribute("name")] = Options(optionSet);
            }
            foreach (var entity in seed.Elements("entity"))
            {
                var def = new EntityDef
                {
                    Name = (string)entity.Attribute("name"),
                    PrimaryId = (string)entity.Attribute("primaryid"),
                    PrimaryName = (string)entity.Attribute("primaryname"),
                    ConnectionsEnabled = (bool?)entity.Attribute("connections") ?? false,
                    DuplicateRules = entity.Elements("duplicaterule").Select(r => ((string)r.Attribute("attributes")).Split(' ')).ToList()
                };
                foreach (var attribute in entity.Elements("attribute"))
                {
                    var optionSetName = (string)attribute.Attribute("optionset");
                    def.Attributes[(string)attribute.Attribute("name")] = new AttributeDef
                    {
                        Name = (string)attribute.Attribute("name"),
                        Type = Enum.Parse<AttributeTypeCode>((string)attribute.Attribute("type")),
                        Targets = ((string)attribute.Attribute("targets") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries),
                        OptionSetName = optionSetName,
                        Options = optionSetName != null ? _optionSets[optionSetName] : Options(attribute)
                    };
                }
                _entities[def.Name] = def;
                _records[def.Name] = new Dictionary<Guid, Entity>();
            }
            foreach (var relationship in seed.Elements("relationship"))
            {
                _relationships.Add(new RelationshipDef
                {
                    Name = (string)relationship.Attribute("name"),
                    Referenced = (string)relationship.Attribute("referenced"),
                    Referencing = (string)relationship.Attribute("referencing"),
                    Attribute = (string)relationship.Attribute("attribute"),
                    Entity1 = (string)relationship.Attribute("entity1"),
                    Entity2 = (string)relationship.Attribute("entity2"),
                    Intersect = (string)relationship.Attribute("intersect")
                });
            }
            foreach (var record in seed.Elements("record"))
            {
                var def = Def((string)record.Attribute("entity"));
                var entity = new Entity(def.Name, (Guid)record.Attribute("id"));
                foreach (var value in record.Elements("value"))
                {
                    entity[(string)value.Attribute("name")] = Parse(Attr(def, (string)value.Attribute("name")), value);
                }
                Create(entity, Guid.Empty, false);
            }
        }

        private static List<OptionDef> Options(XElement parent)
        {
            return parent.Elements("option").Select(o => new OptionDef
            {
                Value = (int)o.Attribute("value"),
                Label = (string)o.Attribute("label"),
                Description = (string)o.Attribute("description"),
                State = (int?)o.Attribute("state")
            }).ToList();
        }

        private static object Parse(AttributeDef attribute, XElement value)
        {
            var text = value.Value;
            switch (attribute.Type)
            {
                case AttributeTypeCode.BigInt: return long.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.Integer: return int.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.Boolean: return bool.Parse(text);
                case AttributeTypeCode.DateTime: return DateTime.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.Decimal: return decimal.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.Money: return new Money(decimal.Parse(text, CultureInfo.InvariantCulture));
                case AttributeTypeCode.Double: return double.Parse(text, CultureInfo.InvariantCulture);
                case AttributeTypeCode.Uniqueidentifier: return Guid.Parse(text);
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Customer:
                case AttributeTypeCode.Owner: return new EntityReference((string)value.Attribute("entity"), Guid.Parse(text));
                case AttributeTypeCode.Picklist:
                case AttributeTypeCode.State:
                case AttributeTypeCode.Status: return new OptionSetValue(int.Parse(text, CultureInfo.InvariantCulture));
                default: return text;
            }
        }

        /// <summary>
        /// Runs one request as the caller: the CallerId when set, else the systemuser whose
        /// domainname is the connection's user, else the first systemuser.
        /// </summary>
        public OrganizationResponse Execute(OrganizationRequest request, Guid callerId, string userName)
        {
            lock (_sync)
            {
                var userId = callerId;
                // The caller is picked without any sign-in, and an unknown user name falls back to
                // the first systemuser. A real Dynamics 365 organization rejects a caller it
                // cannot authenticate.
                if (userId == Guid.Empty)
                {
                    var users = _records["systemuser"].Values;
                    userId = (users.FirstOrDefault(u => string.Equals(u.GetAttributeValue<string>("domainname"), userName, StringComparison.OrdinalIgnoreCase)) ?? users.First()).Id;
                }
                return Run(request, userId);
            }
        }

        private OrganizationResponse Run(OrganizationRequest request, Guid userId)
        {
            // Only the request types below are answered, and any other request faults. A real
            // organization serves many more messages.
            switch (request)
            {
                case CreateRequest create:
                    var checkDuplicates = create.Parameters.TryGetValue("SuppressDuplicateDetection", out var suppress) && suppress is bool suppressed && !suppressed;
                    return Respond(new CreateResponse(), "id", Create(create.Target, userId, checkDuplicates));
                case RetrieveRequest retrieve:
                    return Respond(new RetrieveResponse(), "Entity", Output(Find(retrieve.Target.LogicalName, retrieve.Target.Id), retrieve.ColumnSet));
                case UpdateRequest update:
                    Assign(Find(update.Target.LogicalName, update.Target.Id), update.Target, userId);
                    return new UpdateResponse();
                case DeleteRequest delete:
                    // Delete removes only this record; lookups and intersect rows that point at it
                    // stay. A real organization applies each relationship's cascade rules on
                    // delete.
                    Find(delete.Target.LogicalName, delete.Target.Id);
                    _records[delete.Target.LogicalName].Remove(delete.Target.Id);
                    return new DeleteResponse();
                case AssociateRequest associate:
                    Relate(associate.Target, associate.Relationship, associate.RelatedEntities, true);
                    return new AssociateResponse();
                case DisassociateRequest disassociate:
                    Relate(disassociate.Target, disassociate.Relationship, disassociate.RelatedEntities, false);
                    return new DisassociateResponse();
                case RetrieveMultipleRequest retrieveMultiple:
                    return Respond(new RetrieveMultipleResponse(), "EntityCollection", RetrieveMultiple(retrieveMultiple.Query));
                case RetrieveAttributeRequest retrieveAttribute:
                    var attributeOwner = Def(retrieveAttribute.EntityLogicalName);
                    return Respond(new RetrieveAttributeResponse(), "AttributeMetadata", AttributeMetadataOf(attributeOwner, Attr(attributeOwner, retrieveAttribute.LogicalName)));
                case RetrieveEntityRequest retrieveEntity:
                    return Respond(new RetrieveEntityResponse(), "EntityMetadata", EntityMetadataOf(Def(retrieveEntity.LogicalName), retrieveEntity.EntityFilters));
                case RetrieveAllEntitiesRequest retrieveAll:
                    return Respond(new RetrieveAllEntitiesResponse(), "EntityMetadata", _entities.Values.Select(e => EntityMetadataOf(e, retrieveAll.EntityFilters)).ToArray());
                case UpdateEntityRequest updateEntity:
                    var updated = Def(updateEntity.Entity.LogicalName);
                    // Only IsConnectionsEnabled is taken from the request and every other metadata
                    // change is ignored, unlike a real organization, which applies them.
                    updated.ConnectionsEnabled = updateEntity.Entity.IsConnectionsEnabled?.Value ?? updated.ConnectionsEnabled;
                    return new UpdateEntityResponse();
                case RetrieveOptionSetRequest retrieveOptionSet:
                    if (retrieveOptionSet.Name == null || !_optionSets.TryGetValue(retrieveOptionSet.Name, out var options))
                    {
                        throw Fault("Could not find optionset with name '" + retrieveOptionSet.Name + "'.");
                    }
                    return Respond(new RetrieveOptionSetResponse(), "OptionSetMetadata", OptionSetOf(options, AttributeTypeCode.Picklist, retrieveOptionSet.Name));
                case WhoAmIRequest _:
                    return Respond(new WhoAmIResponse(), "UserId", userId);
                case SetStateRequest setState:
                    SetState(setState, userId);
                    return new SetStateResponse();
                case ExecuteTransactionRequest transaction:
                    return Respond(new ExecuteTransactionResponse(), "Responses", RunTransaction(transaction, userId));
                case RetrieveDuplicatesRequest retrieveDuplicates:
                    var matching = Def(retrieveDuplicates.MatchingEntityName);
                    var duplicates = new EntityCollection(Duplicates(matching, retrieveDuplicates.BusinessEntity).Select(r => Output(r, new ColumnSet(true))).ToList());
                    return Respond(new RetrieveDuplicatesResponse(), "DuplicateCollection", duplicates);
                default:
                    throw Fault("The request " + request.RequestName + " is not supported by this organization.");
            }
        }

        private static OrganizationResponse Respond(OrganizationResponse response, string key, object value)
        {
            response.Results[key] = value;
            return response;
        }

        /// <summary>
        /// Faults carry only a message, with ErrorCode left at zero, unlike a real organization,
        /// whose faults also carry an error code.
        /// </summary>
        private static FaultException<OrganizationServiceFault> Fault(string message)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
        }

        private EntityDef Def(string entityName)
        {
            if (entityName == null || !_entities.TryGetValue(entityName, out var def))
            {
                throw Fault("Could not find an entity with name '" + entityName + "'.");
            }
            return def;
        }

        private static AttributeDef Attr(EntityDef def, string attributeName)
        {
            if (attributeName == null || !def.Attributes.TryGetValue(attributeName, out var attribute))
            {
                throw Fault("'" + def.Name + "' entity doesn't contain attribute with Name = '" + attributeName + "'.");
            }
            return attribute;
        }

        private Entity Find(string entityName, Guid id)
        {
            if (!_records[Def(entityName).Name].TryGetValue(id, out var record))
            {
                throw Fault(entityName + " With Id = " + id + " Does Not Exist");
            }
            return record;
        }

        private Guid Create(Entity entity, Guid userId, bool checkDuplicates)
        {
            var def = Def(entity.LogicalName);
            var id = entity.Id;
            if (id == Guid.Empty && entity.Contains(def.PrimaryId) && entity[def.PrimaryId] is Guid primaryId)
            {
                id = primaryId;
            }
            if (id == Guid.Empty)
            {
                id = Guid.NewGuid();
            }
            if (_records[def.Name].ContainsKey(id))
            {
                throw Fault("Cannot insert duplicate key: " + def.Name + " With Id = " + id + " already exists.");
            }

            var record = new Entity(def.Name, id);
            record[def.PrimaryId] = id;
            if (def.Attributes.TryGetValue("statecode", out var state) && !entity.Contains("statecode"))
            {
                record["statecode"] = new OptionSetValue(state.Options[0].Value);
                record["statuscode"] = new OptionSetValue(def.Attributes["statuscode"].Options.First(o => o.State == state.Options[0].Value).Value);
            }
            // Only createdby is set here, and modifiedby through Assign. A real organization also
            // fills createdon and modifiedon.
            if (userId != Guid.Empty && def.Attributes.ContainsKey("createdby"))
            {
                record["createdby"] = new EntityReference("systemuser", userId);
            }
            Assign(record, entity, userId);

            if (checkDuplicates && Duplicates(def, record).Any())
            {
                throw Fault("A record was not created or updated because a duplicate of the current record already exists.");
            }
            if (def.Name == "connection")
            {
                foreach (var end in new[] { "record1id", "record2id" })
                {
                    var other = record.GetAttributeValue<EntityReference>(end);
                    if (other != null && !Def(other.LogicalName).ConnectionsEnabled)
                    {
                        throw Fault("Connections are not enabled for the entity '" + other.LogicalName + "'.");
                    }
                }
            }

            _records[def.Name][id] = record;
            return id;
        }

        /// <summary>
        /// Checks all the given attributes, then copies them onto the stored record, so a fault
        /// changes nothing; an empty string clears.
        /// </summary>
        private void Assign(Entity record, Entity given, Guid userId)
        {
            var def = Def(record.LogicalName);
            var values = given.Attributes.ToDictionary(a => Attr(def, a.Key).Name, a => a.Value as string == "" ? null : a.Value);
            foreach (var value in values.Where(v => v.Value != null))
            {
                Check(def, def.Attributes[value.Key], value.Value);
            }
            foreach (var value in values)
            {
                if (value.Value == null)
                {
                    record.Attributes.Remove(value.Key);
                }
                else
                {
                    record[value.Key] = Copy(value.Value);
                }
            }
            if (userId != Guid.Empty && def.Attributes.ContainsKey("modifiedby"))
            {
                record["modifiedby"] = new EntityReference("systemuser", userId);
            }
        }

        private void Check(EntityDef def, AttributeDef attribute, object value)
        {
            Type expected;
            switch (attribute.Type)
            {
                case AttributeTypeCode.BigInt: expected = typeof(long); break;
                case AttributeTypeCode.Integer: expected = typeof(int); break;
                case AttributeTypeCode.Boolean: expected = typeof(bool); break;
                case AttributeTypeCode.DateTime: expected = typeof(DateTime); break;
                case AttributeTypeCode.Decimal: expected = typeof(decimal); break;
                case AttributeTypeCode.Money: expected = typeof(Money); break;
                case AttributeTypeCode.Double: expected = typeof(double); break;
                case AttributeTypeCode.Uniqueidentifier: expected = typeof(Guid); break;
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Customer:
                case AttributeTypeCode.Owner: expected = typeof(EntityReference); break;
                case AttributeTypeCode.Picklist:
                case AttributeTypeCode.State:
                case AttributeTypeCode.Status: expected = typeof(OptionSetValue); break;
                case AttributeTypeCode.PartyList: expected = typeof(EntityCollection); break;
                default: expected = typeof(string); break;
            }
            if (!expected.IsInstanceOfType(value))
            {
                throw Fault("Incorrect type of attribute value " + value.GetType().FullName + " for attribute '" + attribute.Name + "' of '" + def.Name + "', which holds " + attribute.Type + ".");
            }
            if (value is OptionSetValue option && attribute.Options.All(o => o.Value != option.Value))
            {
                throw Fault(option.Value + " is not a valid value for the attribute '" + attribute.Name + "' of '" + def.Name + "'.");
            }
            if (value is EntityReference reference && attribute.Type != AttributeTypeCode.Owner)
            {
                if (!attribute.Targets.Contains(reference.LogicalName))
                {
                    throw Fault("The attribute '" + attribute.Name + "' of '" + def.Name + "' cannot refer to the entity '" + reference.LogicalName + "'.");
                }
                Find(reference.LogicalName, reference.Id);
            }
        }

        private static object Copy(object value)
        {
            switch (value)
            {
                case EntityReference reference: return new EntityReference(reference.LogicalName, reference.Id) { Name = reference.Name };
                case OptionSetValue option: return new OptionSetValue(option.Value);
                case Money money: return new Money(money.Value);
                case EntityCollection collection: return new EntityCollection(collection.Entities.Select(Copy).ToList()) { EntityName = collection.EntityName };
                case Entity entity: return Copy(entity);
                default: return value;
            }
        }

        private static Entity Copy(Entity entity)
        {
            var copy = new Entity(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes)
            {
                copy[attribute.Key] = Copy(attribute.Value);
            }
            return copy;
        }

        /// <summary>
        /// A copy of the record with only the ColumnSet's columns, the label of each option and the
        /// primary name of each referenced record.
        /// </summary>
        private Entity Output(Entity record, ColumnSet columns)
        {
            var def = Def(record.LogicalName);
            var names = columns == null || columns.AllColumns ? record.Attributes.Keys.ToList() : columns.Columns.Select(c => Attr(def, c).Name).ToList();
            var output = new Entity(record.LogicalName, record.Id);
            foreach (var name in names.Where(record.Contains))
            {
                var value = Copy(record[name]);
                output[name] = value;
                if (value is OptionSetValue option)
                {
                    // Only option set values get a formatted value here. A real organization also
                    // returns formatted text for lookups, money, dates and yes/no fields.
                    output.FormattedValues[name] = def.Attributes[name].Options.First(o => o.Value == option.Value).Label;
                }
                else if (value is EntityReference reference && _entities.TryGetValue(reference.LogicalName, out var target)
                    && _records[target.Name].TryGetValue(reference.Id, out var referenced) && target.PrimaryName != null)
                {
                    reference.Name = referenced.GetAttributeValue<string>(target.PrimaryName);
                }
            }
            return output;
        }

        private EntityCollection RetrieveMultiple(QueryBase query)
        {
            if (query is FetchExpression fetch)
            {
                var entity = XElement.Parse(fetch.Query).Element("entity");
                // Only a fetch of one entity with all or listed attributes is read. Filters, links
                // and orders fault, where a real organization runs full FetchXML.
                if (entity == null || entity.Elements().Any(e => e.Name != "all-attributes" && e.Name != "attribute"))
                {
                    throw Fault("This organization reads only a fetch of one entity with all or listed attributes.");
                }
                var columns = entity.Element("all-attributes") != null ? new ColumnSet(true) : new ColumnSet(entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
                query = new QueryExpression((string)entity.Attribute("name")) { ColumnSet = columns };
            }
            if (!(query is QueryExpression expression))
            {
                throw Fault("The query " + query?.GetType().Name + " is not supported by this organization.");
            }

            var def = Def(expression.EntityName);
            // LinkEntities, Orders, TopCount and PageInfo are not read, and all matching rows come
            // back in one page. A real organization joins, sorts and pages results.
            var rows = _records[def.Name].Values.Where(r => Matches(def, r, expression.Criteria)).Select(r => Output(r, expression.ColumnSet)).ToList();
            if (expression.Distinct)
            {
                rows = rows.GroupBy(r => string.Join("|", r.Attributes.OrderBy(a => a.Key).Select(a => a.Key + "=" + Text(a.Value)))).Select(g => g.First()).ToList();
            }
            return new EntityCollection(rows) { EntityName = def.Name };
        }

        private bool Matches(EntityDef def, Entity record, FilterExpression filter)
        {
            if (filter == null || (filter.Conditions.Count == 0 && filter.Filters.Count == 0))
            {
                return true;
            }
            var results = filter.Conditions.Select(c => Test(def, record, c)).Concat(filter.Filters.Select(f => Matches(def, record, f))).ToList();
            return filter.FilterOperator == LogicalOperator.Or ? results.Any(r => r) : results.All(r => r);
        }

        private bool Test(EntityDef def, Entity record, ConditionExpression condition)
        {
            var name = Attr(def, condition.AttributeName).Name;
            var value = record.Contains(name) ? record[name] : null;
            var operand = condition.Values.Count > 0 ? condition.Values[0] : null;
            var comparison = Compare(value, operand);
            switch (condition.Operator)
            {
                case ConditionOperator.Null: return value == null;
                case ConditionOperator.NotNull: return value != null;
                case ConditionOperator.Equal: return comparison == 0;
                case ConditionOperator.NotEqual: return comparison != null && comparison != 0;
                case ConditionOperator.GreaterThan: return comparison > 0;
                case ConditionOperator.GreaterEqual: return comparison >= 0;
                case ConditionOperator.LessThan: return comparison < 0;
                case ConditionOperator.LessEqual: return comparison <= 0;
                case ConditionOperator.Like: return value != null && Like(Text(value), Text(operand));
                case ConditionOperator.NotLike: return value != null && !Like(Text(value), Text(operand));
                case ConditionOperator.BeginsWith: return value != null && Text(value).StartsWith(Text(operand), StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.EndsWith: return value != null && Text(value).EndsWith(Text(operand), StringComparison.OrdinalIgnoreCase);
                // Only these operators are understood. Others, such as In, Between or the date
                // operators, fault here, while a real organization supports them.
                default: throw Fault("The condition operator " + condition.Operator + " is not supported by this organization.");
            }
        }

        private static bool Like(string value, string pattern)
        {
            // Only % and _ are wildcards here; a real organization's LIKE, run on SQL Server, also
            // reads [ ] character ranges.
            var regex = "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static string Text(object value)
        {
            switch (value)
            {
                case null: return "";
                case EntityReference reference: return reference.Id.ToString();
                case OptionSetValue option: return option.Value.ToString(CultureInfo.InvariantCulture);
                case Money money: return money.Value.ToString(CultureInfo.InvariantCulture);
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Compares a stored value with a condition's value across their types; null when either
        /// is missing or the two cannot be compared. An empty text is stored as no value, so the
        /// two are equal.
        /// </summary>
        private static int? Compare(object stored, object operand)
        {
            if (stored == null || operand == null)
            {
                return stored == null && operand as string == "" ? 0 : (int?)null;
            }
            switch (stored)
            {
                case EntityReference _:
                case Guid _:
                    return Guid.TryParse(Text(operand), out var id) ? Text(stored).CompareTo(id.ToString()) : (int?)null;
                case string text:
                    return string.Compare(text, Text(operand), StringComparison.OrdinalIgnoreCase);
                case bool flag:
                    var operandText = Text(operand);
                    return operandText == "1" || operandText == "0" ? flag.CompareTo(operandText == "1")
                        : bool.TryParse(operandText, out var parsed) ? flag.CompareTo(parsed) : (int?)null;
                case DateTime date:
                    return operand is DateTime dateOperand ? date.CompareTo(dateOperand)
                        : DateTime.TryParse(Text(operand), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate) ? date.CompareTo(parsedDate) : (int?)null;
                default:
                    return double.TryParse(Text(stored), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                        && double.TryParse(Text(operand), NumberStyles.Float, CultureInfo.InvariantCulture, out var operandNumber) ? number.CompareTo(operandNumber) : (int?)null;
            }
        }

        /// <summary>
        /// The stored records that match the candidate on every attribute of one of the entity's
        /// duplicate rules.
        /// </summary>
        private IEnumerable<Entity> Duplicates(EntityDef def, Entity candidate)
        {
            // A rule matches only when every one of its attributes is equal, ignoring case, and
            // set on the candidate. A real organization's duplicate rules also offer other
            // criteria, such as the same first characters.
            return _records[def.Name].Values.Where(r => r.Id != candidate.Id && def.DuplicateRules.Any(rule =>
                rule.All(a => candidate.Contains(a) && candidate[a] != null && Compare(r.Contains(a) ? r[a] : null, candidate[a]) == 0))).ToList();
        }

        private void SetState(SetStateRequest request, Guid userId)
        {
            var record = Find(request.EntityMoniker.LogicalName, request.EntityMoniker.Id);
            var def = Def(record.LogicalName);
            var state = request.State;
            var status = request.Status;
            if (state == null || status == null)
            {
                throw Fault("SetState needs a State and a Status.");
            }
            if (Attr(def, "statuscode").Options.FirstOrDefault(o => o.Value == status.Value)?.State is int owner && owner != state.Value)
            {
                throw Fault(status.Value + " is not a valid status code for state code " + state.Value + " of '" + def.Name + "'.");
            }
            var change = new Entity(def.Name, record.Id);
            change["statecode"] = state;
            change["statuscode"] = status;
            Assign(record, change, userId);
        }

        /// <summary>
        /// Runs the requests in order; a fault puts every record and entity setting back as it was
        /// and is thrown on.
        /// </summary>
        private OrganizationResponseCollection RunTransaction(ExecuteTransactionRequest transaction, Guid userId)
        {
            var records = _records.ToDictionary(t => t.Key, t => t.Value.ToDictionary(r => r.Key, r => Copy(r.Value)));
            var connections = _entities.Values.ToDictionary(e => e, e => e.ConnectionsEnabled);
            var responses = new OrganizationResponseCollection();
            try
            {
                foreach (var request in transaction.Requests)
                {
                    responses.Add(Run(request, userId));
                }
            }
            catch
            {
                _records = records;
                foreach (var connection in connections)
                {
                    connection.Key.ConnectionsEnabled = connection.Value;
                }
                throw;
            }
            return transaction.ReturnResponses == true ? responses : new OrganizationResponseCollection();
        }

        /// <summary>
        /// A 1:N relationship sets or clears the referencing lookup; an N:N one adds or removes an
        /// intersect record.
        /// </summary>
        private void Relate(EntityReference target, Relationship relationship, EntityReferenceCollection related, bool associate)
        {
            var rel = _relationships.FirstOrDefault(r => r.Name == relationship?.SchemaName);
            if (rel == null)
            {
                throw Fault("Could not find a relationship with name '" + relationship?.SchemaName + "'.");
            }
            Find(target.LogicalName, target.Id);
            foreach (var other in related)
            {
                Find(other.LogicalName, other.Id);
                if (rel.Intersect != null)
                {
                    // For an N:N relationship the PrimaryEntityRole is not read, and when both
                    // ends are one entity the target is always taken as Entity1. A real
                    // organization needs the role for such a relationship.
                    var first = target.LogicalName == rel.Entity1 ? target : other;
                    var second = first == target ? other : target;
                    if (first.LogicalName != rel.Entity1 || second.LogicalName != rel.Entity2)
                    {
                        throw Fault("The relationship '" + rel.Name + "' does not join '" + target.LogicalName + "' and '" + other.LogicalName + "'.");
                    }
                    var intersect = Def(rel.Intersect);
                    var existing = _records[intersect.Name].Values.FirstOrDefault(r => (Guid)r[rel.Entity1 + "id"] == first.Id && (Guid)r[rel.Entity2 + "id"] == second.Id);
                    if (associate && existing != null)
                    {
                        throw Fault("Cannot insert duplicate key: the records are already associated through '" + rel.Name + "'.");
                    }
                    if (associate)
                    {
                        var row = new Entity(intersect.Name);
                        row[rel.Entity1 + "id"] = first.Id;
                        row[rel.Entity2 + "id"] = second.Id;
                        Create(row, Guid.Empty, false);
                    }
                    else if (existing != null)
                    {
                        _records[intersect.Name].Remove(existing.Id);
                    }
                }
                else
                {
                    var targetIsReferenced = target.LogicalName == rel.Referenced && (rel.Referenced != rel.Referencing || relationship.PrimaryEntityRole != EntityRole.Referencing);
                    var parent = targetIsReferenced ? target : other;
                    var child = targetIsReferenced ? other : target;
                    if (parent.LogicalName != rel.Referenced || child.LogicalName != rel.Referencing)
                    {
                        throw Fault("The relationship '" + rel.Name + "' does not join '" + target.LogicalName + "' and '" + other.LogicalName + "'.");
                    }
                    var change = new Entity(child.LogicalName, child.Id);
                    change[rel.Attribute] = associate ? new EntityReference(parent.LogicalName, parent.Id) : null;
                    Assign(Find(child.LogicalName, child.Id), change, Guid.Empty);
                }
            }
        }

        private static EntityMetadata EntityMetadataOf(EntityDef def, EntityFilters filters)
        {
            // SchemaName equals the logical name and only a few properties are filled. A real
            // organization returns the schema name in its own casing (Account for account) and
            // many more properties.
            var metadata = new EntityMetadata { LogicalName = def.Name, SchemaName = def.Name, IsConnectionsEnabled = new BooleanManagedProperty(def.ConnectionsEnabled) };
            SetHidden(metadata, "PrimaryIdAttribute", def.PrimaryId);
            SetHidden(metadata, "PrimaryNameAttribute", def.PrimaryName);
            if ((filters & EntityFilters.Attributes) != 0)
            {
                SetHidden(metadata, "Attributes", def.Attributes.Values.Select(a => AttributeMetadataOf(def, a)).ToArray());
            }
            return metadata;
        }

        private static AttributeMetadata AttributeMetadataOf(EntityDef def, AttributeDef attribute)
        {
            AttributeMetadata metadata;
            switch (attribute.Type)
            {
                case AttributeTypeCode.String: metadata = new StringAttributeMetadata(); break;
                case AttributeTypeCode.Memo: metadata = new MemoAttributeMetadata(); break;
                case AttributeTypeCode.EntityName: metadata = new EntityNameAttributeMetadata(); break;
                case AttributeTypeCode.BigInt: metadata = new BigIntAttributeMetadata(); break;
                case AttributeTypeCode.Integer: metadata = new IntegerAttributeMetadata(); break;
                case AttributeTypeCode.Boolean: metadata = new BooleanAttributeMetadata(); break;
                case AttributeTypeCode.DateTime: metadata = new DateTimeAttributeMetadata(); break;
                case AttributeTypeCode.Decimal: metadata = new DecimalAttributeMetadata(); break;
                case AttributeTypeCode.Money: metadata = new MoneyAttributeMetadata(); break;
                case AttributeTypeCode.Double: metadata = new DoubleAttributeMetadata(); break;
                case AttributeTypeCode.Uniqueidentifier: metadata = new UniqueIdentifierAttributeMetadata(); break;
                case AttributeTypeCode.Picklist: metadata = new PicklistAttributeMetadata { OptionSet = OptionSetOf(attribute.Options, attribute.Type, attribute.OptionSetName) }; break;
                case AttributeTypeCode.State: metadata = new StateAttributeMetadata { OptionSet = OptionSetOf(attribute.Options, attribute.Type, null) }; break;
                case AttributeTypeCode.Status: metadata = new StatusAttributeMetadata { OptionSet = OptionSetOf(attribute.Options, attribute.Type, null) }; break;
                default: metadata = new LookupAttributeMetadata { Targets = attribute.Targets }; break;
            }
            metadata.LogicalName = attribute.Name;
            metadata.SchemaName = attribute.Name;
            SetHidden(metadata, "AttributeType", (AttributeTypeCode?)attribute.Type);
            SetHidden(metadata, "EntityLogicalName", def.Name);
            return metadata;
        }

        private static OptionSetMetadata OptionSetOf(List<OptionDef> options, AttributeTypeCode type, string globalName)
        {
            var collection = new OptionMetadataCollection(options.Select(o =>
            {
                var option = type == AttributeTypeCode.State ? new StateOptionMetadata() : type == AttributeTypeCode.Status ? new StatusOptionMetadata(o.Value, o.State) : new OptionMetadata();
                option.Value = o.Value;
                option.Label = new Label(o.Label, 1033);
                option.Description = o.Description != null ? new Label(o.Description, 1033) : null;
                return option;
            }).ToList());
            return new OptionSetMetadata(collection) { Name = globalName, IsGlobal = globalName != null };
        }

        /// <summary>
        /// Sets a metadata property that the SDK fills only when it reads a server's answer.
        /// </summary>
        private static void SetHidden(object target, string property, object value)
        {
            target.GetType().GetProperty(property).GetSetMethod(true).Invoke(target, new[] { value });
        }

        private class EntityDef
        {
            public string Name;
            public string PrimaryId;
            public string PrimaryName;
            public bool ConnectionsEnabled;
            public Dictionary<string, AttributeDef> Attributes = new Dictionary<string, AttributeDef>();
            public List<string[]> DuplicateRules;
        }

        private class AttributeDef
        {
            public string Name;
            public AttributeTypeCode Type;
            public string[] Targets;
            public string OptionSetName;
            public List<OptionDef> Options;
        }

        private class OptionDef
        {
            public int Value;
            public string Label;
            public string Description;
            public int? State;
        }

        private class RelationshipDef
        {
            public string Name;
            public string Referenced;
            public string Referencing;
            public string Attribute;
            public string Entity1;
            public string Entity2;
            public string Intersect;
        }
    }
}
