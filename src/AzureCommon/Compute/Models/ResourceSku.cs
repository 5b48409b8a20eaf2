/*
 * One entry of the compute SKU list: its resource type (for example "virtualMachines"), its name,
 * its capabilities as name/value strings and its restrictions. ResourceSkuEx derives from it and
 * reads the capabilities as typed values.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes an available Compute SKU.
    /// </summary>
    public class ResourceSku
    {
        /// <summary>
        /// Initializes a new instance of the ResourceSku class.
        /// </summary>
        public ResourceSku()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ResourceSku class.
        /// </summary>
        public ResourceSku(string resourceType = null, string name = null, IList<ResourceSkuCapabilities> capabilities = null, IList<ResourceSkuRestrictions> restrictions = null)
        {
            ResourceType = resourceType;
            Name = name;
            Capabilities = capabilities;
            Restrictions = restrictions;
        }

        /// <summary>
        /// Gets the type of resource the SKU applies to.
        /// </summary>
        [JsonProperty(PropertyName = "resourceType")]
        public string ResourceType { get; set; }

        /// <summary>
        /// Gets the name of SKU.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets a name value pair to describe the capability.
        /// </summary>
        [JsonProperty(PropertyName = "capabilities")]
        public IList<ResourceSkuCapabilities> Capabilities { get; set; }

        /// <summary>
        /// Gets the restrictions because of which SKU cannot be used. This is
        /// empty if there are no restrictions.
        /// </summary>
        [JsonProperty(PropertyName = "restrictions")]
        public IList<ResourceSkuRestrictions> Restrictions { get; set; }
    }
}
