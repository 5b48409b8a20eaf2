/*
 * Models a subnet as a sub-resource and converts it to and from JSON text. FromJSON parses the
 * text into a JSON object and maps it onto Subnet, ToJSON writes the instance back while skipping
 * nulls and defaults, and ResourceGroup is computed from Id on each read rather than stored.
 */
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class Subnet : SubResource
  {
    public Subnet() { }
    public Subnet(string id = null, SubnetPropertiesFormat properties = null, string name = null, string etag = null, string type = null) : base(id)
    {
      this.Properties = properties;
      this.Name = name;
      this.Etag = etag;
      this.Type = type;
    }

    /// <summary>
    /// Gets or sets properties of the subnet.
    /// </summary>
    [JsonProperty(PropertyName = "properties")]
    public SubnetPropertiesFormat Properties { get; set; }

    /// <summary>
    /// Gets or sets the name of the resource that is unique within a resource
    /// group. This name can be used to access the resource.
    /// </summary>
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    /// <summary>
    /// Gets a unique read-only string that changes whenever the resource is
    /// updated.
    /// </summary>
    [JsonProperty(PropertyName = "etag")]
    public string Etag { get; private set; }

    /// <summary>
    /// Gets or sets resource type.
    /// </summary>
    [JsonProperty(PropertyName = "type")]
    public string Type { get; set; }

    /// <summary>
    /// JsonIgnore keeps the computed group out of both output and input, so it always follows the
    /// current Id.
    /// </summary>
    [JsonIgnore]
    public string ResourceGroup { get { return AzureUtils.GetResourceGroupFromResourceId(this.Id); } }

    public static Subnet FromJSON(string jsonString)
    {
      // The text must be a JSON object; JObject.Parse throws on malformed text or on a top-level
      // array.
      return JObject.Parse(jsonString)?.ToObject<Subnet>();
    }
    public string ToJSON()
    {
      // Null and default-valued members are dropped, so new Subnet(name: "a").ToJSON() yields
      // {"name":"a"}; the same settings apply to every nested object.
      return JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore });
    }
  }
}
