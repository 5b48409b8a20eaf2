/*
 * Holds the properties block of a network security group: its security rules, which a group
 * recreated from a stored configuration carries back to the service, and the resource GUID the
 * service assigns, which has a private setter.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class NetworkSecurityGroupPropertiesFormat
  {
    public NetworkSecurityGroupPropertiesFormat() { }
    /// <summary>
    /// Both arguments are optional; the rule list is stored by reference.
    /// </summary>
    public NetworkSecurityGroupPropertiesFormat(IList<SecurityRule> securityRules = null, string resourceGuid = null)
    {
      this.SecurityRules = securityRules;
      this.ResourceGuid = resourceGuid;
    }

    /// <summary>
    /// Gets or sets a collection of security rules of the network security group.
    /// </summary>
    [JsonProperty(PropertyName = "securityRules")]
    public IList<SecurityRule> SecurityRules { get; set; }

    /// <summary>
    /// Gets the resource GUID property of the network security group resource.
    /// </summary>
    [JsonProperty(PropertyName = "resourceGuid")]
    public string ResourceGuid { get; private set; }
  }
}
