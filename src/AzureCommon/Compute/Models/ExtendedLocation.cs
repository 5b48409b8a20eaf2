/*
 * Names the extended location of a resource with two plain strings under "name" and "type". Image
 * carries this in its "extendedLocation" field.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// The complex type of the extended location.
    /// </summary>
    public class ExtendedLocation
    {
        /// <summary>
        /// Initializes a new instance of the ExtendedLocation class.
        /// </summary>
        public ExtendedLocation()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ExtendedLocation class.
        /// </summary>
        /// <param name="name">The name of the extended location.</param>
        /// <param name="type">The type of the extended location.</param>
        public ExtendedLocation(string name = null, string type = null)
        {
            // Both values default to null and are stored without checks. Type is free text, so
            // values other than the documented one are kept as given.
            Name = name;
            Type = type;
        }

        /// <summary>
        /// Get or set the name of the extended location.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Get or set the type of the extended location. Possible values include:
        /// 'EdgeZone'
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }
    }
}
