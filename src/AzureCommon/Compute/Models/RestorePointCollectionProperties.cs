/*
 * The properties block of a restore point collection: the source it was made for and the restore
 * points it holds (filled only when the collection is read with its restore points expanded).
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// The restore point collection properties.
    /// </summary>
    public class RestorePointCollectionProperties
    {
        /// <summary>
        /// Initializes a new instance of the RestorePointCollectionProperties
        /// class.
        /// </summary>
        public RestorePointCollectionProperties()
        {
        }

        /// <summary>
        /// Initializes a new instance of the RestorePointCollectionProperties
        /// class.
        /// </summary>
        public RestorePointCollectionProperties(RestorePointCollectionSourceProperties source = null, IList<RestorePoint> restorePoints = null)
        {
            Source = source;
            RestorePoints = restorePoints;
        }

        /// <summary>
        /// Gets or sets the source of the collection.
        /// </summary>
        [JsonProperty(PropertyName = "source")]
        public RestorePointCollectionSourceProperties Source { get; set; }

        /// <summary>
        /// Gets a list containing all restore points created under this
        /// restore point collection.
        /// </summary>
        [JsonProperty(PropertyName = "restorePoints")]
        public IList<RestorePoint> RestorePoints { get; set; }
    }
}
