/*
 * Maps the "value" array of a placement group list reply into ProximityPlacementGroup objects.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.ProximityPlacementGroups
{
    internal class ProximityPlacementGroups
    {
        [JsonProperty("value")] public List<ProximityPlacementGroup> ProximityPlacementGroupList { get; set; }

        /// <summary>
        /// There is no empty check here, so a null or empty string makes JObject.Parse throw.
        /// </summary>
        public static ProximityPlacementGroups FromJSON(string jsonString)
        {
            return JObject.Parse(jsonString)?.ToObject<ProximityPlacementGroups>() ?? null;
        }
    }
}
