/*
 * Holds the BGP community values of a virtual network and checks that the network's own community
 * is present.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class VirtualNetworkBgpCommunities
  {
    public VirtualNetworkBgpCommunities() { }
    /// <summary>
    /// virtualNetworkCommunity has no default, so this constructor requires it, while the
    /// parameterless one leaves it null and Validate then fails until it is set.
    /// </summary>
    public VirtualNetworkBgpCommunities(string virtualNetworkCommunity, string regionalCommunity = null)
    {
      this.VirtualNetworkCommunity = virtualNetworkCommunity;
      this.RegionalCommunity = regionalCommunity;
    }

    /// <summary>
    /// Gets or sets the BGP community associated with the virtual network.
    /// </summary>
    [JsonProperty(PropertyName = "virtualNetworkCommunity")]
    public string VirtualNetworkCommunity { get; set; }

    /// <summary>
    /// Gets the BGP community associated with the region of the virtual
    /// network.
    /// </summary>
    [JsonProperty(PropertyName = "regionalCommunity")]
    public string RegionalCommunity { get; private set; }

    public virtual void Validate()
    {
      // Only null is rejected; an empty string passes, and RegionalCommunity is never checked.
      if (this.VirtualNetworkCommunity == null)
      {
        throw new ValidationException(ValidationRules.CannotBeNull, "VirtualNetworkCommunity");
      }
    }
  }
}
