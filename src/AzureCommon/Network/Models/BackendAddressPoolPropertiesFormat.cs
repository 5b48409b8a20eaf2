/*
 * Holds the nested properties of a load balancer backend address pool. Some are settable: the
 * location, tunnel interfaces, backend addresses and drain period. Others use JsonProperty-marked
 * private setters: the IP configurations, rule references and provisioning state that refer back
 * to the pool. Newtonsoft reads and writes every member under the camel-case name in its
 * attribute. The constructor is the only other way to fill the private-set members.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
    /// <summary>
    /// Properties of the backend address pool.
    /// </summary>
    public class BackendAddressPoolPropertiesFormat
    {
        /// <summary>
        /// Initializes a new instance of the
        /// BackendAddressPoolPropertiesFormat class.
        /// </summary>
        public BackendAddressPoolPropertiesFormat() { }

        /// <summary>
        /// Initializes a new instance of the
        /// BackendAddressPoolPropertiesFormat class.
        /// </summary>
        /// <param name="loadBalancerBackendAddresses">An array of backend
        /// addresses.</param>
        public BackendAddressPoolPropertiesFormat(string location = default(string), IList<GatewayLoadBalancerTunnelInterface> tunnelInterfaces = default(IList<GatewayLoadBalancerTunnelInterface>), IList<LoadBalancerBackendAddress> loadBalancerBackendAddresses = default(IList<LoadBalancerBackendAddress>), IList<NetworkInterfaceIPConfiguration> backendIPConfigurations = default(IList<NetworkInterfaceIPConfiguration>), IList<SubResource> loadBalancingRules = default(IList<SubResource>), SubResource outboundRule = default(SubResource), IList<SubResource> outboundRules = default(IList<SubResource>), IList<SubResource> inboundNatRules = default(IList<SubResource>), string provisioningState = default(string), int? drainPeriodInSeconds = default(int?))
        {
            // Location is a free-form string. Nothing here checks its value or ties it to the
            // parent resource.
            Location = location;
            // The incoming lists for tunnel interfaces and backend addresses are stored by
            // reference, so the caller and this object share them.
            TunnelInterfaces = tunnelInterfaces;
            LoadBalancerBackendAddresses = loadBalancerBackendAddresses;
            // This member and the rule references after it have private setters. They are filled
            // by deserialization or by this constructor.
            BackendIPConfigurations = backendIPConfigurations;
            LoadBalancingRules = loadBalancingRules;
            // OutboundRule holds a single reference and OutboundRules a list. They are stored
            // independently, so the two are not kept consistent with each other.
            OutboundRule = outboundRule;
            OutboundRules = outboundRules;
            InboundNatRules = inboundNatRules;
            // ProvisioningState is a plain string. Values other than those listed in its summary
            // are accepted unchanged.
            ProvisioningState = provisioningState;
            // Nullable, so a missing "drainPeriodInSeconds" field stays null rather than becoming
            // 0. No range check is applied to a value that is present.
            DrainPeriodInSeconds = drainPeriodInSeconds;
        }

        /// <summary>
        /// Gets or sets backendaddresspool location. It can be used to set the
        /// backendaddress to another location in multiple region LB.
        /// </summary>
        [JsonProperty(PropertyName = "location")]
        public string Location { get; set; }

        /// <summary>
        /// Gets or sets an array of gateway load balancer tunnel interfaces.
        /// </summary>
        [JsonProperty(PropertyName = "tunnelInterfaces")]
        public IList<GatewayLoadBalancerTunnelInterface> TunnelInterfaces { get; set; }

        /// <summary>
        /// Gets or sets an array of backend addresses.
        /// </summary>
        [JsonProperty(PropertyName = "loadBalancerBackendAddresses")]
        public IList<LoadBalancerBackendAddress> LoadBalancerBackendAddresses { get; set; }

        /// <summary>
        /// Gets an array of references to IP addresses defined in network
        /// interfaces.
        /// </summary>
        [JsonProperty(PropertyName = "backendIPConfigurations")]
        public IList<NetworkInterfaceIPConfiguration> BackendIPConfigurations { get; private set; }

        /// <summary>
        /// Gets an array of references to load balancing rules that use this
        /// backend address pool.
        /// </summary>
        [JsonProperty(PropertyName = "loadBalancingRules")]
        public IList<SubResource> LoadBalancingRules { get; private set; }

        /// <summary>
        /// Get a reference to outbound rule that uses this backend address pool.
        /// </summary>
        [JsonProperty(PropertyName = "outboundRule")]
        public SubResource OutboundRule { get; private set; }

        /// <summary>
        /// Gets an array of references to outbound rules that use this backend
        /// address pool.
        /// </summary>
        [JsonProperty(PropertyName = "outboundRules")]
        public IList<SubResource> OutboundRules { get; private set; }

        /// <summary>
        /// Gets an array of references to inbound NAT rules.
        /// </summary>
        [JsonProperty(PropertyName = "inboundNatRules")]
        public IList<SubResource> InboundNatRules { get; private set; }

        /// <summary>
        /// Gets the provisioning state of the backend address pool resource.
        /// Possible values are: 'Updating', 'Deleting', and 'Failed'.
        /// </summary>
        [JsonProperty(PropertyName = "provisioningState")]
        public string ProvisioningState { get; private set; }

        /// <summary>
        /// Gets or sets amount of seconds Load Balancer waits for before sending
        /// RESET to client and backend address.
        /// </summary>
        [JsonProperty(PropertyName = "drainPeriodInSeconds")]
        public int? DrainPeriodInSeconds { get; set; }

    }
}
