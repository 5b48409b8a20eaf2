/*
 * The instance view of a virtual machine, present when the VM is read with $expand=instanceView:
 * the VM statuses (provisioning and power state), the hypervisor generation, the per-disk statuses
 * and the VM agent statuses.
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class InstanceView
    {
        /// <summary>
        /// "V1" or "V2".
        /// </summary>
        [JsonProperty(PropertyName = "hyperVGeneration")]
        public string HyperVGeneration { get; set; }

        [JsonProperty(PropertyName = "vmAgent")]
        public VirtualMachineAgentInstanceView VmAgent { get; set; }

        [JsonProperty(PropertyName = "disks")]
        public List<Disk> Disks { get; set; }

        [JsonProperty(PropertyName = "statuses")]
        public List<InstanceViewStatus> Statuses { get; set; }
    }
}
