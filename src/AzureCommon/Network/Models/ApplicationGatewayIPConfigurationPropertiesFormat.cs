/*
 * Holds the nested properties of an application gateway IP configuration: a reference to the
 * subnet it uses and a provisioning state. Newtonsoft maps them to "subnet" and
 * "provisioningState".
 */
using Newtonsoft.Json;
using System.Linq;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
    /// <summary>
    /// Properties of IP configuration of an application gateway.
    /// </summary>
    public class ApplicationGatewayIPConfigurationPropertiesFormat
    {

        /// <summary>
        /// Initializes a new instance of the
        /// ApplicationGatewayIPConfigurationPropertiesFormat class.
        /// </summary>
        public ApplicationGatewayIPConfigurationPropertiesFormat() { }

        /// <summary>
        /// Initializes a new instance of the
        /// ApplicationGatewayIPConfigurationPropertiesFormat class.
        /// </summary>
        /// <param name="subnet">Reference of the subnet resource. A subnet from
        /// where application gateway gets its private address.</param>
        public ApplicationGatewayIPConfigurationPropertiesFormat(SubResource subnet = default(SubResource), string provisioningState = default(string))
        {
            // Subnet is a SubResource reference, not a full subnet model. ProvisioningState has a
            // private setter, so only this constructor or deserialization sets it.
            this.Subnet = subnet;
            ProvisioningState = provisioningState;
        }


        /// <summary>
        /// Gets or sets reference of the subnet resource. A subnet from where
        /// application gateway gets its private address.
        /// </summary>
        [JsonProperty(PropertyName = "subnet")]
        public SubResource Subnet { get; set; }

        /// <summary>
        /// Gets provisioning state of the application gateway IP configuration
        /// resource. Possible values are: 'Updating', 'Deleting', and 'Failed'.
        /// </summary>
        [JsonProperty(PropertyName = "provisioningState")]
        public string ProvisioningState { get; private set; }
    }
}
