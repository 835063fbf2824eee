using System.CodeDom.Compiler;
using System.Runtime.Serialization;

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum AccountState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum ActivityPointerState
{
    [EnumMember]
    Open = 0,
    [EnumMember]
    Completed = 1,
    [EnumMember]
    Canceled = 2,
    [EnumMember]
    Scheduled = 3,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum AdvancedSimilarityRuleState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum AppointmentState
{
    [EnumMember]
    Open = 0,
    [EnumMember]
    Completed = 1,
    [EnumMember]
    Canceled = 2,
    [EnumMember]
    Scheduled = 3,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum AsyncOperationState
{
    [EnumMember]
    Ready = 0,
    [EnumMember]
    Suspended = 1,
    [EnumMember]
    Locked = 2,
    [EnumMember]
    Completed = 3,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum AzureServiceConnectionState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum BookableResourceBookingHeaderState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum BookableResourceBookingState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum BookableResourceCategoryAssnState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum BookableResourceCategoryState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum BookableResourceCharacteristicState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum BookableResourceGroupState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum BookableResourceState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum BookingStatusState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum BulkDeleteOperationState
{
    [EnumMember]
    Ready = 0,
    [EnumMember]
    Suspended = 1,
    [EnumMember]
    Locked = 2,
    [EnumMember]
    Completed = 3,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum BulkOperationState
{
    [EnumMember]
    Open = 0,
    [EnumMember]
    Closed = 1,
    [EnumMember]
    Canceled = 2,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum CampaignActivityState
{
    [EnumMember]
    Open = 0,
    [EnumMember]
    Closed = 1,
    [EnumMember]
    Canceled = 2,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum CampaignResponseState
{
    [EnumMember]
    Open = 0,
    [EnumMember]
    Closed = 1,
    [EnumMember]
    Canceled = 2,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum CampaignState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum ChannelAccessProfileRuleState
{
    [EnumMember]
    Draft = 0,
    [EnumMember]
    Active = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum ChannelAccessProfileState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}

[DataContract]
[GeneratedCode("CrmSvcUtil", "8.1.0.239")]
public enum ChannelPropertyGroupState
{
    [EnumMember]
    Active = 0,
    [EnumMember]
    Inactive = 1,
}
