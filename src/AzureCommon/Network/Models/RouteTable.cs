/*
 * A route table, carried as the resource fields of the Resource base. A subnet holds the
 * table associated with it, and the table's id is what a subnet sent back to the service carries.
 */
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// Route table resource.
  /// </summary>
  public class RouteTable : Resource
  {
    public RouteTable() { }
    /// <summary>
    /// All arguments are optional and go to the Resource base constructor.
    /// </summary>
    public RouteTable(string id = null, string name = null, string type = null, string location = null, IDictionary<string, string> tags = null) : base(id, name, type, location, tags)
    {
    }
  }
}
