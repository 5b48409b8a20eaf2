/*
 * Holds the properties block of a virtual network: its address space, DHCP options, subnets,
 * peerings, DDoS and VM protection settings, BGP communities, encryption, flow timeout and IP
 * allocations. A network read from the service is sent back whole when subnets are added, so
 * each settable field read here is carried into that request. ProvisioningState is reported by
 * the service and has a private setter. Validate checks the peerings, BGP communities and
 * encryption blocks that are present.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class VirtualNetworkPropertiesFormat
  {
    public VirtualNetworkPropertiesFormat() { }
    /// <summary>
    /// All arguments are optional and default to null, in the REST field order; lists are stored
    /// by reference.
    /// </summary>
    public VirtualNetworkPropertiesFormat(AddressSpace addressSpace = null, DhcpOptions dhcpOptions = null, int? flowTimeoutInMinutes = null, IList<Subnet> subnets = null, IList<VirtualNetworkPeering> virtualNetworkPeerings = null, string provisioningState = null, bool? enableDdosProtection = null, bool? enableVmProtection = null, SubResource ddosProtectionPlan = null, VirtualNetworkBgpCommunities bgpCommunities = null, VirtualNetworkEncryption encryption = null, IList<SubResource> ipAllocations = null)
    {
      this.AddressSpace = addressSpace;
      this.DhcpOptions = dhcpOptions;
      this.FlowTimeoutInMinutes = flowTimeoutInMinutes;
      this.Subnets = subnets;
      this.VirtualNetworkPeerings = virtualNetworkPeerings;
      this.ProvisioningState = provisioningState;
      this.EnableDdosProtection = enableDdosProtection;
      this.EnableVmProtection = enableVmProtection;
      this.DdosProtectionPlan = ddosProtectionPlan;
      this.BgpCommunities = bgpCommunities;
      this.Encryption = encryption;
      this.IpAllocations = ipAllocations;
    }

    /// <summary>
    /// Gets or sets the AddressSpace that contains an array of IP address ranges that can be used
    /// by subnets.
    /// </summary>
    [JsonProperty(PropertyName = "addressSpace")]
    public AddressSpace AddressSpace { get; set; }

    /// <summary>
    /// Gets or sets the dhcpOptions that contains an array of DNS servers available to VMs
    /// deployed in the virtual network.
    /// </summary>
    [JsonProperty(PropertyName = "dhcpOptions")]
    public DhcpOptions DhcpOptions { get; set; }

    /// <summary>
    /// Gets or sets the FlowTimeout value (in minutes) for the Virtual Network.
    /// </summary>
    [JsonProperty(PropertyName = "flowTimeoutInMinutes")]
    public int? FlowTimeoutInMinutes { get; set; }

    /// <summary>
    /// Gets or sets a list of subnets in a Virtual Network.
    /// </summary>
    [JsonProperty(PropertyName = "subnets")]
    public IList<Subnet> Subnets { get; set; }

    /// <summary>
    /// Gets or sets a list of peerings in a Virtual Network.
    /// </summary>
    [JsonProperty(PropertyName = "virtualNetworkPeerings")]
    public IList<VirtualNetworkPeering> VirtualNetworkPeerings { get; set; }

    /// <summary>
    /// Gets the provisioning state of the virtual network resource.
    /// </summary>
    [JsonProperty(PropertyName = "provisioningState")]
    public string ProvisioningState { get; private set; }

    /// <summary>
    /// Gets or sets indicates if DDoS protection is enabled for all the protected resources in the
    /// virtual network.
    /// </summary>
    [JsonProperty(PropertyName = "enableDdosProtection")]
    public bool? EnableDdosProtection { get; set; }

    /// <summary>
    /// Gets or sets indicates if VM protection is enabled for all the subnets in the virtual
    /// network.
    /// </summary>
    [JsonProperty(PropertyName = "enableVmProtection")]
    public bool? EnableVmProtection { get; set; }

    /// <summary>
    /// Gets or sets the DDoS protection plan associated with the virtual network.
    /// </summary>
    [JsonProperty(PropertyName = "ddosProtectionPlan")]
    public SubResource DdosProtectionPlan { get; set; }

    /// <summary>
    /// Gets or sets bgp Communities sent over ExpressRoute with each route corresponding to a
    /// prefix in this VNET.
    /// </summary>
    [JsonProperty(PropertyName = "bgpCommunities")]
    public VirtualNetworkBgpCommunities BgpCommunities { get; set; }

    /// <summary>
    /// Gets or sets indicates if encryption is enabled on virtual network and if VM without
    /// encryption is allowed in encrypted VNet.
    /// </summary>
    [JsonProperty(PropertyName = "encryption")]
    public VirtualNetworkEncryption Encryption { get; set; }

    /// <summary>
    /// Gets or sets array of IpAllocation which reference this VNET.
    /// </summary>
    [JsonProperty(PropertyName = "ipAllocations")]
    public IList<SubResource> IpAllocations { get; set; }

    /// <summary>
    /// Validates each peering, the BGP communities and the encryption block where present; null
    /// members are skipped, and the address space and subnets are not checked.
    /// </summary>
    public virtual void Validate()
    {
      if (this.VirtualNetworkPeerings != null)
      {
        foreach (var element in this.VirtualNetworkPeerings)
        {
          if (element != null)
          {
            element.Validate();
          }
        }
      }
      if (this.BgpCommunities != null)
      {
        this.BgpCommunities.Validate();
      }
      if (this.Encryption != null)
      {
        this.Encryption.Validate();
      }
    }
  }
}
