/*
 * The storage profile captured in a restore point: the OS disk and the data disks.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes the storage profile.
    /// </summary>
    public class RestorePointSourceVMStorageProfile
    {
        /// <summary>
        /// Initializes a new instance of the RestorePointSourceVMStorageProfile
        /// class.
        /// </summary>
        public RestorePointSourceVMStorageProfile()
        {
        }

        /// <summary>
        /// Initializes a new instance of the RestorePointSourceVMStorageProfile
        /// class.
        /// </summary>
        public RestorePointSourceVMStorageProfile(RestorePointSourceVMOSDisk osDisk = null, IList<RestorePointSourceVMDataDisk> dataDisks = null)
        {
            OsDisk = osDisk;
            DataDisks = dataDisks;
        }

        /// <summary>
        /// Gets or sets the OS disk of the VM captured at the time of the
        /// restore point creation.
        /// </summary>
        [JsonProperty(PropertyName = "osDisk")]
        public RestorePointSourceVMOSDisk OsDisk { get; set; }

        /// <summary>
        /// Gets or sets the data disks of the VM captured at the time of the
        /// restore point creation.
        /// </summary>
        [JsonProperty(PropertyName = "dataDisks")]
        public IList<RestorePointSourceVMDataDisk> DataDisks { get; set; }
    }
}
