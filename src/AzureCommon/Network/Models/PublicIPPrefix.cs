/*
 * Models a public IP prefix as a full resource and converts it to and from JSON text. The base
 * constructor takes id, name, type, location and tags, and this class adds the SKU and the
 * properties block. FromJSON and ToJSON work the same way as the pair on VirtualNetwork.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// Public IP prefix resource.
  /// </summary>
  public class PublicIPPrefix : Resource
  {
    public PublicIPPrefix() { }
    /// <summary>
    /// All arguments are optional; callers name the ones they pass, and the first five go to the
    /// Resource base constructor.
    /// </summary>
    public PublicIPPrefix(string id = null, string name = null, string type = null, string location = null, IDictionary<string, string> tags = null, PublicIPPrefixSku sku = null, PublicIPPrefixPropertiesFormat properties = null) : base(id, name, type, location, tags)
    {
      this.Sku = sku;
      this.Properties = properties;
    }

    /// <summary>
    /// Gets or sets the public IP prefix SKU.
    /// </summary>
    [JsonProperty(PropertyName = "sku")]
    public PublicIPPrefixSku Sku { get; set; }

    /// <summary>
    /// Gets or sets public IP prefix properties.
    /// </summary>
    [JsonProperty(PropertyName = "properties")]
    public PublicIPPrefixPropertiesFormat Properties { get; set; }

    /// <summary>
    /// Deserializes json string into a PublicIPPrefix object
    /// </summary>
    /// <param name="jsonString">a valid json string with all required properties</param>
    /// <returns>A valid PublicIPPrefix object or null if the deserialization failed</returns>
    public static PublicIPPrefix FromJSON(string jsonString)
    {
      // JObject.Parse throws on text that is not a JSON object; fields missing from the text stay
      // at their defaults.
      return JObject.Parse(jsonString)?.ToObject<PublicIPPrefix>();
    }

    /// <summary>
    /// Serializes the current PublicIPPrefix to a json string.
    /// </summary>
    /// <returns>A json string containing all properties of the PublicIPPrefix</returns>
    public string ToJSON()
    {
      // Nulls and defaults are skipped, so null tags are left out of the request body.
      return JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore });
    }
  }
}
