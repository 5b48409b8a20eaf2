/*
 * Maps a placement group resource to and from JSON and derives a body for creating a new group
 * from an existing one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.ProximityPlacementGroups
{
    public class ProximityPlacementGroup
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string Name { get; set; }
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public string Id { get; set; }
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)] public string Type { get; set; }
        [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)] public string Location { get; set; }
        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)] public Dictionary<string, string> Tags { get; set; }
        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)] public Properties Properties { get; set; }

        /// <summary>
        /// A null Id is replaced by an empty string, so the helper never receives null.
        /// </summary>
        public string ResourceGroup => AzureUtils.GetResourceGroupFromResourceId(Id ?? "");
        /// <summary>
        /// Works on the object returned by DeepCopyObject and clears its Id and Name, so its JSON,
        /// which skips nulls, carries only type, location, tags and properties. A null copy is
        /// returned as is.
        /// </summary>
        public ProximityPlacementGroup GetCreateBody()
        {
            var ppg = AzureUtils.DeepCopyObject<ProximityPlacementGroup>(this);

            if(ppg != null)
            {
                ppg.Id = null;
                ppg.Name = null;
            }
            return ppg;
        }
        public static ProximityPlacementGroup FromJSON(string jsonString)
        {
            return JObject.Parse(jsonString)?.ToObject<ProximityPlacementGroup>() ?? null;
        }
        public string ToJSON()
        {
            // DefaultValueHandling.Ignore omits every field still at its default, including null
            // references.
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings() { DefaultValueHandling = DefaultValueHandling.Ignore });
        }
    }
}
