/*
 * Maps one page of the SKU list reply: the "value" array becomes ResourceSkuEx items and
 * "nextLink" holds the link to the following page.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.ResourceSkus
{
    internal class ResourceSkusListResponse
    {
        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)] public List<ResourceSkuEx> ResourceSkus { get; set; }
        [JsonProperty("nextLink", NullValueHandling = NullValueHandling.Ignore)] public string NextLink { get; set; }

        public static ResourceSkusListResponse FromJSON(string jsonString)
        {
            // A null or empty body gives null instead of a parse exception.
            if (string.IsNullOrEmpty(jsonString)) return null;

            return JObject.Parse(jsonString)?.ToObject<ResourceSkusListResponse>() ?? null;
        }
    }
}
