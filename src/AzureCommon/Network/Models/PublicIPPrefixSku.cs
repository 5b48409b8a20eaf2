/*
 * SKU of a public IP prefix: a name such as 'Standard' and a tier such as 'Regional' or 'Global',
 * both plain strings.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class PublicIPPrefixSku
  {
    public PublicIPPrefixSku() { }
    public PublicIPPrefixSku(string name = null, string tier = null)
    {
      this.Name = name;
      this.Tier = tier;
    }

    /// <summary>
    /// Gets or sets name of a public IP prefix SKU.
    /// </summary>
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets tier of a public IP prefix SKU.
    /// </summary>
    [JsonProperty(PropertyName = "tier")]
    public string Tier { get; set; }
  }
}
