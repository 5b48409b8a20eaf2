/*
 * The OS disk of a virtual machine: OS type, name, caching and create option as plain text, the
 * size in GB, the VHD of an unmanaged disk or the parameters of a managed disk, and the disk
 * encryption settings, each under its JSON name.
 */
using AzureSDKWrapper.AzureCommon.Compute.Models;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.VirtualMachines
{
    public class OsDisk
    {
        /// <summary>
        /// "Windows" or "Linux".
        /// </summary>
        [JsonProperty(PropertyName = "osType")]
        public string OsType { get; set; }

        [JsonProperty(PropertyName = "encryptionSettings")]
        public DiskEncryptionSettings EncryptionSettings { get; set; }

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
    }
}
