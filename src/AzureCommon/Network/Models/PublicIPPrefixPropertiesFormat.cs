/*
 * Holds the properties block of a public IP prefix: the address version and the prefix length
 * requested when the prefix is created.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class PublicIPPrefixPropertiesFormat
  {
    public PublicIPPrefixPropertiesFormat() { }
    /// <summary>
    /// Both arguments are optional and stored as given; no range check is made on the length.
    /// </summary>
    public PublicIPPrefixPropertiesFormat(string publicIPAddressVersion = null, int? prefixLength = null)
    {
      this.PublicIPAddressVersion = publicIPAddressVersion;
      this.PrefixLength = prefixLength;
    }

    /// <summary>
    /// Gets or sets the public IP address version, 'IPv4' or 'IPv6'.
    /// </summary>
    [JsonProperty(PropertyName = "publicIPAddressVersion")]
    public string PublicIPAddressVersion { get; set; }

    /// <summary>
    /// Gets or sets the Length of the Public IP Prefix.
    /// </summary>
    [JsonProperty(PropertyName = "prefixLength")]
    public int? PrefixLength { get; set; }
  }
}
