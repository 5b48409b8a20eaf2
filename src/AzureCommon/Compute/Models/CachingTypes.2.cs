/*
 * Disk caching modes, serialized by StringEnumConverter as their EnumMember text. None is member
 * 0, so an unset CachingTypes field means no caching.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines values for CachingTypes.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CachingTypes
    {
        [EnumMember(Value = "None")]
        None,
        [EnumMember(Value = "ReadOnly")]
        ReadOnly,
        [EnumMember(Value = "ReadWrite")]
        ReadWrite
    }
}
