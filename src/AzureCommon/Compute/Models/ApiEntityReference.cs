/*
 * Holds a single resource manager id string, which Newtonsoft.Json writes and reads as the "id"
 * field. Models use it where they refer to another resource by id alone.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// The API entity reference.
    /// </summary>
    public class ApiEntityReference
    {
        /// <summary>
        /// Initializes a new instance of the ApiEntityReference class.
        /// </summary>
        public ApiEntityReference()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ApiEntityReference class.
        /// </summary>
        /// <param name="id">The ARM resource id in the form of
        /// /subscriptions/{SubscriptionId}/resourceGroups/{ResourceGroupName}/...
        /// </param>
        public ApiEntityReference(string id = null)
        {
            // The id is stored as given, with no check of its form; null leaves the field null and
            // it then serializes as a JSON null.
            Id = id;
        }

        /// <summary>
        /// Get or set the ARM resource id in the form of
        /// /subscriptions/{SubscriptionId}/resourceGroups/{ResourceGroupName}/...
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
    }
}
