/*
 * One tunnel interface of a gateway load balancer backend pool: its port, identifier, protocol
 * and type. Backend pool properties carry a list of these under "tunnelInterfaces".
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class GatewayLoadBalancerTunnelInterface
  {
    public GatewayLoadBalancerTunnelInterface() { }
    public GatewayLoadBalancerTunnelInterface(int? port = null, int? identifier = null, string protocol = null, string type = null)
    {
      this.Port = port;
      this.Identifier = identifier;
      this.Protocol = protocol;
      this.Type = type;
    }

    /// <summary>
    /// Gets or sets port of gateway load balancer tunnel interface.
    /// </summary>
    [JsonProperty(PropertyName = "port")]
    public int? Port { get; set; }

    /// <summary>
    /// Gets or sets identifier of gateway load balancer tunnel interface.
    /// </summary>
    [JsonProperty(PropertyName = "identifier")]
    public int? Identifier { get; set; }

    /// <summary>
    /// Gets or sets protocol of gateway load balancer tunnel interface, such as 'None', 'Native'
    /// or 'VXLAN'.
    /// </summary>
    [JsonProperty(PropertyName = "protocol")]
    public string Protocol { get; set; }

    /// <summary>
    /// Gets or sets traffic type of gateway load balancer tunnel interface, such as 'None',
    /// 'Internal' or 'External'.
    /// </summary>
    [JsonProperty(PropertyName = "type")]
    public string Type { get; set; }
  }
}
