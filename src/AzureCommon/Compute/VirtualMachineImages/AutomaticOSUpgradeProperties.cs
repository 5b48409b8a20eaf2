/*
 * Maps one image flag; the image's ToJSON omits it when false.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachineImages
{
    public class AutomaticOSUpgradeProperties
    {
        [JsonProperty("automaticOSUpgradeSupported")]
        public bool AutomaticOSUpgradeSupported { get; set; }
    }
}
