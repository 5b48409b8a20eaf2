/*
 * Holds the properties block of a subnet: its address ranges, references to a security group,
 * route table and NAT gateway, service endpoints and policies, delegations, two network policy
 * switches, and lists of resources that use the subnet. Members fall into two groups: settable
 * inputs, and private-set values such as PrivateEndpoints, IpConfigurations,
 * ResourceNavigationLinks, ServiceAssociationLinks, Purpose and ProvisioningState, which only the
 * constructor or JSON deserialization can fill. The class has no Validate method, so nothing here
 * checks prefixes, lists or policy strings. Every member starts as null, and null members are
 * absent when the owning Subnet is written by its ToJSON.
 */
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class SubnetPropertiesFormat
  {
    public SubnetPropertiesFormat() { }
    /// <summary>
    /// All nineteen arguments are optional and default to null, so callers name only the ones they
    /// need; this constructor is the only way other code can set the private-set members.
    /// </summary>
    public SubnetPropertiesFormat(string addressPrefix = null, IList<string> addressPrefixes = null, NetworkSecurityGroup networkSecurityGroup = null, RouteTable routeTable = null, SubResource natGateway = null, IList<ServiceEndpointPropertiesFormat> serviceEndpoints = null, IList<ServiceEndpointPolicy> serviceEndpointPolicies = null, IList<PrivateEndpoint> privateEndpoints = null, IList<IPConfiguration> ipConfigurations = null, IList<IPConfigurationProfile> ipConfigurationProfiles = null, IList<SubResource> ipAllocations = null, IList<ResourceNavigationLink> resourceNavigationLinks = null, IList<ServiceAssociationLink> serviceAssociationLinks = null, IList<Delegation> delegations = null, string purpose = null, string provisioningState = null, string privateEndpointNetworkPolicies = null, string privateLinkServiceNetworkPolicies = null, IList<ApplicationGatewayIPConfiguration> applicationGatewayIpConfigurations = null)
    {
      // The single prefix and the prefix list are stored independently; nothing here keeps them
      // consistent or prefers one, so both are written if both are set.
      this.AddressPrefix = addressPrefix;
      this.AddressPrefixes = addressPrefixes;
      // The security group and route table are held as full model objects, so whatever is filled
      // in on them is serialized nested inside the subnet.
      this.NetworkSecurityGroup = networkSecurityGroup;
      this.RouteTable = routeTable;
      // The NAT gateway is held only as a SubResource, so it carries nothing but an id.
      this.NatGateway = natGateway;
      // Service endpoints are plain property blocks with no id of their own.
      this.ServiceEndpoints = serviceEndpoints;
      // Full policy objects are kept here; a policy whose properties list this same Subnet
      // instance forms a reference loop that Json.NET's default settings reject during
      // serialization.
      this.ServiceEndpointPolicies = serviceEndpointPolicies;
      // The lists from here through ServiceAssociationLinks, except IpAllocations, have private
      // setters, so apart from deserialization this assignment is their only source.
      this.PrivateEndpoints = privateEndpoints;
      this.IpConfigurations = ipConfigurations;
      this.IpConfigurationProfiles = ipConfigurationProfiles;
      // Each IP allocation is referenced by id only, through SubResource.
      this.IpAllocations = ipAllocations;
      this.ResourceNavigationLinks = resourceNavigationLinks;
      this.ServiceAssociationLinks = serviceAssociationLinks;
      // Delegations are publicly settable, unlike the link lists assigned just above.
      this.Delegations = delegations;
      this.Purpose = purpose;
      // Purpose and ProvisioningState are private-set strings taken as given, with no fixed set of
      // values checked.
      this.ProvisioningState = provisioningState;
      // The two network policy switches are free strings rather than booleans or enums, so any
      // value passes through unchanged to the JSON.
      this.PrivateEndpointNetworkPolicies = privateEndpointNetworkPolicies;
      this.PrivateLinkServiceNetworkPolicies = privateLinkServiceNetworkPolicies;
      // Also publicly settable; an empty list is written as [] whereas null is omitted under
      // ToJSON's settings.
      this.ApplicationGatewayIpConfigurations = applicationGatewayIpConfigurations;
    }

    /// <summary>
    /// Gets or sets the address prefix for the subnet.
    /// </summary>
    [JsonProperty(PropertyName = "addressPrefix")]
    public string AddressPrefix { get; set; }

    /// <summary>
    /// Gets or sets list of address prefixes for the subnet.
    /// </summary>
    [JsonProperty(PropertyName = "addressPrefixes")]
    public IList<string> AddressPrefixes { get; set; }

    /// <summary>
    /// Gets or sets the reference to the NetworkSecurityGroup resource.
    /// </summary>
    [JsonProperty(PropertyName = "networkSecurityGroup")]
    public NetworkSecurityGroup NetworkSecurityGroup { get; set; }

    /// <summary>
    /// Gets or sets the reference to the RouteTable resource.
    /// </summary>
    [JsonProperty(PropertyName = "routeTable")]
    public RouteTable RouteTable { get; set; }

    /// <summary>
    /// Gets or sets nat gateway associated with this subnet.
    /// </summary>
    [JsonProperty(PropertyName = "natGateway")]
    public SubResource NatGateway { get; set; }

    /// <summary>
    /// Gets or sets an array of service endpoints.
    /// </summary>
    [JsonProperty(PropertyName = "serviceEndpoints")]
    public IList<ServiceEndpointPropertiesFormat> ServiceEndpoints { get; set; }

    /// <summary>
    /// Gets or sets an array of service endpoint policies.
    /// </summary>
    [JsonProperty(PropertyName = "serviceEndpointPolicies")]
    public IList<ServiceEndpointPolicy> ServiceEndpointPolicies { get; set; }

    /// <summary>
    /// Gets an array of references to private endpoints.
    /// </summary>
    [JsonProperty(PropertyName = "privateEndpoints")]
    public IList<PrivateEndpoint> PrivateEndpoints { get; private set; }

    /// <summary>
    /// Gets array of references to the network interface IP configurations
    /// using subnet.
    /// </summary>
    [JsonProperty(PropertyName = "ipConfigurations")]
    public IList<IPConfiguration> IpConfigurations { get; private set; }

    /// <summary>
    /// Gets an array of references to the network interface IP configurations
    /// using subnet.
    /// </summary>
    [JsonProperty(PropertyName = "ipConfigurationProfiles")]
    public IList<IPConfigurationProfile> IpConfigurationProfiles { get; private set; }

    /// <summary>
    /// Gets or sets array of IpAllocation which reference this subnet.
    /// </summary>
    [JsonProperty(PropertyName = "ipAllocations")]
    public IList<SubResource> IpAllocations { get; set; }

    /// <summary>
    /// Gets an array of references to services injecting into this subnet.
    /// </summary>
    [JsonProperty(PropertyName = "resourceNavigationLinks")]
    public IList<ResourceNavigationLink> ResourceNavigationLinks { get; private set; }

    /// <summary>
    /// Gets an array of references to services injecting into this subnet.
    /// </summary>
    [JsonProperty(PropertyName = "serviceAssociationLinks")]
    public IList<ServiceAssociationLink> ServiceAssociationLinks { get; private set; }

    /// <summary>
    /// Gets or sets an array of references to the delegations on the subnet.
    /// </summary>
    [JsonProperty(PropertyName = "delegations")]
    public IList<Delegation> Delegations { get; set; }

    /// <summary>
    /// Gets a string identifying the intention of the subnet.
    /// </summary>
    [JsonProperty(PropertyName = "purpose")]
    public string Purpose { get; private set; }

    /// <summary>
    /// Gets the provisioning state of the subnet resource.
    /// </summary>
    [JsonProperty(PropertyName = "provisioningState")]
    public string ProvisioningState { get; private set; }

    /// <summary>
    /// Gets or sets enable or Disable apply network policies on private end
    /// point in the subnet.
    /// </summary>
    [JsonProperty(PropertyName = "privateEndpointNetworkPolicies")]
    public string PrivateEndpointNetworkPolicies { get; set; }

    /// <summary>
    /// Gets or sets enable or Disable apply network policies on private link
    /// service in the subnet.
    /// </summary>
    [JsonProperty(PropertyName = "privateLinkServiceNetworkPolicies")]
    public string PrivateLinkServiceNetworkPolicies { get; set; }

    /// <summary>
    /// Gets or sets application gateway IP configurations of virtual network
    /// resource.
    /// </summary>
    [JsonProperty(PropertyName = "applicationGatewayIpConfigurations")]
    public IList<ApplicationGatewayIPConfiguration> ApplicationGatewayIpConfigurations { get; set; }
  }
}
