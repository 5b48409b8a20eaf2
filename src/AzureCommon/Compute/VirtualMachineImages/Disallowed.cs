/*
 * Maps the vmDiskType string an image lists under disallowed.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachineImages
{
    public class Disallowed
    {
        [JsonProperty("vmDiskType")]
        public string VmDiskType { get; set; }
    }
}
