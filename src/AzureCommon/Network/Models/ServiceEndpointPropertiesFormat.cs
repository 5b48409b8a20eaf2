/*
 * Describes one service endpoint on a subnet: the endpoint service type, the locations it covers
 * and a read-only provisioning state. SubnetPropertiesFormat holds a list of these directly, with
 * no wrapping sub-resource, so entries have no id, name or etag.
 */
using System.Collections.Generic;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class ServiceEndpointPropertiesFormat
  {
    /// <summary>
    /// Initializes a new instance of the ServiceEndpointPropertiesFormat class.
    /// </summary>
    public ServiceEndpointPropertiesFormat() { }

    /// <summary>
    /// Initializes a new instance of the ServiceEndpointPropertiesFormat class.
    /// </summary>
    public ServiceEndpointPropertiesFormat(string service = null, IList<string> locations = null, string provisioningState = null)
    {
      this.Service = service;
      // A null list and an empty list differ on output: null is dropped when null values are
      // ignored, while an empty list is written as [].
      this.Locations = locations;
      this.ProvisioningState = provisioningState;
    }

    /// <summary>
    /// Gets or sets the type of the endpoint service.
    /// </summary>
    [JsonProperty(PropertyName = "service")]
    public string Service { get; set; }

    /// <summary>
    /// Gets or sets a list of locations.
    /// </summary>
    [JsonProperty(PropertyName = "locations")]
    public IList<string> Locations { get; set; }

    /// <summary>
    /// Gets the provisioning state of the service endpoint resource.
    /// </summary>
    [JsonProperty(PropertyName = "provisioningState")]
    public string ProvisioningState { get; private set; }


  }
}
