/*
 * Base for referenced sub-resources, carrying only the resource id under the JSON key id; Subnet,
 * peerings, links and policy definitions derive from it, pass their id through its constructor,
 * and through it implement IResource.
 */
using Microsoft.Rest.Azure;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// Reference to another subresource.
  /// </summary>
  public class SubResource : IResource
  {
    /// <summary>
    /// Initializes a new instance of the SubResource class.
    /// </summary>
    public SubResource() { }

    /// <summary>
    /// Initializes a new instance of the SubResource class.
    /// </summary>
    public SubResource(string id = null)
    {
      this.Id = id;
    }

    /// <summary>
    /// Gets or sets resource ID.
    /// </summary>
    [JsonProperty(PropertyName = "id")]
    public string Id { get; set; }
  }
}
