/*
 * Names the extended location of a network resource with two plain strings under "name" and
 * "type". VirtualNetwork and NetworkInterface carry it in their "extendedLocation" field. It has
 * the same shape as the Compute.Models class of the same name, kept here so the network models
 * use it without a namespace qualifier.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// ExtendedLocation complex type.
  /// </summary>
  public class ExtendedLocation
  {
    /// <summary>
    /// Initializes a new instance of the ExtendedLocation class.
    /// </summary>
    public ExtendedLocation() { }

    /// <summary>
    /// Both values default to null and are stored without checks.
    /// </summary>
    public ExtendedLocation(string name = null, string type = null)
    {
      this.Name = name;
      this.Type = type;
    }

    /// <summary>
    /// Gets or sets the name of the extended location.
    /// </summary>
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the type of the extended location. Possible values include: 'EdgeZone'
    /// </summary>
    [JsonProperty(PropertyName = "type")]
    public string Type { get; set; }
  }
}
