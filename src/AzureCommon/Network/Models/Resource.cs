/*
 * Base for the network models that are full resources (virtual network, network interface,
 * security group, public IP address and prefix, application security group, and the like): the
 * resource id, name, type, location and tags under their REST names. The positional constructor
 * takes them in that order, id first, and the derived classes pass their first five arguments
 * through to it.
 */
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// Common resource representation.
  /// </summary>
  public class Resource : IResource
  {
    /// <summary>
    /// Initializes a new instance of the Resource class.
    /// </summary>
    public Resource() { }

    /// <summary>
    /// All arguments are optional and stored as given; the tags dictionary is kept by reference.
    /// </summary>
    public Resource(string id = null, string name = null, string type = null, string location = null, IDictionary<string, string> tags = null)
    {
      this.Id = id;
      this.Name = name;
      this.Type = type;
      this.Location = location;
      this.Tags = tags;
    }

    /// <summary>
    /// Gets or sets resource ID.
    /// </summary>
    [JsonProperty(PropertyName = "id")]
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets resource name.
    /// </summary>
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    /// <summary>
    /// Gets resource type.
    /// </summary>
    [JsonProperty(PropertyName = "type")]
    public string Type { get; private set; }

    /// <summary>
    /// Gets or sets resource location.
    /// </summary>
    [JsonProperty(PropertyName = "location")]
    public string Location { get; set; }

    /// <summary>
    /// Gets or sets resource tags.
    /// </summary>
    [JsonProperty(PropertyName = "tags")]
    public IDictionary<string, string> Tags { get; set; }
  }
}
