/*
 * Models the properties block of a virtual machine as exchanged with the management REST
 * interface, grouping hardware, storage, OS, network, security and placement settings. Json.NET
 * fills it when a machine is parsed and writes it back inside a machine body. ToJSON leaves out
 * every null, false or zero member, so only values actually set reach a request. IsManaged is
 * computed from the storage profile and is never serialized.
 */
using Newtonsoft.Json;
using System;
using AzureSDKWrapper.AzureCommon.Compute.Models;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class Properties
    {
        [JsonProperty(PropertyName = "hardwareProfile")]
        public HardwareProfile HardwareProfile { get; set; }

        [JsonProperty(PropertyName = "storageProfile")]
        public StorageProfile StorageProfile { get; set; }

        [JsonProperty(PropertyName = "additionalCapabilities")]
        public AdditionalCapabilities AdditionalCapabilities { get; set; }

        [JsonProperty(PropertyName = "osProfile")]
        public OsProfile OsProfile { get; set; }

        [JsonProperty(PropertyName = "networkProfile")]
        public NetworkProfile NetworkProfile { get; set; }

        [JsonProperty(PropertyName = "securityProfile")]
        public SecurityProfile SecurityProfile { get; set; }

        [JsonProperty(PropertyName = "diagnosticsProfile")]
        public DiagnosticsProfile DiagnosticsProfile { get; set; }

        [JsonProperty(PropertyName = "availabilitySet")]
        public SubResource AvailabilitySet { get; set; }

        [JsonProperty(PropertyName = "virtualMachineScaleSet")]
        public SubResource VirtualMachineScaleSet { get; set; }

        [JsonProperty(PropertyName = "proximityPlacementGroup")]
        public SubResource ProximityPlacementGroup { get; set; }

        [JsonProperty(PropertyName = "priority")]
        public string Priority { get; set; }

        [JsonProperty(PropertyName = "evictionPolicy")]
        public string EvictionPolicy { get; set; }

        [JsonProperty(PropertyName = "host")]
        public SubResource Host { get; set; }

        [JsonProperty(PropertyName = "hostGroup")]
        public SubResource HostGroup { get; set; }

        /// <summary>
        /// Callers can't set this, but Json.NET still fills the private setter during parsing
        /// because the property carries JsonProperty; on an object built in code it stays null and
        /// so is left out of the body.
        /// </summary>
        [JsonProperty(PropertyName = "provisioningState")]
        public string ProvisioningState { get; private set; }

        [JsonProperty(PropertyName = "instanceView")]
        public InstanceView InstanceView { get; private set; }

        [JsonProperty(PropertyName = "licenseType")]
        public string LicenseType { get; set; }

        [JsonProperty(PropertyName = "vmId")]
        public string VmId { get; set; }

        [JsonProperty(PropertyName = "extensionsTimeBudget")]
        public string ExtensionsTimeBudget { get; set; }

        /// <summary>
        /// Nullable, so an unset fault domain is null and omitted by ToJSON, while an explicit 0
        /// still differs from the type's default and is written.
        /// </summary>
        [JsonProperty(PropertyName = "platformFaultDomain")]
        public int? PlatformFaultDomain { get; set; }

        [JsonProperty(PropertyName = "userData")]
        public string UserData { get; set; }

        [JsonProperty(PropertyName = "timeCreated")]
        public DateTime? TimeCreated { get; private set; }

        [JsonIgnore]
        public bool IsManaged
        {
            // True only when StorageProfile, its OsDisk and that disk's ManagedDisk are all
            // present; a missing link anywhere in the chain yields false rather than an exception.
            get { return StorageProfile?.OsDisk?.ManagedDisk != null; }

        }

        /// <summary>
        /// Serializes with DefaultValueHandling.Ignore, so nulls, false flags and zero numbers are
        /// omitted; for example, a VmId and an AdditionalCapabilities both left null produce no
        /// keys at all.
        /// </summary>
        public string ToJSON()
        {
            return JsonConvert.SerializeObject(this, settings: new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
        }
    }
}
