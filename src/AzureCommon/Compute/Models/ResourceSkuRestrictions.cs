/*
 * One restriction of a SKU: where it applies (restrictionInfo) and why (reasonCode, read through
 * the ResourceSkuRestrictionsReasonCode enum).
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes a restriction of a SKU.
    /// </summary>
    public class ResourceSkuRestrictions
    {
        /// <summary>
        /// Initializes a new instance of the ResourceSkuRestrictions class.
        /// </summary>
        public ResourceSkuRestrictions()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ResourceSkuRestrictions class.
        /// </summary>
        public ResourceSkuRestrictions(ResourceSkuRestrictionInfo restrictionInfo = null, ResourceSkuRestrictionsReasonCode? reasonCode = default(ResourceSkuRestrictionsReasonCode?))
        {
            RestrictionInfo = restrictionInfo;
            ReasonCode = reasonCode;
        }

        /// <summary>
        /// Gets the information about the restriction where the SKU cannot be
        /// used.
        /// </summary>
        [JsonProperty(PropertyName = "restrictionInfo")]
        public ResourceSkuRestrictionInfo RestrictionInfo { get; set; }

        /// <summary>
        /// Gets the reason for restriction. Possible values include: 'QuotaId',
        /// 'NotAvailableForSubscription'
        /// </summary>
        [JsonProperty(PropertyName = "reasonCode")]
        public ResourceSkuRestrictionsReasonCode? ReasonCode { get; set; }
    }
}
