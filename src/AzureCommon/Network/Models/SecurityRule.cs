/*
 * Models one rule of a network security group as a sub-resource: the base class carries the id,
 * and this class adds the rule's name, type and properties block.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// Network security rule.
  /// </summary>
  public class SecurityRule : SubResource
  {
    public SecurityRule() { }
    /// <summary>
    /// All arguments are optional; id is forwarded to the SubResource constructor.
    /// </summary>
    public SecurityRule(string id = null, SecurityRulePropertiesFormat properties = null, string name = null, string type = null) : base(id)
    {
      this.Properties = properties;
      this.Name = name;
      this.Type = type;
    }

    /// <summary>
    /// Gets or sets properties of the security rule.
    /// </summary>
    [JsonProperty(PropertyName = "properties")]
    public SecurityRulePropertiesFormat Properties { get; set; }

    /// <summary>
    /// Gets or sets the name of the resource that is unique within a resource group.
    /// </summary>
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the type of the resource.
    /// </summary>
    [JsonProperty(PropertyName = "type")]
    public string Type { get; set; }
  }
}
