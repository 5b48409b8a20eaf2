/*
 * Models a service association link as a sub-resource: the base class carries the id, and this
 * class adds the link's properties, name, etag and type, each mapped to its JSON key by attribute.
 * Etag and Type have private setters, so outside code sets them only through the constructor,
 * while Json.NET still fills them from JSON because they carry JsonProperty.
 */
using Newtonsoft.Json;
using System;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class ServiceAssociationLink : SubResource
  {
    public ServiceAssociationLink() { }
    /// <summary>
    /// All arguments are optional and default to null; id is forwarded to the SubResource
    /// constructor, and the rest are assigned here.
    /// </summary>
    public ServiceAssociationLink(string id = null, ServiceAssociationLinkPropertiesFormat properties = null, string name = null, string etag = null, string type = null) : base(id)
    {
      this.Properties = properties;
      this.Name = name;
      this.Etag = etag;
      this.Type = type;
    }

    /// <summary>
    /// Gets or sets properties of ServiceAssociationLink.
    /// </summary>
    [JsonProperty(PropertyName = "properties")]
    public ServiceAssociationLinkPropertiesFormat Properties { get; set; }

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
    /// Gets the resource type.
    /// </summary>
    [JsonProperty(PropertyName = "type")]
    public string Type { get; private set; }
  }
}
