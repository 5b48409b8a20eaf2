/*
 * Stand-in for the Compute and Network management SDK models in the namespaces
 * Microsoft.Azure.Management.Compute.SDKModels and Microsoft.Azure.Management.Network.SDKModels
 * (not served by any registry). They serve only to read VM configurations saved by older versions
 * (AzureVMConfiguration's legacy converters), which hold these models serialized with their SDK
 * JSON names: resource properties sit under literal "properties.x" keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.Azure.Management.Compute.SDKModels
{
    /// <summary>
    /// The SDK's AvailabilitySet carries the JsonTransformation attribute, so a
    /// TransformationJsonConverter nests its "properties.x" names under one "properties" object.
    /// This class has no such attribute and does not derive from the SDK's Resource type.
    /// Newtonsoft.Json therefore reads and writes these dotted names as literal top-level keys,
    /// even where that converter is registered.
    /// </summary>
    public class AvailabilitySet
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("tags")]
        public IDictionary<string, string> Tags { get; set; }

        [JsonProperty("sku")]
        public Sku Sku { get; set; }

        [JsonProperty("properties.platformUpdateDomainCount")]
        public int? PlatformUpdateDomainCount { get; set; }

        [JsonProperty("properties.platformFaultDomainCount")]
        public int? PlatformFaultDomainCount { get; set; }

        [JsonProperty("properties.virtualMachines")]
        public IList<SubResource> VirtualMachines { get; set; }

        [JsonProperty("properties.proximityPlacementGroup")]
        public SubResource ProximityPlacementGroup { get; set; }
    }

    public class Sku
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("tier")]
        public string Tier { get; set; }

        [JsonProperty("capacity")]
        public long? Capacity { get; set; }
    }

    public class SubResource
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }
}

namespace Microsoft.Azure.Management.Network.SDKModels
{
    /// <summary>
    /// Unlike the SDK's NetworkInterface, this class has no JsonTransformation attribute. Its
    /// dotted names, and those of the IP configurations and public addresses it holds, stay literal
    /// keys.
    /// </summary>
    public class NetworkInterface
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("tags")]
        public IDictionary<string, string> Tags { get; set; }

        [JsonProperty("properties.virtualMachine")]
        public SubResource VirtualMachine { get; set; }

        [JsonProperty("properties.networkSecurityGroup")]
        public SubResource NetworkSecurityGroup { get; set; }

        [JsonProperty("properties.ipConfigurations")]
        public IList<NetworkInterfaceIPConfiguration> IpConfigurations { get; set; }

        [JsonProperty("properties.dnsSettings")]
        public NetworkInterfaceDnsSettings DnsSettings { get; set; }

        [JsonProperty("properties.macAddress")]
        public string MacAddress { get; set; }

        [JsonProperty("properties.primary")]
        public bool? Primary { get; set; }

        [JsonProperty("properties.enableAcceleratedNetworking")]
        public bool? EnableAcceleratedNetworking { get; set; }

        [JsonProperty("properties.enableIPForwarding")]
        public bool? EnableIPForwarding { get; set; }

        [JsonProperty("properties.hostedWorkloads")]
        public IList<string> HostedWorkloads { get; set; }

        [JsonProperty("properties.resourceGuid")]
        public string ResourceGuid { get; set; }

        [JsonProperty("properties.provisioningState")]
        public string ProvisioningState { get; set; }

        [JsonProperty("properties.nicType")]
        public string NicType { get; set; }
    }

    public class NetworkInterfaceIPConfiguration
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("properties.primary")]
        public bool? Primary { get; set; }

        [JsonProperty("properties.privateIPAddress")]
        public string PrivateIPAddress { get; set; }

        [JsonProperty("properties.privateIPAddressVersion")]
        public string PrivateIPAddressVersion { get; set; }

        [JsonProperty("properties.privateIPAllocationMethod")]
        public string PrivateIPAllocationMethod { get; set; }

        [JsonProperty("properties.publicIPAddress")]
        public PublicIPAddress PublicIPAddress { get; set; }

        [JsonProperty("properties.subnet")]
        public SubResource Subnet { get; set; }

        [JsonProperty("properties.applicationSecurityGroups")]
        public IList<SubResource> ApplicationSecurityGroups { get; set; }

        [JsonProperty("properties.provisioningState")]
        public string ProvisioningState { get; set; }
    }

    public class PublicIPAddress
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("sku")]
        public PublicIPAddressSku Sku { get; set; }

        [JsonProperty("properties.ipAddress")]
        public string IpAddress { get; set; }

        [JsonProperty("properties.idleTimeoutInMinutes")]
        public int? IdleTimeoutInMinutes { get; set; }

        [JsonProperty("properties.deleteOption")]
        public string DeleteOption { get; set; }

        [JsonProperty("properties.provisioningState")]
        public string ProvisioningState { get; set; }
    }

    public class PublicIPAddressSku
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("tier")]
        public string Tier { get; set; }
    }

    public class NetworkInterfaceDnsSettings
    {
        [JsonProperty("dnsServers")]
        public IList<string> DnsServers { get; set; }

        [JsonProperty("appliedDnsServers")]
        public IList<string> AppliedDnsServers { get; set; }

        [JsonProperty("internalDomainNameSuffix")]
        public string InternalDomainNameSuffix { get; set; }
    }

    public class SubResource
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
