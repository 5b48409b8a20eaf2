/*
 * The blob of an unmanaged disk, by its URI under "uri".
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class VirtualHardDisk
    {
        [JsonProperty(PropertyName = "uri")]
        public string Uri { get; set; }
    }
}
