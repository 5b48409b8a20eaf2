/*
 * One data disk of a virtual machine: the logical unit number, name, caching and create option as
 * plain text, the size in GB, the VHD of an unmanaged disk or the parameters of a managed disk,
 * and the flag that marks the disk for detaching, each under its JSON name.
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class DataDisk
    {
        [JsonProperty(PropertyName = "lun")]
        public int? Lun { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Set for an unmanaged disk only; a managed disk has ManagedDisk instead.
        /// </summary>
        [JsonProperty(PropertyName = "vhd")]
        public VirtualHardDisk Vhd { get; set; }

        /// <summary>
        /// "None", "ReadOnly" or "ReadWrite".
        /// </summary>
        [JsonProperty(PropertyName = "caching")]
        public string Caching { get; set; }

        /// <summary>
        /// For example "FromImage", "Attach" or "Empty".
        /// </summary>
        [JsonProperty(PropertyName = "createOption")]
        public string CreateOption { get; set; }

        [JsonProperty(PropertyName = "diskSizeGB")]
        public int? DiskSizeGB { get; set; }

        [JsonProperty(PropertyName = "managedDisk")]
        public ManagedDiskParameters ManagedDisk { get; set; }

        [JsonProperty(PropertyName = "toBeDetached")]
        public bool? ToBeDetached { get; set; }
    }
}
