/*
 * Models a restore point read from the resource manager. Id, name and type come from
 * ProxyOnlyResource, and the state, creation time, consistency mode and source disks sit under
 * "properties". FromJSON turns a response body into an instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Restore Point details.
    /// </summary>
    public class RestorePoint : ProxyOnlyResource
    {
        /// <summary>
        /// Initializes a new instance of the RestorePoint class.
        /// </summary>
        public RestorePoint()
        {
        }

        /// <summary>
        /// Initializes a new instance of the RestorePoint class.
        /// </summary>
        public RestorePoint(string id = null, string name = null, string type = null, RestorePointProperties properties = null)
            : base(id, name, type)
        {
            Properties = properties;
        }

        /// <summary>
        /// Gets or sets the restore point properties.
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public RestorePointProperties Properties { get; set; }

        public static RestorePoint FromJSON(string jsonString)
        {
            // Parse throws on text that is not a JSON object; the callers catch it.
            return JObject.Parse(jsonString)?.ToObject<RestorePoint>();
        }
    }
}
