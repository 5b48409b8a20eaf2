/*
 * Holds the nested properties of an application gateway backend address pool. These are the IP
 * configurations that refer to the pool, the explicit backend addresses, and a provisioning state.
 * Only BackendAddresses has a public setter; the other two are filled by Newtonsoft through their
 * JsonProperty-marked private setters, or by the constructor.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
    /// <summary>
    /// Properties of Backend Address Pool of an application gateway.
    /// </summary>
    public class ApplicationGatewayBackendAddressPoolPropertiesFormat
    {
        /// <summary>
        /// Initializes a new instance of the
        /// ApplicationGatewayBackendAddressPoolPropertiesFormat class.
        /// </summary>
        public ApplicationGatewayBackendAddressPoolPropertiesFormat() { }

        /// <summary>
        /// Initializes a new instance of the
        /// ApplicationGatewayBackendAddressPoolPropertiesFormat class.
        /// </summary>
        /// <param name="backendAddresses">Backend addresses</param>
        public ApplicationGatewayBackendAddressPoolPropertiesFormat(IList<NetworkInterfaceIPConfiguration> backendIPConfigurations = default(IList<NetworkInterfaceIPConfiguration>), IList<ApplicationGatewayBackendAddress> backendAddresses = default(IList<ApplicationGatewayBackendAddress>), string provisioningState = default(string))
        {
            // The lists are kept by reference. ProvisioningState is a plain string, so any value
            // is accepted, not only the ones listed in its summary.
            BackendIPConfigurations = backendIPConfigurations;
            BackendAddresses = backendAddresses;
            ProvisioningState = provisioningState;
        }


        /// <summary>
        /// Gets collection of references to IPs defined in network interfaces.
        /// </summary>
        [JsonProperty(PropertyName = "backendIPConfigurations")]
        public IList<NetworkInterfaceIPConfiguration> BackendIPConfigurations { get; private set; }

        /// <summary>
        /// Gets or sets backend addresses
        /// </summary>
        [JsonProperty(PropertyName = "backendAddresses")]
        public IList<ApplicationGatewayBackendAddress> BackendAddresses { get; set; }

        /// <summary>
        /// Gets provisioning state of the backend address pool resource.
        /// Acceptable values are: 'Succeeded', 'Updating', 'Deleting', and
        /// 'Failed'.
        /// </summary>
        [JsonProperty(PropertyName = "provisioningState")]
        public string ProvisioningState { get; private set; }
    }
}
