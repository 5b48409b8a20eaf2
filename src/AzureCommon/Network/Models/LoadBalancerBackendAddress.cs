/*
 * One backend address of a load balancer backend pool, named under "name". Backend pool
 * properties carry a list of these under "loadBalancerBackendAddresses".
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class LoadBalancerBackendAddress
  {
    public LoadBalancerBackendAddress() { }
    public LoadBalancerBackendAddress(string name = null)
    {
      this.Name = name;
    }

    /// <summary>
    /// Gets or sets name of the backend address.
    /// </summary>
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }
  }
}
