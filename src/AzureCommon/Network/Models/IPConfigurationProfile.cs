/*
 * A reference to an IP configuration profile that uses a subnet, held by id through
 * SubResource. Subnets list these in their read-only ipConfigurationProfiles field.
 */
namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// IP configuration profile child resource.
  /// </summary>
  public class IPConfigurationProfile : SubResource
  {
    public IPConfigurationProfile() { }
    /// <summary>
    /// The id is forwarded to the SubResource constructor.
    /// </summary>
    public IPConfigurationProfile(string id = null) : base(id)
    {
    }
  }
}
