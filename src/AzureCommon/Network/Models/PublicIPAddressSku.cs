/*
 * SKU of a public IP address: a name such as 'Basic' or 'Standard' and a tier such as 'Regional'
 * or 'Global', both plain strings.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class PublicIPAddressSku
  {
    public PublicIPAddressSku() { }
    public PublicIPAddressSku(string name = null, string tier = null)
    {
      this.Name = name;
      this.Tier = tier;
    }

    /// <summary>
    /// Gets or sets name of a public IP address SKU.
    /// </summary>
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets tier of a public IP address SKU.
    /// </summary>
    [JsonProperty(PropertyName = "tier")]
    public string Tier { get; set; }
  }
}
