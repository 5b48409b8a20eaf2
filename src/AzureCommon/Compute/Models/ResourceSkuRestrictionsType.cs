/*
 * Whether a SKU restriction applies to a location or a zone, exchanged in JSON as "Location" or
 * "Zone" through StringEnumConverter.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines values for ResourceSkuRestrictionsType.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResourceSkuRestrictionsType
    {
        [EnumMember(Value = "Location")]
        Location,
        [EnumMember(Value = "Zone")]
        Zone
    }
}
