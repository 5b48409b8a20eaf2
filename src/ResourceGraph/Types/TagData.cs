/*
 * Holds one resource tag from a graph query as a key/value pair, read from a "tagPair" JSON array
 * through Converters.KeyValueConverter<string>.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AzureSDKWrapper.ResourceGraph.Types
{
    /// <summary>
    /// Encapsulates tag data from resource graph query.
    /// </summary>
    public class TagData
    {
        [JsonProperty("tagPair", NullValueHandling = NullValueHandling.Ignore),
        JsonConverter(typeof(Converters.KeyValueConverter<string>))]
        public KeyValuePair<string, string> TagPair { get; set; }

    }
}
