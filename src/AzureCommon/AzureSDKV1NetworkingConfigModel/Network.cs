/*
 * Holds one virtual network interface as a plain data model that Newtonsoft.Json maps to and from
 * JSON. Each property is bound to a key spelled exactly like the property name, in PascalCase, so
 * only input that uses that casing fills it. The class has no behaviour of its own; callers fill
 * it from JSON or write it back out.
 */
using Microsoft.Rest;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.AzureSDKV1NetworkingConfigModel
{
    public class Network
    {
        [JsonProperty("VirtualMachine")]
        public SDKV1NetworkingSubResource VirtualMachine { get; set; }
        [JsonProperty("IpConfigurations")]
        public List<IpConfiguration> IpConfigurations { get; set; }
        [JsonProperty("NetworkSecurityGroup")]
        public SDKV1NetworkingSubResource NetworkSecurityGroup { get; set; }
        [JsonProperty("MacAddress")]
        public string MacAddress { get; set; }
        /// <summary>
        /// These flags are nullable, so a key missing from the input stays null rather than
        /// becoming false. A reader can then tell "not given" apart from an explicit false.
        /// </summary>
        [JsonProperty("Primary")]
        public bool? Primary { get; set; }
        [JsonProperty("EnableAcceleratedNetworking")]
        public bool? EnableAcceleratedNetworking { get; set; }
        [JsonProperty("EnableIPForwarding")]
        public bool? EnableIPForwarding { get; set; }
        [JsonProperty("ResourceGuid")]
        public string ResourceGuid { get; set; }
        [JsonProperty("Id")]
        public string Id { get; set; }
        [JsonProperty("Name")]
        public string Name { get; set; }
        [JsonProperty("Type")]
        public string Type { get; set; }
        [JsonProperty("Location")]
        public string Location { get; set; }
        [JsonProperty("Tags")]
        public Dictionary<string, string> Tags { get; set; }
    }
}
