/*
 * Models one IP configuration of a network interface as a sub-resource: the base class carries
 * the id, and this class adds the name, type and properties block. All three are settable, since
 * callers build configurations in code as well as reading them from responses.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// IPConfiguration in a network interface.
  /// </summary>
  public class NetworkInterfaceIPConfiguration : SubResource
  {
    public NetworkInterfaceIPConfiguration() { }
    /// <summary>
    /// All arguments are optional; id is forwarded to the SubResource constructor.
    /// </summary>
    public NetworkInterfaceIPConfiguration(string id = null, NetworkInterfaceIPConfigurationPropertiesFormat properties = null, string name = null, string type = null) : base(id)
    {
      this.Properties = properties;
      this.Name = name;
      this.Type = type;
    }

    /// <summary>
    /// Gets or sets network interface IP configuration properties.
    /// </summary>
    [JsonProperty(PropertyName = "properties")]
    public NetworkInterfaceIPConfigurationPropertiesFormat Properties { get; set; }

    /// <summary>
    /// Gets or sets the name of the resource that is unique within a resource group.
    /// </summary>
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets resource type.
    /// </summary>
    [JsonProperty(PropertyName = "type")]
    public string Type { get; set; }
  }
}
