/*
 * Two expand options. StringEnumConverter writes each as its EnumMember text, so InstanceView
 * appears in JSON as "instanceView", not as 0.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines values for InstanceViewTypes.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum InstanceViewTypes
    {
        [EnumMember(Value = "instanceView")]
        InstanceView,
        [EnumMember(Value = "userData")]
        UserData
    }
}
