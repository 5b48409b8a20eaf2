/*
 * The VM details captured when a restore point was made; only the storage profile, under
 * "storageProfile", is carried.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes the properties of the Virtual Machine for which the restore
    /// point was created.
    /// </summary>
    public class RestorePointSourceMetadata
    {
        /// <summary>
        /// Initializes a new instance of the RestorePointSourceMetadata class.
        /// </summary>
        public RestorePointSourceMetadata()
        {
        }

        /// <summary>
        /// Initializes a new instance of the RestorePointSourceMetadata class.
        /// </summary>
        public RestorePointSourceMetadata(RestorePointSourceVMStorageProfile storageProfile = null)
        {
            StorageProfile = storageProfile;
        }

        /// <summary>
        /// Gets or sets the storage profile.
        /// </summary>
        [JsonProperty(PropertyName = "storageProfile")]
        public RestorePointSourceVMStorageProfile StorageProfile { get; set; }
    }
}
