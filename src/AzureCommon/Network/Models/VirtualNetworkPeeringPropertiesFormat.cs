/*
 * Holds the properties block of a virtual network peering: the access, forwarded traffic, gateway
 * transit and remote gateway switches, the remote network and its address space, and the peering
 * and provisioning states. ProvisioningState is reported by the service and has a private setter.
 * None of these fields has a constraint to check, so Validate has an empty body.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class VirtualNetworkPeeringPropertiesFormat
  {
    public VirtualNetworkPeeringPropertiesFormat() { }
    /// <summary>
    /// All arguments are optional and default to null, in the REST field order.
    /// </summary>
    public VirtualNetworkPeeringPropertiesFormat(bool? allowVirtualNetworkAccess = null, bool? allowForwardedTraffic = null, bool? allowGatewayTransit = null, bool? useRemoteGateways = null, SubResource remoteVirtualNetwork = null, AddressSpace remoteAddressSpace = null, string peeringState = null, string provisioningState = null)
    {
      this.AllowVirtualNetworkAccess = allowVirtualNetworkAccess;
      this.AllowForwardedTraffic = allowForwardedTraffic;
      this.AllowGatewayTransit = allowGatewayTransit;
      this.UseRemoteGateways = useRemoteGateways;
      this.RemoteVirtualNetwork = remoteVirtualNetwork;
      this.RemoteAddressSpace = remoteAddressSpace;
      this.PeeringState = peeringState;
      this.ProvisioningState = provisioningState;
    }

    /// <summary>
    /// Gets or sets whether the VMs in the local virtual network space would be able to access the
    /// VMs in remote virtual network space.
    /// </summary>
    [JsonProperty(PropertyName = "allowVirtualNetworkAccess")]
    public bool? AllowVirtualNetworkAccess { get; set; }

    /// <summary>
    /// Gets or sets whether the forwarded traffic from the VMs in the local virtual network will
    /// be allowed/disallowed in remote virtual network.
    /// </summary>
    [JsonProperty(PropertyName = "allowForwardedTraffic")]
    public bool? AllowForwardedTraffic { get; set; }

    /// <summary>
    /// Gets or sets if gateway links can be used in remote virtual networking to link to this
    /// virtual network.
    /// </summary>
    [JsonProperty(PropertyName = "allowGatewayTransit")]
    public bool? AllowGatewayTransit { get; set; }

    /// <summary>
    /// Gets or sets if remote gateways can be used on this virtual network.
    /// </summary>
    [JsonProperty(PropertyName = "useRemoteGateways")]
    public bool? UseRemoteGateways { get; set; }

    /// <summary>
    /// Gets or sets the reference to the remote virtual network.
    /// </summary>
    [JsonProperty(PropertyName = "remoteVirtualNetwork")]
    public SubResource RemoteVirtualNetwork { get; set; }

    /// <summary>
    /// Gets or sets the reference to the address space peered with the remote virtual network.
    /// </summary>
    [JsonProperty(PropertyName = "remoteAddressSpace")]
    public AddressSpace RemoteAddressSpace { get; set; }

    /// <summary>
    /// Gets or sets the status of the virtual network peering, such as 'Initiated', 'Connected'
    /// or 'Disconnected'.
    /// </summary>
    [JsonProperty(PropertyName = "peeringState")]
    public string PeeringState { get; set; }

    /// <summary>
    /// Gets the provisioning state of the virtual network peering resource.
    /// </summary>
    [JsonProperty(PropertyName = "provisioningState")]
    public string ProvisioningState { get; private set; }

    /// <summary>
    /// Validate the object. No field here carries a constraint, so this never throws.
    /// </summary>
    public virtual void Validate()
    {
    }
  }
}
