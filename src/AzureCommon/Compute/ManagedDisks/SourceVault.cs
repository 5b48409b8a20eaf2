/*
 * The key vault that holds a disk encryption key or key-encryption key, given by its resource
 * id.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.ManagedDisks
{
    public class SourceVault
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }
    }
}
