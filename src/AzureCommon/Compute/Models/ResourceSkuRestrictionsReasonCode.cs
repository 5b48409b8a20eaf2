/*
 * The reason a SKU is restricted, exchanged as QuotaId or NotAvailableForSubscription.
 * StringEnumConverter maps these, and any other reason string will not deserialize.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines values for ResourceSkuRestrictionsReasonCode.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResourceSkuRestrictionsReasonCode
    {
        [EnumMember(Value = "QuotaId")]
        QuotaId,
        [EnumMember(Value = "NotAvailableForSubscription")]
        NotAvailableForSubscription
    }
}
