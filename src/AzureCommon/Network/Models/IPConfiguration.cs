/*
 * A reference to an IP configuration, held by id through SubResource. Subnets list the
 * configurations that use them with it, and a public IP address names the configuration it is
 * attached to, whose Id tells whether the address is in use.
 */
namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// IP configuration.
  /// </summary>
  public class IPConfiguration : SubResource
  {
    public IPConfiguration() { }
    /// <summary>
    /// The id is forwarded to the SubResource constructor.
    /// </summary>
    public IPConfiguration(string id = null) : base(id)
    {
    }
  }
}
