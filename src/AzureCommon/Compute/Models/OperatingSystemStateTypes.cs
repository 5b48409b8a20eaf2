/*
 * Generalized or Specialized operating system state. StringEnumConverter reads and writes the
 * EnumMember text, and an unrecognized string fails deserialization.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines values for OperatingSystemStateTypes.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum OperatingSystemStateTypes
    {
        [EnumMember(Value = "Generalized")]
        Generalized,
        [EnumMember(Value = "Specialized")]
        Specialized
    }
}
