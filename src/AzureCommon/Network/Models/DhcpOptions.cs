/*
 * DHCP options of a virtual network: the list of DNS server addresses handed to the machines in
 * it, under "dnsServers".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class DhcpOptions
  {
    public DhcpOptions() { }
    /// <summary>
    /// The list is stored by reference rather than copied.
    /// </summary>
    public DhcpOptions(IList<string> dnsServers = null)
    {
      this.DnsServers = dnsServers;
    }

    /// <summary>
    /// Gets or sets the list of DNS servers IP addresses.
    /// </summary>
    [JsonProperty(PropertyName = "dnsServers")]
    public IList<string> DnsServers { get; set; }
  }
}
