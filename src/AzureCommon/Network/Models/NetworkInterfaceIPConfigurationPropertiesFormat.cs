/*
 * Holds the properties block of a network interface IP configuration: the private address and
 * how it is allocated, the subnet, the public IP address, the primary flag, the application
 * security groups, and references to load balancer and application gateway pools, inbound NAT
 * rules, virtual network taps and a gateway load balancer. The tap and NAT rule entries are held
 * as plain id references. ProvisioningState and PrivateLinkConnectionProperties are reported by
 * the service and have private setters.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class NetworkInterfaceIPConfigurationPropertiesFormat
  {
    public NetworkInterfaceIPConfigurationPropertiesFormat() { }
    /// <summary>
    /// All fourteen arguments are optional and default to null, in the REST field order; this
    /// constructor is the only way other code can set the private-set members.
    /// </summary>
    public NetworkInterfaceIPConfigurationPropertiesFormat(SubResource gatewayLoadBalancer = null, IList<SubResource> virtualNetworkTaps = null, IList<ApplicationGatewayBackendAddressPool> applicationGatewayBackendAddressPools = null, IList<BackendAddressPool> loadBalancerBackendAddressPools = null, IList<SubResource> loadBalancerInboundNatRules = null, string privateIPAddress = null, string privateIPAllocationMethod = null, string privateIPAddressVersion = null, Subnet subnet = null, bool? primary = null, PublicIPAddress publicIPAddress = null, IList<ApplicationSecurityGroup> applicationSecurityGroups = null, string provisioningState = null, NetworkInterfaceIPConfigurationPrivateLinkConnectionProperties privateLinkConnectionProperties = null)
    {
      this.GatewayLoadBalancer = gatewayLoadBalancer;
      this.VirtualNetworkTaps = virtualNetworkTaps;
      this.ApplicationGatewayBackendAddressPools = applicationGatewayBackendAddressPools;
      this.LoadBalancerBackendAddressPools = loadBalancerBackendAddressPools;
      this.LoadBalancerInboundNatRules = loadBalancerInboundNatRules;
      this.PrivateIPAddress = privateIPAddress;
      this.PrivateIPAllocationMethod = privateIPAllocationMethod;
      this.PrivateIPAddressVersion = privateIPAddressVersion;
      this.Subnet = subnet;
      this.Primary = primary;
      this.PublicIPAddress = publicIPAddress;
      this.ApplicationSecurityGroups = applicationSecurityGroups;
      this.ProvisioningState = provisioningState;
      this.PrivateLinkConnectionProperties = privateLinkConnectionProperties;
    }

    /// <summary>
    /// Gets or sets the reference to gateway load balancer frontend IP.
    /// </summary>
    [JsonProperty(PropertyName = "gatewayLoadBalancer")]
    public SubResource GatewayLoadBalancer { get; set; }

    /// <summary>
    /// Gets or sets the references to Virtual Network Taps.
    /// </summary>
    [JsonProperty(PropertyName = "virtualNetworkTaps")]
    public IList<SubResource> VirtualNetworkTaps { get; set; }

    /// <summary>
    /// Gets or sets the reference to ApplicationGatewayBackendAddressPool resource.
    /// </summary>
    [JsonProperty(PropertyName = "applicationGatewayBackendAddressPools")]
    public IList<ApplicationGatewayBackendAddressPool> ApplicationGatewayBackendAddressPools { get; set; }

    /// <summary>
    /// Gets or sets the reference to LoadBalancerBackendAddressPool resource.
    /// </summary>
    [JsonProperty(PropertyName = "loadBalancerBackendAddressPools")]
    public IList<BackendAddressPool> LoadBalancerBackendAddressPools { get; set; }

    /// <summary>
    /// Gets or sets a list of references of LoadBalancerInboundNatRules.
    /// </summary>
    [JsonProperty(PropertyName = "loadBalancerInboundNatRules")]
    public IList<SubResource> LoadBalancerInboundNatRules { get; set; }

    /// <summary>
    /// Gets or sets private IP address of the IP configuration.
    /// </summary>
    [JsonProperty(PropertyName = "privateIPAddress")]
    public string PrivateIPAddress { get; set; }

    /// <summary>
    /// Gets or sets the private IP address allocation method, 'Static' or 'Dynamic'.
    /// </summary>
    [JsonProperty(PropertyName = "privateIPAllocationMethod")]
    public string PrivateIPAllocationMethod { get; set; }

    /// <summary>
    /// Gets or sets whether the specific IP configuration is IPv4 or IPv6, 'IPv4' or 'IPv6'.
    /// </summary>
    [JsonProperty(PropertyName = "privateIPAddressVersion")]
    public string PrivateIPAddressVersion { get; set; }

    /// <summary>
    /// Gets or sets subnet bound to the IP configuration.
    /// </summary>
    [JsonProperty(PropertyName = "subnet")]
    public Subnet Subnet { get; set; }

    /// <summary>
    /// Gets or sets whether this is a primary customer address on the network interface.
    /// </summary>
    [JsonProperty(PropertyName = "primary")]
    public bool? Primary { get; set; }

    /// <summary>
    /// Gets or sets public IP address bound to the IP configuration.
    /// </summary>
    [JsonProperty(PropertyName = "publicIPAddress")]
    public PublicIPAddress PublicIPAddress { get; set; }

    /// <summary>
    /// Gets or sets application security groups in which the IP configuration is included.
    /// </summary>
    [JsonProperty(PropertyName = "applicationSecurityGroups")]
    public IList<ApplicationSecurityGroup> ApplicationSecurityGroups { get; set; }

    /// <summary>
    /// Gets the provisioning state of the network interface IP configuration.
    /// </summary>
    [JsonProperty(PropertyName = "provisioningState")]
    public string ProvisioningState { get; private set; }

    /// <summary>
    /// Gets PrivateLinkConnection properties for the network interface.
    /// </summary>
    [JsonProperty(PropertyName = "privateLinkConnectionProperties")]
    public NetworkInterfaceIPConfigurationPrivateLinkConnectionProperties PrivateLinkConnectionProperties { get; private set; }
  }
}
