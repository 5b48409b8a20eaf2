/*
 * Windows or Linux, written to and read from JSON as those exact strings through
 * StringEnumConverter rather than as 0 and 1.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines values for OperatingSystemTypes.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum OperatingSystemTypes
    {
        [EnumMember(Value = "Windows")]
        Windows,
        [EnumMember(Value = "Linux")]
        Linux
    }
}
