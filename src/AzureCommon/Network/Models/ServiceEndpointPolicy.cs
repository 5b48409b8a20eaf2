/*
 * Models a service endpoint policy as a full resource: id, name, type, location and tags go to the
 * base constructor, and this class adds the properties block, an etag and a kind. Etag and Kind
 * are private-set, so their values come only from the constructor or from deserialized JSON.
 */
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// The service endpoint polcy resource.
  /// </summary>
  public class ServiceEndpointPolicy : Resource
  {
    public ServiceEndpointPolicy() { }
    /// <summary>
    /// Passing null for properties leaves the nested block absent, so no policy definitions or
    /// subnets are reachable from the instance.
    /// </summary>
    public ServiceEndpointPolicy(string id = null, string name = null, string type = null, string location = null, IDictionary<string, string> tags = null, ServiceEndpointPolicyPropertiesFormat properties = null, string etag = null, string kind = null) : base(id, name, type, location, tags)
    {
      this.Properties = properties;
      this.Etag = etag;
      this.Kind = kind;
    }

    /// <summary>
    /// Gets properties of ServiceEndpointPolicy.
    /// </summary>
    [JsonProperty(PropertyName = "properties")]
    public ServiceEndpointPolicyPropertiesFormat Properties { get; set; }

    /// <summary>
    /// Gets a unique read-only string that changes whenever the resource is
    /// updated.
    /// </summary>
    [JsonProperty(PropertyName = "etag")]
    public string Etag { get; private set; }

    /// <summary>
    /// Gets or sets kind of service endpoint policy. This is metadata used for
    /// the Azure portal experience.
    /// </summary>
    [JsonProperty(PropertyName = "kind")]
    public string Kind { get; private set; }

  }
}
