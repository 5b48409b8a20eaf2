/*
 * Holds the properties block of a network interface: the attached VM, security group, IP
 * configurations, DNS settings, MAC address, primary flag, acceleration and forwarding switches,
 * and the values the service reports back. Members the service owns (the VM and private endpoint
 * links, tap and DSCP references, hosted workloads, resource GUID, provisioning state, encryption
 * support) have private setters, so only the constructor or JSON fills them. Every member starts
 * as null, and null members are absent from NetworkInterface.ToJSON output.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Network.Models
{
  public class NetworkInterfacePropertiesFormat
  {
    public NetworkInterfacePropertiesFormat() { }
    /// <summary>
    /// All twenty arguments are optional and default to null, in the REST field order; callers
    /// either pass them all by position or name only primary.
    /// </summary>
    public NetworkInterfacePropertiesFormat(SubResource virtualMachine = null, NetworkSecurityGroup networkSecurityGroup = null, PrivateEndpoint privateEndpoint = null, IList<NetworkInterfaceIPConfiguration> ipConfigurations = null, IList<SubResource> tapConfigurations = null, NetworkInterfaceDnsSettings dnsSettings = null, string macAddress = null, bool? primary = null, bool? enableAcceleratedNetworking = null, bool? enableIPForwarding = null, bool? vnetEncryptionSupported = null, IList<string> hostedWorkloads = null, SubResource dscpConfiguration = null, string resourceGuid = null, string provisioningState = null, string workloadType = null, string nicType = null, SubResource privateLinkService = null, string migrationPhase = null, string auxiliaryMode = null)
    {
      this.VirtualMachine = virtualMachine;
      this.NetworkSecurityGroup = networkSecurityGroup;
      this.PrivateEndpoint = privateEndpoint;
      // The list is stored by reference; later Add calls on it show up here.
      this.IpConfigurations = ipConfigurations;
      this.TapConfigurations = tapConfigurations;
      this.DnsSettings = dnsSettings;
      this.MacAddress = macAddress;
      this.Primary = primary;
      this.EnableAcceleratedNetworking = enableAcceleratedNetworking;
      this.EnableIPForwarding = enableIPForwarding;
      this.VnetEncryptionSupported = vnetEncryptionSupported;
      this.HostedWorkloads = hostedWorkloads;
      this.DscpConfiguration = dscpConfiguration;
      this.ResourceGuid = resourceGuid;
      this.ProvisioningState = provisioningState;
      this.WorkloadType = workloadType;
      this.NicType = nicType;
      this.PrivateLinkService = privateLinkService;
      this.MigrationPhase = migrationPhase;
      this.AuxiliaryMode = auxiliaryMode;
    }

    /// <summary>
    /// Gets the reference to the virtual machine the interface is attached to.
    /// </summary>
    [JsonProperty(PropertyName = "virtualMachine")]
    public SubResource VirtualMachine { get; private set; }

    /// <summary>
    /// Gets or sets the reference to the NetworkSecurityGroup resource.
    /// </summary>
    [JsonProperty(PropertyName = "networkSecurityGroup")]
    public NetworkSecurityGroup NetworkSecurityGroup { get; set; }

    /// <summary>
    /// Gets a reference to the private endpoint to which the network interface is linked.
    /// </summary>
    [JsonProperty(PropertyName = "privateEndpoint")]
    public PrivateEndpoint PrivateEndpoint { get; private set; }

    /// <summary>
    /// Gets or sets a list of IPConfigurations of the network interface.
    /// </summary>
    [JsonProperty(PropertyName = "ipConfigurations")]
    public IList<NetworkInterfaceIPConfiguration> IpConfigurations { get; set; }

    /// <summary>
    /// Gets references to the TapConfigurations of the network interface.
    /// </summary>
    [JsonProperty(PropertyName = "tapConfigurations")]
    public IList<SubResource> TapConfigurations { get; private set; }

    /// <summary>
    /// Gets or sets the DNS settings in network interface.
    /// </summary>
    [JsonProperty(PropertyName = "dnsSettings")]
    public NetworkInterfaceDnsSettings DnsSettings { get; set; }

    /// <summary>
    /// Gets the MAC address of the network interface.
    /// </summary>
    [JsonProperty(PropertyName = "macAddress")]
    public string MacAddress { get; private set; }

    /// <summary>
    /// Gets or sets whether this is a primary network interface on a virtual machine.
    /// </summary>
    [JsonProperty(PropertyName = "primary")]
    public bool? Primary { get; set; }

    /// <summary>
    /// Gets or sets if the network interface is accelerated networking enabled.
    /// </summary>
    [JsonProperty(PropertyName = "enableAcceleratedNetworking")]
    public bool? EnableAcceleratedNetworking { get; set; }

    /// <summary>
    /// Gets or sets indicates whether IP forwarding is enabled on this network interface.
    /// </summary>
    [JsonProperty(PropertyName = "enableIPForwarding")]
    public bool? EnableIPForwarding { get; set; }

    /// <summary>
    /// Gets whether the virtual machine this nic is attached to supports encryption.
    /// </summary>
    [JsonProperty(PropertyName = "vnetEncryptionSupported")]
    public bool? VnetEncryptionSupported { get; private set; }

    /// <summary>
    /// Gets a list of references to linked BareMetal resources.
    /// </summary>
    [JsonProperty(PropertyName = "hostedWorkloads")]
    public IList<string> HostedWorkloads { get; private set; }

    /// <summary>
    /// Gets a reference to the dscp configuration to which the network interface is linked.
    /// </summary>
    [JsonProperty(PropertyName = "dscpConfiguration")]
    public SubResource DscpConfiguration { get; private set; }

    /// <summary>
    /// Gets the resource GUID property of the network interface resource.
    /// </summary>
    [JsonProperty(PropertyName = "resourceGuid")]
    public string ResourceGuid { get; private set; }

    /// <summary>
    /// Gets the provisioning state of the network interface resource.
    /// </summary>
    [JsonProperty(PropertyName = "provisioningState")]
    public string ProvisioningState { get; private set; }

    /// <summary>
    /// Gets or sets workloadType of the NetworkInterface for BareMetal resources.
    /// </summary>
    [JsonProperty(PropertyName = "workloadType")]
    public string WorkloadType { get; set; }

    /// <summary>
    /// Gets or sets type of Network Interface resource, a free string such as 'Standard' or
    /// 'Elastic'.
    /// </summary>
    [JsonProperty(PropertyName = "nicType")]
    public string NicType { get; set; }

    /// <summary>
    /// Gets or sets a reference to the private link service to which the interface is linked.
    /// </summary>
    [JsonProperty(PropertyName = "privateLinkService")]
    public SubResource PrivateLinkService { get; set; }

    /// <summary>
    /// Gets or sets migration phase of Network Interface resource.
    /// </summary>
    [JsonProperty(PropertyName = "migrationPhase")]
    public string MigrationPhase { get; set; }

    /// <summary>
    /// Gets or sets auxiliary mode of Network Interface resource.
    /// </summary>
    [JsonProperty(PropertyName = "auxiliaryMode")]
    public string AuxiliaryMode { get; set; }
  }
}
