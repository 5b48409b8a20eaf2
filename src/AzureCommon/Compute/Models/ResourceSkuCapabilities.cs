/*
 * One capability of a SKU as a name/value pair of strings, for example "vCPUs" and "4".
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes The SKU capabilities object.
    /// </summary>
    public class ResourceSkuCapabilities
    {
        /// <summary>
        /// Initializes a new instance of the ResourceSkuCapabilities class.
        /// </summary>
        public ResourceSkuCapabilities()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ResourceSkuCapabilities class.
        /// </summary>
        /// <param name="name">An invariant to describe the feature.</param>
        /// <param name="value">An invariant if the feature is measured by
        /// quantity.</param>
        public ResourceSkuCapabilities(string name = null, string value = null)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Gets an invariant to describe the feature.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets an invariant if the feature is measured by quantity.
        /// </summary>
        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }
    }
}
