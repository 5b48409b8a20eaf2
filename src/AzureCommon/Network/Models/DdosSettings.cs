/*
 * DDoS protection settings of a public IP address: the protection mode string and a reference to
 * the protection plan, held by id.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class DdosSettings
  {
    public DdosSettings() { }
    public DdosSettings(string protectionMode = null, SubResource ddosProtectionPlan = null)
    {
      this.ProtectionMode = protectionMode;
      this.DdosProtectionPlan = ddosProtectionPlan;
    }

    /// <summary>
    /// Gets or sets the DDoS protection mode of the public IP, such as 'VirtualNetworkInherited',
    /// 'Enabled' or 'Disabled'.
    /// </summary>
    [JsonProperty(PropertyName = "protectionMode")]
    public string ProtectionMode { get; set; }

    /// <summary>
    /// Gets or sets the DDoS protection plan associated with the public IP.
    /// </summary>
    [JsonProperty(PropertyName = "ddosProtectionPlan")]
    public SubResource DdosProtectionPlan { get; set; }
  }
}
