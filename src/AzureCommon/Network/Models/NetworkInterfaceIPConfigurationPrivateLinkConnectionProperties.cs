/*
 * Private link connection details the service reports on a network interface IP configuration:
 * the group id, the required member name and the FQDNs. All three are read-only, so only the
 * constructor or JSON fills them.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class NetworkInterfaceIPConfigurationPrivateLinkConnectionProperties
  {
    public NetworkInterfaceIPConfigurationPrivateLinkConnectionProperties() { }
    public NetworkInterfaceIPConfigurationPrivateLinkConnectionProperties(string groupId = null, string requiredMemberName = null, IList<string> fqdns = null)
    {
      this.GroupId = groupId;
      this.RequiredMemberName = requiredMemberName;
      this.Fqdns = fqdns;
    }

    /// <summary>
    /// Gets the group ID for current private link connection.
    /// </summary>
    [JsonProperty(PropertyName = "groupId")]
    public string GroupId { get; private set; }

    /// <summary>
    /// Gets the required member name for current private link connection.
    /// </summary>
    [JsonProperty(PropertyName = "requiredMemberName")]
    public string RequiredMemberName { get; private set; }

    /// <summary>
    /// Gets list of FQDNs for current private link connection.
    /// </summary>
    [JsonProperty(PropertyName = "fqdns")]
    public IList<string> Fqdns { get; private set; }
  }
}
