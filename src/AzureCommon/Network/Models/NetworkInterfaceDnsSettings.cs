/*
 * DNS settings of a network interface: the DNS servers set on it, and the applied servers,
 * internal name label, internal FQDN and internal domain suffix that the service reports. Only
 * DnsServers and InternalDnsNameLabel are settable; the rest come from the constructor or JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class NetworkInterfaceDnsSettings
  {
    public NetworkInterfaceDnsSettings() { }
    /// <summary>
    /// All arguments are optional; both lists are stored by reference.
    /// </summary>
    public NetworkInterfaceDnsSettings(IList<string> dnsServers = null, IList<string> appliedDnsServers = null, string internalDnsNameLabel = null, string internalFqdn = null, string internalDomainNameSuffix = null)
    {
      this.DnsServers = dnsServers;
      this.AppliedDnsServers = appliedDnsServers;
      this.InternalDnsNameLabel = internalDnsNameLabel;
      this.InternalFqdn = internalFqdn;
      this.InternalDomainNameSuffix = internalDomainNameSuffix;
    }

    /// <summary>
    /// Gets or sets list of DNS servers IP addresses. Use 'AzureProvidedDNS' to switch to azure
    /// provided DNS resolution.
    /// </summary>
    [JsonProperty(PropertyName = "dnsServers")]
    public IList<string> DnsServers { get; set; }

    /// <summary>
    /// Gets the DNS servers actually applied, the union of the DNS servers of all interfaces in
    /// the availability set.
    /// </summary>
    [JsonProperty(PropertyName = "appliedDnsServers")]
    public IList<string> AppliedDnsServers { get; private set; }

    /// <summary>
    /// Gets or sets relative DNS name for this NIC used for internal communications between VMs
    /// in the same virtual network.
    /// </summary>
    [JsonProperty(PropertyName = "internalDnsNameLabel")]
    public string InternalDnsNameLabel { get; set; }

    /// <summary>
    /// Gets fully qualified DNS name supporting internal communications between VMs in the same
    /// virtual network.
    /// </summary>
    [JsonProperty(PropertyName = "internalFqdn")]
    public string InternalFqdn { get; private set; }

    /// <summary>
    /// Gets the DNS suffix that the service appends to the internal DNS name label.
    /// </summary>
    [JsonProperty(PropertyName = "internalDomainNameSuffix")]
    public string InternalDomainNameSuffix { get; private set; }
  }
}
