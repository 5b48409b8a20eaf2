/*
 * Wraps a traffic analytics configuration under the JSON key
 * networkWatcherFlowAnalyticsConfiguration, adding one level of nesting and no logic of its own.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// Parameters that define the configuration of traffic analytics.
  /// </summary>
  public class TrafficAnalyticsProperties
  {
    /// <summary>
    /// Initializes a new instance of the TrafficAnalyticsProperties class.
    /// </summary>
    public TrafficAnalyticsProperties() { }

    /// <summary>
    /// Initializes a new instance of the TrafficAnalyticsProperties class.
    /// </summary>
    public TrafficAnalyticsProperties(TrafficAnalyticsConfigurationProperties networkWatcherFlowAnalyticsConfiguration = null)
    {
      // A null argument leaves the wrapper empty, so it serializes as {} when null values are
      // ignored.
      this.NetworkWatcherFlowAnalyticsConfiguration = networkWatcherFlowAnalyticsConfiguration;
    }

    /// <summary>
    /// Gets or sets parameters that define the configuration of traffic
    /// analytics.
    /// </summary>
    [JsonProperty(PropertyName = "networkWatcherFlowAnalyticsConfiguration")]
    public TrafficAnalyticsConfigurationProperties NetworkWatcherFlowAnalyticsConfiguration { get; set; }
  }
}
