/*
 * Models a virtual network peering as a sub-resource: the id lives in the base class, and this
 * class adds the peering's properties, name, etag and type. Etag is private-set, so it comes only
 * from the constructor or deserialized JSON, while the rest are freely settable.
 */
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using System;
namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class VirtualNetworkPeering : SubResource
  {
    /// <summary>
    /// Initializes a new instance of the VirtualNetworkPeering class.
    /// </summary>
    public VirtualNetworkPeering() { }

    /// <summary>
    /// Initializes a new instance of the VirtualNetworkPeering class.
    /// </summary>
    public VirtualNetworkPeering(string id = null, VirtualNetworkPeeringPropertiesFormat properties = null, string name = null, string etag = null, string type = null) : base(id)
    {
      // A null properties argument is allowed and simply makes Validate a no-op.
      this.Properties = properties;
      this.Name = name;
      this.Etag = etag;
      this.Type = type;
    }

    /// <summary>
    /// Gets or sets properties of the virtual network peering.
    /// </summary>
    [JsonProperty(PropertyName = "properties")]
    public VirtualNetworkPeeringPropertiesFormat Properties { get; set; }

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
    /// Delegates to VirtualNetworkPeeringPropertiesFormat.Validate when properties are present; a
    /// peering with null Properties passes, and Name, Type and Id are never checked.
    /// </summary>
    public virtual void Validate()
    {
      if (this.Properties != null)
      {
        this.Properties.Validate();
      }
    }
  }
}
