/*
 * The instance view of the VM agent: its statuses, of which the first tells whether the agent is
 * ready.
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class VirtualMachineAgentInstanceView
    {
        [JsonProperty(PropertyName = "statuses")]
        public List<InstanceViewStatus> Statuses { get; set; }
    }
}
