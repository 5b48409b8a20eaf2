/*
 * A private endpoint, carried as the resource fields of the Resource base. Subnets list the
 * endpoints in them, and a network interface names the endpoint it is linked to; both fields are
 * read-only.
 */
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// Private endpoint resource.
  /// </summary>
  public class PrivateEndpoint : Resource
  {
    public PrivateEndpoint() { }
    /// <summary>
    /// All arguments are optional and go to the Resource base constructor.
    /// </summary>
    public PrivateEndpoint(string id = null, string name = null, string type = null, string location = null, IDictionary<string, string> tags = null) : base(id, name, type, location, tags)
    {
    }
  }
}
