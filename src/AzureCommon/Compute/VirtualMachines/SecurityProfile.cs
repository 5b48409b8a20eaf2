/*
 * The security profile of a virtual machine; only the security type ("TrustedLaunch" or
 * "ConfidentialVM"), under "securityType", is carried.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class SecurityProfile
    {
        [JsonProperty(PropertyName = "securityType")]
        public string SecurityType { get; set; }
    }
}
