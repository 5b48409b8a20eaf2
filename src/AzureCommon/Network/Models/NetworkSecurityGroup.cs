/*
 * Models a network security group as a full resource and converts it to and from JSON text. The
 * base constructor takes id, name, type, location and tags, and this class adds the properties
 * block. A group is often held as a bare reference built from its id alone; a group read from a
 * stored configuration is sent back whole to create it again, rules included. ResourceGroup is
 * derived from Id on each read, and FromJSON and ToJSON work the same way as the pair on
 * VirtualNetwork.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// NetworkSecurityGroup resource.
  /// </summary>
  public class NetworkSecurityGroup : Resource
  {
    public NetworkSecurityGroup() { }
    /// <summary>
    /// All arguments are optional, so a reference can be built from the id alone; the first five
    /// go to the Resource base constructor.
    /// </summary>
    public NetworkSecurityGroup(string id = null, string name = null, string type = null, string location = null, IDictionary<string, string> tags = null, NetworkSecurityGroupPropertiesFormat properties = null) : base(id, name, type, location, tags)
    {
      this.Properties = properties;
    }

    /// <summary>
    /// Gets or sets properties of the network security group.
    /// </summary>
    [JsonProperty(PropertyName = "properties")]
    public NetworkSecurityGroupPropertiesFormat Properties { get; set; }

    /// <summary>
    /// Computed from the current Id on every read and excluded from JSON by JsonIgnore, so it never
    /// falls out of step with Id.
    /// </summary>
    [JsonIgnore]
    public string ResourceGroup { get { return AzureUtils.GetResourceGroupFromResourceId(this.Id); } }

    /// <summary>
    /// Deserializes json string into a NetworkSecurityGroup object
    /// </summary>
    /// <param name="jsonString">a valid json string with all required properties</param>
    /// <returns>A valid NetworkSecurityGroup object or null if the deserialization failed</returns>
    public static NetworkSecurityGroup FromJSON(string jsonString)
    {
      // JObject.Parse throws on text that is not a JSON object; fields missing from the text stay
      // at their defaults.
      return JObject.Parse(jsonString)?.ToObject<NetworkSecurityGroup>();
    }

    /// <summary>
    /// Serializes the current NetworkSecurityGroup to a json string.
    /// </summary>
    /// <returns>A json string containing all properties of the NetworkSecurityGroup</returns>
    public string ToJSON()
    {
      // Nulls and defaults are skipped throughout the nested graph, including inside each rule.
      return JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore });
    }
  }
}
