/*
 * Maps the operating system string given for an image's OS disk.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachineImages
{
    public class OsDiskImage
    {
        [JsonProperty("operatingSystem")]
        public string OperatingSystem { get; set; }
    }
}
