/*
 * Models one service endpoint policy definition as a sub-resource whose id lives in the base
 * class; it adds the definition's properties, name, etag and type. Etag is private-set, while Type
 * has a public setter here, so callers may assign it directly.
 */
using Newtonsoft.Json;
using Microsoft.Rest.Azure;
using System;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class ServiceEndpointPolicyDefinition : SubResource
  {
    public ServiceEndpointPolicyDefinition() { }
    /// <summary>
    /// All arguments default to null; the id is handed to the SubResource constructor before the
    /// remaining fields are assigned.
    /// </summary>
    public ServiceEndpointPolicyDefinition(string id = null, ServiceEndpointPolicyDefinitionPropertiesFormat properties = null, string name = null, string etag = null, string type = null) : base(id)
    {
      this.Properties = properties;
      this.Name = name;
      this.Etag = etag;
      this.Type = type;
    }

    /// <summary>
    /// Gets or sets properties of ServiceEndpointPolicyDefinition.
    /// </summary>
    [JsonProperty(PropertyName = "properties")]
    public ServiceEndpointPolicyDefinitionPropertiesFormat Properties { get; set; }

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
    /// Gets or sets the resource type.
    /// </summary>
    [JsonProperty(PropertyName = "type")]
    public string Type { get; set; }

  }
}
