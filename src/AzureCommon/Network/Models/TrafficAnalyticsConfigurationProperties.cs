/*
 * Holds traffic analytics settings: an on/off flag, the workspace's id, region and resource id,
 * and an interval. Every member is nullable, so an unset value stays distinct from false or zero,
 * and the class performs no checks on any of them.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  /// <summary>
  /// Parameters that define the configuration of traffic analytics.
  /// </summary>
  public class TrafficAnalyticsConfigurationProperties
  {
    /// <summary>
    /// Initializes a new instance of the
    /// TrafficAnalyticsConfigurationProperties class.
    /// </summary>
    public TrafficAnalyticsConfigurationProperties() { }

    /// <summary>
    /// Initializes a new instance of the
    /// TrafficAnalyticsConfigurationProperties class.
    /// </summary>
    public TrafficAnalyticsConfigurationProperties(bool? enabled = null, string workspaceId = null, string workspaceRegion = null, string workspaceResourceId = null, int? trafficAnalyticsInterval = null)
    {
      // Enabled is bool?, so null means not specified; false is a real value and survives
      // serializer settings that drop defaults, since the default of bool? is null.
      this.Enabled = enabled;
      // The workspace id, region and resource id are independent strings; nothing here checks that
      // they name the same workspace.
      this.WorkspaceId = workspaceId;
      this.WorkspaceRegion = workspaceRegion;
      this.WorkspaceResourceId = workspaceResourceId;
      // The interval is an int? taken as given with no range check, so 0 or a negative number is
      // stored unchanged.
      this.TrafficAnalyticsInterval = trafficAnalyticsInterval;
    }

    /// <summary>
    /// Gets or sets a value indicating whether traffic analytics is enabled or
    /// disabled.
    /// </summary>
    [JsonProperty(PropertyName = "enabled")]
    public bool? Enabled { get; set; }

    /// <summary>
    /// Gets or sets the resource guid of the attached workspace.
    /// </summary>
    [JsonProperty(PropertyName = "workspaceId")]
    public string WorkspaceId { get; set; }

    /// <summary>
    /// Gets or sets the location of the attached workspace.
    /// </summary>
    [JsonProperty(PropertyName = "workspaceRegion")]
    public string WorkspaceRegion { get; set; }

    /// <summary>
    /// Gets or sets resource Id of the attached workspace.
    /// </summary>
    [JsonProperty(PropertyName = "workspaceResourceId")]
    public string WorkspaceResourceId { get; set; }

    /// <summary>
    /// Gets or sets the interval in minutes which would decide how frequently
    /// TA service should do flow analytics.
    /// </summary>
    [JsonProperty(PropertyName = "trafficAnalyticsInterval")]
    public int? TrafficAnalyticsInterval { get; set; }
  }
}
