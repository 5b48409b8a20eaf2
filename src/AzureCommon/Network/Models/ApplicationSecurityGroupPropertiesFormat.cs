/*
 * Holds the nested properties of an application security group: a resource GUID and a provisioning
 * state. Both have private setters, so they are filled by deserialization or by the constructor.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
    /// <summary>
    /// Application security group properties.
    /// </summary>
    public class ApplicationSecurityGroupPropertiesFormat
    {
        /// <summary>
        /// Initializes a new instance of the
        /// ApplicationSecurityGroupPropertiesFormat class.
        /// </summary>
        public ApplicationSecurityGroupPropertiesFormat() { }

        /// <summary>
        /// Initializes a new instance of the
        /// ApplicationSecurityGroupPropertiesFormat class.
        /// </summary>
        /// <param name="resourceGuid">The resource GUID property of the
        /// application security group resource. It uniquely identifies a
        /// resource, even if the user changes its name or migrate the resource
        /// across subscriptions or resource groups.</param>
        /// <param name="provisioningState">The provisioning state of the application
        /// security group resource. Possible values are: 'Updating', 'Deleting', and
        /// 'Failed'.</param>
        public ApplicationSecurityGroupPropertiesFormat(string resourceGuid = default(string), string provisioningState = default(string))
        {
            // Both values are plain strings stored as given. Nothing checks that resourceGuid has
            // GUID format or that provisioningState is one of the values in its summary.
            ResourceGuid = resourceGuid;
            ProvisioningState = provisioningState;
        }


        /// <summary>
        /// Gets the resource GUID property of the application security group
        /// resource. It uniquely identifies a resource, even if the user changes
        /// its name or migrate the resource across subscriptions or resource
        /// groups.
        /// </summary>
        [JsonProperty(PropertyName = "resourceGuid")]
        public string ResourceGuid { get; private set; }

        /// <summary>
        /// Gets provisioning state of the application security group resource.
        /// Possible values are: 'Updating', 'Deleting', and 'Failed'.
        /// </summary>
        [JsonProperty(PropertyName = "provisioningState")]
        public string ProvisioningState { get; private set; }

    }
}
