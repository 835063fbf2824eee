using System.CodeDom.Compiler;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

[assembly: ProxyTypesAssembly()]

[DataContract]
[EntityLogicalName("connection")]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public partial class Connection : Entity
{
    public const string EntityLogicalName = "connection";

    public Connection() :
            base(EntityLogicalName)
    {
    }

    [AttributeLogicalName("record1id")]
    public EntityReference Record1Id
    {
        get
        {
            return this.GetAttributeValue<EntityReference>("record1id");
        }
        set
        {
            this.SetAttributeValue("record1id", value);
        }
    }

    [AttributeLogicalName("record1roleid")]
    public EntityReference Record1RoleId
    {
        get
        {
            return this.GetAttributeValue<EntityReference>("record1roleid");
        }
        set
        {
            this.SetAttributeValue("record1roleid", value);
        }
    }

    [AttributeLogicalName("record2id")]
    public EntityReference Record2Id
    {
        get
        {
            return this.GetAttributeValue<EntityReference>("record2id");
        }
        set
        {
            this.SetAttributeValue("record2id", value);
        }
    }

    [AttributeLogicalName("record2roleid")]
    public EntityReference Record2RoleId
    {
        get
        {
            return this.GetAttributeValue<EntityReference>("record2roleid");
        }
        set
        {
            this.SetAttributeValue("record2roleid", value);
        }
    }
}
