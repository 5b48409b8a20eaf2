/*
 * The OS disk captured in a restore point: the source managed disk and the disk restore point made
 * from it.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes an Operating System disk.
    /// </summary>
    public class RestorePointSourceVMOSDisk
    {
        /// <summary>
        /// Initializes a new instance of the RestorePointSourceVMOSDisk class.
        /// </summary>
        public RestorePointSourceVMOSDisk()
        {
        }

        /// <summary>
        /// Initializes a new instance of the RestorePointSourceVMOSDisk class.
        /// </summary>
        public RestorePointSourceVMOSDisk(ManagedDiskParameters managedDisk = null, ApiEntityReference diskRestorePoint = null)
        {
            ManagedDisk = managedDisk;
            DiskRestorePoint = diskRestorePoint;
        }

        /// <summary>
        /// Gets or sets the managed disk details
        /// </summary>
        [JsonProperty(PropertyName = "managedDisk")]
        public ManagedDiskParameters ManagedDisk { get; set; }

        /// <summary>
        /// Gets or sets the disk restore point Id.
        /// </summary>
        [JsonProperty(PropertyName = "diskRestorePoint")]
        public ApiEntityReference DiskRestorePoint { get; set; }
    }
}
