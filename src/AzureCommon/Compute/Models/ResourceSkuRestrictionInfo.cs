/*
 * Where a SKU restriction applies: the list of locations, under "locations".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes an available Compute SKU Restriction Information.
    /// </summary>
    public class ResourceSkuRestrictionInfo
    {
        /// <summary>
        /// Initializes a new instance of the ResourceSkuRestrictionInfo class.
        /// </summary>
        public ResourceSkuRestrictionInfo()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ResourceSkuRestrictionInfo class.
        /// </summary>
        /// <param name="locations">Locations where the SKU is
        /// restricted</param>
        public ResourceSkuRestrictionInfo(IList<string> locations = null)
        {
            Locations = locations;
        }

        /// <summary>
        /// Gets locations where the SKU is restricted
        /// </summary>
        [JsonProperty(PropertyName = "locations")]
        public IList<string> Locations { get; set; }
    }
}
