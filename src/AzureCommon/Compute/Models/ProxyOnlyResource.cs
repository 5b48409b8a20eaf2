/*
 * Base of the compute resources that have no location of their own (DiskRestorePoint,
 * RestorePoint): id, name and type under their JSON names.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// The ProxyOnlyResource model definition.
    /// </summary>
    public class ProxyOnlyResource
    {
        /// <summary>
        /// Initializes a new instance of the ProxyOnlyResource class.
        /// </summary>
        public ProxyOnlyResource()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ProxyOnlyResource class.
        /// </summary>
        public ProxyOnlyResource(string id = null, string name = null, string type = null)
        {
            Id = id;
            Name = name;
            Type = type;
        }

        /// <summary>
        /// Gets or sets the resource Id.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the resource name.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the resource type.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }
    }
}
