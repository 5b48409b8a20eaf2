/*
 * DNS settings of a public IP address: the domain name label, the FQDN the service builds from
 * it, and the reverse FQDN. All three are plain settable strings.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class PublicIPAddressDnsSettings
  {
    public PublicIPAddressDnsSettings() { }
    public PublicIPAddressDnsSettings(string domainNameLabel = null, string fqdn = null, string reverseFqdn = null)
    {
      this.DomainNameLabel = domainNameLabel;
      this.Fqdn = fqdn;
      this.ReverseFqdn = reverseFqdn;
    }

    /// <summary>
    /// Gets or sets the domain name label. With the regionalized DNS zone it makes up the fully
    /// qualified domain name of the public IP address.
    /// </summary>
    [JsonProperty(PropertyName = "domainNameLabel")]
    public string DomainNameLabel { get; set; }

    /// <summary>
    /// Gets or sets the Fully Qualified Domain Name of the A DNS record associated with the
    /// public IP.
    /// </summary>
    [JsonProperty(PropertyName = "fqdn")]
    public string Fqdn { get; set; }

    /// <summary>
    /// Gets or sets the reverse FQDN, a user-visible FQDN that resolves to this public IP address.
    /// </summary>
    [JsonProperty(PropertyName = "reverseFqdn")]
    public string ReverseFqdn { get; set; }
  }
}
