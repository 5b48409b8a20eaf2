/*
 * Holds the properties of a service endpoint policy definition: a description, the service
 * endpoint name, a list of service resources and a provisioning state. Only ProvisioningState is
 * private-set; the other three are plain settable fields.
 */
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class ServiceEndpointPolicyDefinitionPropertiesFormat
  {
    /// <summary>
    /// Initializes a new instance of the
    /// ServiceEndpointPolicyDefinitionPropertiesFormat class.
    /// </summary>
    public ServiceEndpointPolicyDefinitionPropertiesFormat() { }

    /// <summary>
    /// Initializes a new instance of the
    /// ServiceEndpointPolicyDefinitionPropertiesFormat class.
    /// </summary>
    public ServiceEndpointPolicyDefinitionPropertiesFormat(string description = null, string service = null, IList<string> serviceResources = null, string provisioningState = null)
    {
      // The constructor stores the description as given, without checking its length or content.
      this.Description = description;
      this.Service = service;
      // The list reference is stored as given, so later changes to the caller's list show up in
      // this object.
      this.ServiceResources = serviceResources;
      this.ProvisioningState = provisioningState;
    }

    /// <summary>
    /// Gets or sets the description for this rule. Restricted to 140 chars.
    /// </summary>
    [JsonProperty(PropertyName = "description")]
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets service endpoint name.
    /// </summary>
    [JsonProperty(PropertyName = "service")]
    public string Service { get; set; }

    /// <summary>
    /// Gets or sets a list of service resources.
    /// </summary>
    [JsonProperty(PropertyName = "serviceResources")]
    public IList<string> ServiceResources { get; set; }

    /// <summary>
    /// Gets the provisioning state of the service endpoint policy definition
    /// resource.
    /// </summary>
    [JsonProperty(PropertyName = "provisioningState")]
    public string ProvisioningState { get; private set; }

  }
}
