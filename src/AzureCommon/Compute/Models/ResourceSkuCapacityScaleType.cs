/*
 * Capacity scale type of a SKU, serialized as its EnumMember text. Automatic is member 0, so an
 * unset field reads as Automatic, not None.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines values for ResourceSkuCapacityScaleType.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResourceSkuCapacityScaleType
    {
        [EnumMember(Value = "Automatic")]
        Automatic,
        [EnumMember(Value = "Manual")]
        Manual,
        [EnumMember(Value = "None")]
        None
    }
}
