/*
 * The source of a restore point collection: the resource id of the source VM (or source
 * collection) and its location.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// The properties of the source resource that this restore point
    /// collection is created from.
    /// </summary>
    public class RestorePointCollectionSourceProperties
    {
        /// <summary>
        /// Initializes a new instance of the
        /// RestorePointCollectionSourceProperties class.
        /// </summary>
        public RestorePointCollectionSourceProperties()
        {
        }

        /// <summary>
        /// Initializes a new instance of the
        /// RestorePointCollectionSourceProperties class.
        /// </summary>
        public RestorePointCollectionSourceProperties(string id = null, string location = null)
        {
            Id = id;
            Location = location;
        }

        /// <summary>
        /// Gets or sets the resource id of the source resource used to create
        /// this restore point collection
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets location of the source resource used to create this restore
        /// point collection.
        /// </summary>
        [JsonProperty(PropertyName = "location")]
        public string Location { get; set; }
    }
}
