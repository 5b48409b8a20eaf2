/*
 * Reference to a network interface as a VM network profile lists it: the interface id (from
 * SubResource) and a properties block that says whether it is the primary interface.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes a network interface reference.
    /// </summary>
    public class NetworkInterfaceReference : SubResource
    {
        /// <summary>
        /// Initializes a new instance of the NetworkInterfaceReference class.
        /// </summary>
        public NetworkInterfaceReference()
        {
        }

        /// <summary>
        /// Initializes a new instance of the NetworkInterfaceReference class.
        /// </summary>
        public NetworkInterfaceReference(string id = null, NetworkInterfaceReferenceProperties properties = null)
            : base(id)
        {
            Properties = properties;
        }

        /// <summary>
        /// Gets or sets the network interface reference properties.
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public NetworkInterfaceReferenceProperties Properties { get; set; }
    }
}
