/*
 * Holds the properties block of a service endpoint policy: its definitions, the subnets that
 * reference it, a resource GUID, a provisioning state, a service alias and contextual policy
 * names. Subnets, ResourceGuid and ProvisioningState are private-set, so they come only from the
 * constructor or from deserialized JSON. Because a Subnet can in turn carry service endpoint
 * policies, the model types form a cycle: Subnet to SubnetPropertiesFormat to
 * ServiceEndpointPolicy to this class and back to Subnet.
 */
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class ServiceEndpointPolicyPropertiesFormat
  {
    /// <summary>
    /// Initializes a new instance of the ServiceEndpointPolicyPropertiesFormat
    /// class.
    /// </summary>
    public ServiceEndpointPolicyPropertiesFormat() { }

    /// <summary>
    /// Initializes a new instance of the ServiceEndpointPolicyPropertiesFormat
    /// class.
    /// </summary>
    public ServiceEndpointPolicyPropertiesFormat(IList<ServiceEndpointPolicyDefinition> serviceEndpointPolicyDefinitions = null, IList<Subnet> subnets = null, string resourceGuid = null, string provisioningState = null, string serviceAlias = null, IList<string> contextualServiceEndpointPolicies = null)
    {
      // Each definition is a full ServiceEndpointPolicyDefinition sub-resource, carrying its own
      // properties, not just an id.
      this.ServiceEndpointPolicyDefinitions = serviceEndpointPolicyDefinitions;
      // If a subnet placed here is the same instance whose ServiceEndpointPolicies list holds this
      // policy, Json.NET's default loop handling throws on the self-referencing loop during
      // serialization instead of writing endless nesting.
      this.Subnets = subnets;
      this.ResourceGuid = resourceGuid;
      this.ProvisioningState = provisioningState;
      this.ServiceAlias = serviceAlias;
      this.ContextualServiceEndpointPolicies = contextualServiceEndpointPolicies;
    }

    /// <summary>
    /// Gets or sets a collection of service endpoint policy definitions of the
    /// service endpoint policy.
    /// </summary>
    [JsonProperty(PropertyName = "serviceEndpointPolicyDefinitions")]
    public IList<ServiceEndpointPolicyDefinition> ServiceEndpointPolicyDefinitions { get; set; }

    /// <summary>
    /// Gets a collection of references to subnets.
    /// </summary>
    [JsonProperty(PropertyName = "subnets")]
    public IList<Subnet> Subnets { get; private set; }

    /// <summary>
    /// Gets the resource GUID property of the service endpoint policy
    /// resource.
    /// </summary>
    [JsonProperty(PropertyName = "resourceGuid")]
    public string ResourceGuid { get; private set; }

    /// <summary>
    /// Gets the provisioning state of the service endpoint policy resource.
    /// </summary>
    [JsonProperty(PropertyName = "provisioningState")]
    public string ProvisioningState { get; private set; }

    /// <summary>
    /// Gets or sets the service alias of the service endpoint policy resource.
    /// </summary>
    [JsonProperty(PropertyName = "serviceAlias")]
    public string ServiceAlias { get; set; }

    /// <summary>
    /// Gets or sets contextual Service Endpoint Policies.
    /// </summary>
    [JsonProperty(PropertyName = "contextualServiceEndpointPolicies")]
    public IList<string> ContextualServiceEndpointPolicies { get; set; }

  }
}
