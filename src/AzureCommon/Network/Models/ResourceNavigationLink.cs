/*
 * A reference to a resource navigation link, held by id through SubResource. Subnets list
 * these in their read-only resourceNavigationLinks field, one per service injected into them.
 */
namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// ResourceNavigationLink resource.
  /// </summary>
  public class ResourceNavigationLink : SubResource
  {
    public ResourceNavigationLink() { }
    /// <summary>
    /// The id is forwarded to the SubResource constructor.
    /// </summary>
    public ResourceNavigationLink(string id = null) : base(id)
    {
    }
  }
}
