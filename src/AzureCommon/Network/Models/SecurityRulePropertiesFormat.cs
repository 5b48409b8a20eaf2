/*
 * Holds the properties block of a network security rule: protocol, source and destination
 * ports, prefixes and application security groups, access, priority and direction. The single
 * and list forms of each port range and prefix are stored independently, as the service returns
 * them. Only ProvisioningState has a private setter.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class SecurityRulePropertiesFormat
  {
    public SecurityRulePropertiesFormat() { }
    /// <summary>
    /// All arguments are optional and default to null, in the REST field order.
    /// </summary>
    public SecurityRulePropertiesFormat(string description = null, string protocol = null, string sourcePortRange = null, string destinationPortRange = null, string sourceAddressPrefix = null, IList<string> sourceAddressPrefixes = null, IList<ApplicationSecurityGroup> sourceApplicationSecurityGroups = null, string destinationAddressPrefix = null, IList<string> destinationAddressPrefixes = null, IList<ApplicationSecurityGroup> destinationApplicationSecurityGroups = null, IList<string> sourcePortRanges = null, IList<string> destinationPortRanges = null, string access = null, int? priority = null, string direction = null, string provisioningState = null)
    {
      this.Description = description;
      this.Protocol = protocol;
      this.SourcePortRange = sourcePortRange;
      this.DestinationPortRange = destinationPortRange;
      this.SourceAddressPrefix = sourceAddressPrefix;
      this.SourceAddressPrefixes = sourceAddressPrefixes;
      this.SourceApplicationSecurityGroups = sourceApplicationSecurityGroups;
      this.DestinationAddressPrefix = destinationAddressPrefix;
      this.DestinationAddressPrefixes = destinationAddressPrefixes;
      this.DestinationApplicationSecurityGroups = destinationApplicationSecurityGroups;
      this.SourcePortRanges = sourcePortRanges;
      this.DestinationPortRanges = destinationPortRanges;
      this.Access = access;
      this.Priority = priority;
      this.Direction = direction;
      this.ProvisioningState = provisioningState;
    }

    /// <summary>
    /// Gets or sets a description for this rule.
    /// </summary>
    [JsonProperty(PropertyName = "description")]
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets network protocol this rule applies to, such as 'Tcp', 'Udp' or '*'.
    /// </summary>
    [JsonProperty(PropertyName = "protocol")]
    public string Protocol { get; set; }

    /// <summary>
    /// Gets or sets the source port or range.
    /// </summary>
    [JsonProperty(PropertyName = "sourcePortRange")]
    public string SourcePortRange { get; set; }

    /// <summary>
    /// Gets or sets the destination port or range.
    /// </summary>
    [JsonProperty(PropertyName = "destinationPortRange")]
    public string DestinationPortRange { get; set; }

    /// <summary>
    /// Gets or sets the CIDR or source IP range.
    /// </summary>
    [JsonProperty(PropertyName = "sourceAddressPrefix")]
    public string SourceAddressPrefix { get; set; }

    /// <summary>
    /// Gets or sets the CIDR or source IP ranges.
    /// </summary>
    [JsonProperty(PropertyName = "sourceAddressPrefixes")]
    public IList<string> SourceAddressPrefixes { get; set; }

    /// <summary>
    /// Gets or sets the application security group specified as source.
    /// </summary>
    [JsonProperty(PropertyName = "sourceApplicationSecurityGroups")]
    public IList<ApplicationSecurityGroup> SourceApplicationSecurityGroups { get; set; }

    /// <summary>
    /// Gets or sets the destination address prefix.
    /// </summary>
    [JsonProperty(PropertyName = "destinationAddressPrefix")]
    public string DestinationAddressPrefix { get; set; }

    /// <summary>
    /// Gets or sets the destination address prefixes.
    /// </summary>
    [JsonProperty(PropertyName = "destinationAddressPrefixes")]
    public IList<string> DestinationAddressPrefixes { get; set; }

    /// <summary>
    /// Gets or sets the application security group specified as destination.
    /// </summary>
    [JsonProperty(PropertyName = "destinationApplicationSecurityGroups")]
    public IList<ApplicationSecurityGroup> DestinationApplicationSecurityGroups { get; set; }

    /// <summary>
    /// Gets or sets the source port ranges.
    /// </summary>
    [JsonProperty(PropertyName = "sourcePortRanges")]
    public IList<string> SourcePortRanges { get; set; }

    /// <summary>
    /// Gets or sets the destination port ranges.
    /// </summary>
    [JsonProperty(PropertyName = "destinationPortRanges")]
    public IList<string> DestinationPortRanges { get; set; }

    /// <summary>
    /// Gets or sets whether network traffic is allowed or denied, 'Allow' or 'Deny'.
    /// </summary>
    [JsonProperty(PropertyName = "access")]
    public string Access { get; set; }

    /// <summary>
    /// Gets or sets the priority of the rule, unique within the collection.
    /// </summary>
    [JsonProperty(PropertyName = "priority")]
    public int? Priority { get; set; }

    /// <summary>
    /// Gets or sets the direction of the rule, 'Inbound' or 'Outbound'.
    /// </summary>
    [JsonProperty(PropertyName = "direction")]
    public string Direction { get; set; }

    /// <summary>
    /// Gets the provisioning state of the security rule resource.
    /// </summary>
    [JsonProperty(PropertyName = "provisioningState")]
    public string ProvisioningState { get; private set; }
  }
}
