/*
 * Models a network interface as a full resource and converts it to and from JSON text. The base
 * constructor takes id, name, type, location and tags; this class adds an extended location, the
 * properties block and an identity. The same object is sent back whole on each update, so what
 * it read from a response is what the next request carries. FromJSON and ToJSON work the same way
 * as the pair on VirtualNetwork.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// A network interface in a resource group.
  /// </summary>
  public class NetworkInterface : Resource
  {
    public NetworkInterface() { }
    /// <summary>
    /// All arguments are optional; callers name the ones they pass, and the first five go to the
    /// Resource base constructor.
    /// </summary>
    public NetworkInterface(string id = null, string name = null, string type = null, string location = null, IDictionary<string, string> tags = null, ExtendedLocation extendedLocation = null, NetworkInterfacePropertiesFormat properties = null, ManagedServiceIdentity identity = null) : base(id, name, type, location, tags)
    {
      this.ExtendedLocation = extendedLocation;
      this.Properties = properties;
      this.Identity = identity;
    }

    /// <summary>
    /// Gets or sets the extended location of the network interface.
    /// </summary>
    [JsonProperty(PropertyName = "extendedLocation")]
    public ExtendedLocation ExtendedLocation { get; set; }

    /// <summary>
    /// Gets or sets properties of the network interface.
    /// </summary>
    [JsonProperty(PropertyName = "properties")]
    public NetworkInterfacePropertiesFormat Properties { get; set; }

    /// <summary>
    /// Gets or sets the identity of the network interface.
    /// </summary>
    [JsonProperty(PropertyName = "identity")]
    public ManagedServiceIdentity Identity { get; set; }

    /// <summary>
    /// Deserializes json string into a NetworkInterface object
    /// </summary>
    /// <param name="jsonString">a valid json string with all required properties</param>
    /// <returns>A valid NetworkInterface object or null if the deserialization failed</returns>
    public static NetworkInterface FromJSON(string jsonString)
    {
      // JObject.Parse throws on text that is not a JSON object; fields missing from the text stay
      // at their defaults.
      return JObject.Parse(jsonString)?.ToObject<NetworkInterface>();
    }

    /// <summary>
    /// Serializes the current NetworkInterface to a json string.
    /// </summary>
    /// <returns>A json string containing all properties of the NetworkInterface</returns>
    public string ToJSON()
    {
      // Nulls and defaults are skipped throughout the nested graph, so unset blocks are left out
      // of the request body.
      return JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore });
    }
  }
}
