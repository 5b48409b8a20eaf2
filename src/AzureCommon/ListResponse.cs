/*
 * Deserializes one page of an ARM list call: the "value" array becomes ResponseList, and
 * "nextLink" holds the URL of the next page or stays null on the last page.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon
{
    internal class ListResponse<T> where T : class
    {
        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        public List<T> ResponseList { get; set; }

        [JsonProperty("nextLink", NullValueHandling = NullValueHandling.Ignore)]
        public string NextLink { get; set; }

        public static ListResponse<T> FromJSON(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                // Null or empty input yields null. Malformed JSON, or a top-level array, makes
                // JObject.Parse throw instead.
                return null;
            }
            JObject responseObj = JObject.Parse(jsonString);
            return responseObj?.ToObject<ListResponse<T>>();
        }
    }
}
