/*
 * Models a virtual network as a full resource and converts it to and from JSON text. The base
 * constructor takes id, name, type, location and tags; this class adds an extended location, a
 * properties block and an etag. Validate checks only what the properties block checks,
 * ResourceGroup is derived from Id on each read, and FromJSON and ToJSON work the same way as the
 * pair on Subnet.
 */
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class VirtualNetwork : Resource
  {
    public VirtualNetwork() { }
    public VirtualNetwork(string id = null, string name = null, string type = null, string location = null, IDictionary<string, string> tags = null, ExtendedLocation extendedLocation = null, VirtualNetworkPropertiesFormat properties = null, string etag = null) : base(id, name, type, location, tags)
    {
      this.ExtendedLocation = extendedLocation;
      this.Properties = properties;
      this.Etag = etag;
    }

    /// <summary>
    /// Gets or sets the extended location of the virtual network.
    /// </summary>
    [JsonProperty(PropertyName = "extendedLocation")]
    public ExtendedLocation ExtendedLocation { get; set; }

    /// <summary>
    /// Gets or sets properties of the virtual network.
    /// </summary>
    [JsonProperty(PropertyName = "properties")]
    public VirtualNetworkPropertiesFormat Properties { get; set; }

    /// <summary>
    /// Gets a unique read-only string that changes whenever the resource is
    /// updated.
    /// </summary>
    [JsonProperty(PropertyName = "etag")]
    public string Etag { get; private set; }

    /// <summary>
    /// Validation is delegated to VirtualNetworkPropertiesFormat; a network with null Properties
    /// passes without any check, and nothing here validates the extended location or the base
    /// fields.
    /// </summary>
    public virtual void Validate()
    {
      if (this.Properties != null)
      {
        this.Properties.Validate();
      }
    }

    /// <summary>
    /// Computed from the current Id on every read and excluded from JSON by JsonIgnore, so it never
    /// falls out of step with Id.
    /// </summary>
    [JsonIgnore]
    public string ResourceGroup { get { return AzureUtils.GetResourceGroupFromResourceId(this.Id); } }
    /// <summary>
    /// Deserializes json string into a VirtualNetwork object
    /// </summary>
    /// <param name="jsonString">a valid json string with all required properties</param>
    /// <returns>A valid VirtualNetwork object or null if the deserialization failed</returns>
    public static VirtualNetwork FromJSON(string jsonString)
    {
      // ToObject maps keys through the JsonProperty names, so fields missing from the text stay at
      // their defaults; Validate is not called here.
      return JObject.Parse(jsonString)?.ToObject<VirtualNetwork>();
    }
    /// <summary>
    /// Serializes the current VirtualNetwork to a json string.
    /// </summary>
    /// <returns>A json string containing all properties of the VirtualNetwork</returns>
    public string ToJSON()
    {
      // Skipping nulls and defaults applies throughout the nested graph, so unset optional blocks
      // such as ExtendedLocation are left out entirely.
      return JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore });
    }
  }
}
