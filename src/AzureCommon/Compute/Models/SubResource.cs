/*
 * Reference to another resource by its id alone, under the JSON key "id". Availability sets,
 * placement groups, image disks and the key vault references use it, and DiskEncryptionSetParameters,
 * ManagedDiskParameters and NetworkInterfaceReference derive from it.
 */
using Microsoft.Rest.Azure;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Reference to another subresource.
    /// </summary>
    public class SubResource : IResource
    {
        /// <summary>
        /// Initializes a new instance of the SubResource class.
        /// </summary>
        public SubResource()
        {
        }

        /// <summary>
        /// Initializes a new instance of the SubResource class.
        /// </summary>
        /// <param name="id">Resource Id</param>
        public SubResource(string id = null)
        {
            Id = id;
        }

        /// <summary>
        /// Gets or sets resource Id
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
    }
}
