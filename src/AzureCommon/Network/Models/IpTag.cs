/*
 * One tag of a public IP address: the tag type and its value, both plain strings.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class IpTag
  {
    public IpTag() { }
    public IpTag(string ipTagType = null, string tag = null)
    {
      this.IpTagType = ipTagType;
      this.Tag = tag;
    }

    /// <summary>
    /// Gets or sets the IP tag type, for example 'FirstPartyUsage'.
    /// </summary>
    [JsonProperty(PropertyName = "ipTagType")]
    public string IpTagType { get; set; }

    /// <summary>
    /// Gets or sets the value of the IP tag.
    /// </summary>
    [JsonProperty(PropertyName = "tag")]
    public string Tag { get; set; }
  }
}
