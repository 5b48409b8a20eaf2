/*
 * Holds the properties block of a service association link: the linked resource type, the link, a
 * provisioning state, a delete flag and a list of locations. Every member is nullable and starts
 * as null, so an instance built with the parameterless constructor carries only the fields
 * assigned later.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class ServiceAssociationLinkPropertiesFormat
  {
    /// <summary>
    /// Initializes a new instance of the ServiceAssociationLinkPropertiesFormat
    /// class.
    /// </summary>
    public ServiceAssociationLinkPropertiesFormat() { }

    /// <summary>
    /// Initializes a new instance of the ServiceAssociationLinkPropertiesFormat
    /// class.
    /// </summary>
    public ServiceAssociationLinkPropertiesFormat(string linkedResourceType = null, string link = null, string provisioningState = null, bool? allowDelete = null, IList<string> locations = null)
    {
      // Besides deserialization, this constructor is the only code path that can set
      // ProvisioningState, whose setter is private.
      this.LinkedResourceType = linkedResourceType;
      this.Link = link;
      this.ProvisioningState = provisioningState;
      // AllowDelete is a nullable bool, so null and false stay distinct; false is kept even under
      // serializer settings that skip default values, because the default of bool? is null.
      this.AllowDelete = allowDelete;
      this.Locations = locations;
    }

    /// <summary>
    /// Gets or sets the resource type of the linked resource.
    /// </summary>
    [JsonProperty(PropertyName = "linkedResourceType")]
    public string LinkedResourceType { get; set; }

    /// <summary>
    /// Gets or sets the link to the external resource.
    /// </summary>
    [JsonProperty(PropertyName = "link")]
    public string Link { get; set; }

    /// <summary>
    /// Gets the provisioning state of the service association link resource.
    /// </summary>
    [JsonProperty(PropertyName = "provisioningState")]
    public string ProvisioningState { get; private set; }

    /// <summary>
    /// Gets or sets a value indicating whether the resource can be deleted.
    /// </summary>
    [JsonProperty(PropertyName = "allowDelete")]
    public bool? AllowDelete { get; set; }

    /// <summary>
    /// Gets or sets the supported locations for the service association links.
    /// </summary>
    [JsonProperty(PropertyName = "locations")]
    public IList<string> Locations { get; set; }
  }
}
