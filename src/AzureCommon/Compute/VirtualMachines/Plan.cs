/*
 * The marketplace plan of a virtual machine or a VM image: plan name, publisher and product. A VM
 * made from a plan image must carry the same plan, and its legal terms must be accepted first.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class Plan
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "publisher")]
        public string Publisher { get; set; }

        [JsonProperty(PropertyName = "product")]
        public string Product { get; set; }
    }
}
