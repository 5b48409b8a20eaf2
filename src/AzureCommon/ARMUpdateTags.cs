/*
 * Body of an ARM tags-only PATCH: {"tags": {...}}. Used to update the tags of disks, network
 * resources and virtual machines without touching their other properties.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// Tags update body for an ARM resource.
    /// </summary>
    public class ARMUpdateTags
    {
        /// <summary>
        /// Resource tags.
        /// </summary>
        [JsonProperty("tags")]
        public IDictionary<string, string> Tags { get; set; }

        /// <summary>
        /// Serializes the body to JSON.
        /// </summary>
        public string ToJSON()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
