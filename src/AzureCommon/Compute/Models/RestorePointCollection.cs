/*
 * Models a restore point collection. The common resource fields come from Resource, and the
 * source VM and the restore points sit under "properties". ResourceGroup is derived from Id on
 * each read and is never serialized. FromJSON turns a response body into an instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Create or update Restore Point collection parameters.
    /// </summary>
    public class RestorePointCollection : Resource
    {
        /// <summary>
        /// Initializes a new instance of the RestorePointCollection class.
        /// </summary>
        public RestorePointCollection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the RestorePointCollection class.
        /// </summary>
        public RestorePointCollection(string location, string id = null, string name = null, string type = null, IDictionary<string, string> tags = null, RestorePointCollectionProperties properties = null)
            : base(location, id, name, type, tags)
        {
            Properties = properties;
        }

        /// <summary>
        /// Gets or sets the restore point collection properties.
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public RestorePointCollectionProperties Properties { get; set; }

        /// <summary>
        /// Get the ResourceGroup from the collection's ID
        /// </summary>
        [JsonIgnore]
        public string ResourceGroup
        {
            get { return AzureUtils.GetResourceGroupFromResourceId(this.Id); }
        }

        public static RestorePointCollection FromJSON(string jsonString)
        {
            // Parse throws on text that is not a JSON object; the callers catch it.
            return JObject.Parse(jsonString)?.ToObject<RestorePointCollection>();
        }
    }
}
