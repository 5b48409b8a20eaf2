/*
 * Describes the properties of a subnet delegation: the service name being delegated to, plus an
 * actions list and a provisioning state. Actions and ProvisioningState have private setters, so
 * callers fill them only through the constructor, while Json.NET fills them from JSON through
 * their JsonProperty attributes.
 */
using Microsoft.Rest;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class ServiceDelegationPropertiesFormat
  {
    /// <summary>
    /// Initializes a new instance of the ServiceDelegationPropertiesFormat
    /// class.
    /// </summary>
    public ServiceDelegationPropertiesFormat() { }

    /// <summary>
    /// Initializes a new instance of the ServiceDelegationPropertiesFormat
    /// class.
    /// </summary>
    public ServiceDelegationPropertiesFormat(string serviceName = null, IList<string> actions = null, string provisioningState = null)
    {
      this.ServiceName = serviceName;
      // The caller's list reference is stored as given; a null argument leaves Actions null, which
      // is omitted on output when nulls are skipped, whereas an empty list is written as [].
      this.Actions = actions;
      this.ProvisioningState = provisioningState;
    }

    /// <summary>
    /// Gets or sets the name of the service to whom the subnet should be
    /// delegated (e.g. Microsoft.Sql/servers).
    /// </summary>
    [JsonProperty(PropertyName = "serviceName")]
    public string ServiceName { get; set; }

    /// <summary>
    /// Gets the actions returned by the delegation.
    /// </summary>
    [JsonProperty(PropertyName = "actions")]
    public IList<string> Actions { get; private set; }

    /// <summary>
    /// Gets the provisioning state of the service delegation resource.
    /// </summary>
    [JsonProperty(PropertyName = "provisioningState")]
    public string ProvisioningState { get; private set; }

  }
}
