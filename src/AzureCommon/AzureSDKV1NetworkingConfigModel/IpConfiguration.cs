/*
 * One IP configuration of a network interface in the legacy (V1) networking configuration: its
 * private address settings and references to its public IP address and subnet. JSON keys are
 * PascalCase, like the rest of this model.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.AzureSDKV1NetworkingConfigModel
{
    public class IpConfiguration
    {
        [JsonProperty("Id")]
        public string Id { get; set; }
        [JsonProperty("Name")]
        public string Name { get; set; }
        [JsonProperty("Primary")]
        public bool? Primary { get; set; }
        [JsonProperty("PrivateIPAddress")]
        public string PrivateIPAddress { get; set; }
        [JsonProperty("PrivateIPAddressVersion")]
        public string PrivateIPAddressVersion { get; set; }
        [JsonProperty("PrivateIPAllocationMethod")]
        public string PrivateIPAllocationMethod { get; set; }
        [JsonProperty("PublicIPAddress")]
        public SDKV1NetworkingSubResource PublicIPAddress { get; set; }
        [JsonProperty("Subnet")]
        public SDKV1NetworkingSubResource Subnet { get; set; }
    }
}
