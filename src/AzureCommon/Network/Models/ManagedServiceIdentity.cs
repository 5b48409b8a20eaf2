/*
 * Identity block of a network resource: the identity type plus the principal and tenant ids the
 * service fills in. NetworkInterface and PublicIPAddress take it as the "identity" argument of
 * their positional constructors; callers pass null, so it is written only when set.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// Identity for the resource.
  /// </summary>
  public class ManagedServiceIdentity
  {
    /// <summary>
    /// Initializes a new instance of the ManagedServiceIdentity class.
    /// </summary>
    public ManagedServiceIdentity() { }

    /// <summary>
    /// The principal and tenant ids have private setters, so they come only from this constructor
    /// or from JSON.
    /// </summary>
    public ManagedServiceIdentity(string principalId = null, string tenantId = null, string type = null)
    {
      this.PrincipalId = principalId;
      this.TenantId = tenantId;
      this.Type = type;
    }

    /// <summary>
    /// Gets the principal id of the system assigned identity.
    /// </summary>
    [JsonProperty(PropertyName = "principalId")]
    public string PrincipalId { get; private set; }

    /// <summary>
    /// Gets the tenant id of the system assigned identity.
    /// </summary>
    [JsonProperty(PropertyName = "tenantId")]
    public string TenantId { get; private set; }

    /// <summary>
    /// Gets or sets the type of identity used for the resource, a free string such as
    /// 'SystemAssigned' or 'None'.
    /// </summary>
    [JsonProperty(PropertyName = "type")]
    public string Type { get; set; }
  }
}
