/*
 * The image a virtual machine is made from: either a private image by its resource id, or a
 * marketplace image by publisher, offer, SKU and version. It is a different class from the
 * {Id, Lun} ImageReference of Compute.ManagedDisks.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class ImageReference
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "publisher")]
        public string Publisher { get; set; }

        [JsonProperty(PropertyName = "offer")]
        public string Offer { get; set; }

        [JsonProperty(PropertyName = "sku")]
        public string Sku { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }
    }
}
