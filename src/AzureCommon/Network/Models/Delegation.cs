/*
 * Models a delegation of a subnet to a service as a sub-resource: the base class carries the id,
 * and this class adds the delegation's name and its properties, which name the service. A subnet
 * sent back to the service keeps its delegations only through these two.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// Details the service to which the subnet is delegated.
  /// </summary>
  public class Delegation : SubResource
  {
    public Delegation() { }
    /// <summary>
    /// All arguments are optional; id is forwarded to the SubResource constructor.
    /// </summary>
    public Delegation(string id = null, ServiceDelegationPropertiesFormat properties = null, string name = null) : base(id)
    {
      this.Properties = properties;
      this.Name = name;
    }

    /// <summary>
    /// Gets or sets properties of the subnet.
    /// </summary>
    [JsonProperty(PropertyName = "properties")]
    public ServiceDelegationPropertiesFormat Properties { get; set; }

    /// <summary>
    /// Gets or sets the name of the resource that is unique within a subnet.
    /// </summary>
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }
  }
}
