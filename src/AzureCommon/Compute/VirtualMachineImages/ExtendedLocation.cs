/*
 * Maps an image's extended location as a name and type pair, both plain strings.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachineImages
{
    public class ExtendedLocation
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
