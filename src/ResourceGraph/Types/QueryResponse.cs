/*
 * Generic envelope for a resource graph query response: Data holds the returned rows deserialized
 * as T, such as DefaultData, alongside the count and truncation fields. A non-null SkipToken is
 * the value to send with the next request to fetch further results. Fields absent from the JSON
 * keep their defaults: 0 for the counts, false for Truncated, and null for Data and SkipToken.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AzureSDKWrapper.ResourceGraph.Types {
    /// <summary>
    /// T must be a type Newtonsoft can build from one element of the "data" array. Facets stays an
    /// untyped object because its shape is not modelled.
    /// </summary>
    public class QueryResponse<T>
    {
        /// <summary>
        /// Returns the total resources returned by a query. Same as TotalRecords.
        /// </summary>
        [JsonProperty("count",NullValueHandling = NullValueHandling.Ignore)]
        public int Count { get; set; }

        /// <summary>
        /// Returns the total resources returned by a query. Same as Count.
        /// </summary>
        [JsonProperty("totalRecords", NullValueHandling = NullValueHandling.Ignore)]
        public int TotalRecords { get; set; }

        /// <summary>
        /// List of resources returned by the query.
        /// If a resource isn't supported by resource query, only the default attributes
        /// are returned for the resource. 
        /// </summary>
        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public List<T> Data { get; set; }

        /// <summary>
        /// Not used. Available in the response data.
        /// currently, grouping in query doesn't return facets
        /// </summary>
        [JsonProperty("facets", NullValueHandling = NullValueHandling.Ignore)]
        public object Facets { get; set; }

        /// <summary>
        /// Returns whether the list is truncated. Currently this value seems to be always false.
        /// </summary>
        [JsonProperty("resultTruncated", NullValueHandling = NullValueHandling.Ignore)]
        public bool Truncated { get; set; }

        /// <summary>
        /// SkipToken used to check if more results are available. This is set in the summarized query rest API response.
        /// </summary>
        [JsonProperty("$skipToken", NullValueHandling = NullValueHandling.Ignore)]
        public string SkipToken { get; set; }

    }


}
