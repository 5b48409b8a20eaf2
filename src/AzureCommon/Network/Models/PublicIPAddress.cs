/*
 * Models a public IP address as a full resource and converts it to and from JSON text. The base
 * constructor takes id, name, type, location and tags; this class adds an extended location, the
 * SKU, the properties block, an identity and the availability zones. A bare reference built from
 * an id alone is also used to attach an existing address to a network interface. FromJSON and
 * ToJSON work the same way as the pair on VirtualNetwork.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// Public IP address resource.
  /// </summary>
  public class PublicIPAddress : Resource
  {
    public PublicIPAddress() { }
    /// <summary>
    /// All arguments are optional; callers name the ones they pass, and the first five go to the
    /// Resource base constructor.
    /// </summary>
    public PublicIPAddress(string id = null, string name = null, string type = null, string location = null, IDictionary<string, string> tags = null, ExtendedLocation extendedLocation = null, PublicIPAddressSku sku = null, PublicIPAddressPropertiesFormat properties = null, ManagedServiceIdentity identity = null, IList<string> zones = null) : base(id, name, type, location, tags)
    {
      this.ExtendedLocation = extendedLocation;
      this.Sku = sku;
      this.Properties = properties;
      this.Identity = identity;
      this.Zones = zones;
    }

    /// <summary>
    /// Gets or sets the extended location of the public ip address.
    /// </summary>
    [JsonProperty(PropertyName = "extendedLocation")]
    public ExtendedLocation ExtendedLocation { get; set; }

    /// <summary>
    /// Gets or sets the public IP address SKU.
    /// </summary>
    [JsonProperty(PropertyName = "sku")]
    public PublicIPAddressSku Sku { get; set; }

    /// <summary>
    /// Gets or sets public IP address properties.
    /// </summary>
    [JsonProperty(PropertyName = "properties")]
    public PublicIPAddressPropertiesFormat Properties { get; set; }

    /// <summary>
    /// Gets or sets the identity of the public IP address.
    /// </summary>
    [JsonProperty(PropertyName = "identity")]
    public ManagedServiceIdentity Identity { get; set; }

    /// <summary>
    /// Gets or sets a list of availability zones denoting the IP allocated for the resource needs
    /// to come from.
    /// </summary>
    [JsonProperty(PropertyName = "zones")]
    public IList<string> Zones { get; set; }

    /// <summary>
    /// Deserializes json string into a PublicIPAddress object
    /// </summary>
    /// <param name="jsonString">a valid json string with all required properties</param>
    /// <returns>A valid PublicIPAddress object or null if the deserialization failed</returns>
    public static PublicIPAddress FromJSON(string jsonString)
    {
      // JObject.Parse throws on text that is not a JSON object; fields missing from the text stay
      // at their defaults.
      return JObject.Parse(jsonString)?.ToObject<PublicIPAddress>();
    }

    /// <summary>
    /// Serializes the current PublicIPAddress to a json string.
    /// </summary>
    /// <returns>A json string containing all properties of the PublicIPAddress</returns>
    public string ToJSON()
    {
      // Nulls and defaults are skipped throughout the nested graph, so a request built with only
      // location, SKU, zones, tags and allocation method carries just those.
      return JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore });
    }
  }
}
