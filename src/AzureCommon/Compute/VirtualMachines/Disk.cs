/*
 * The instance view of one VM disk: the disk name and its statuses (for example the encryption
 * state).
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class Disk
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "statuses")]
        public List<InstanceViewStatus> Statuses { get; set; }
    }
}
