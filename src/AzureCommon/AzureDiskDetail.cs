/*
 * One disk of a saved VM configuration ("diskDetails"): either the managed disk resource as
 * Azure returned it, or the description of an unmanaged (blob) disk. The name and the ADE
 * encryption settings are read from whichever of the two is set.
 */
using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// A disk of a VM configuration.
    /// </summary>
    public class AzureDiskDetail
    {
        [JsonProperty("isOsDisk")]
        public bool IsOsDisk { get; set; }

        /// <summary>
        /// The managed disk resource; null for an unmanaged disk.
        /// </summary>
        [JsonProperty("managedDisk", NullValueHandling = NullValueHandling.Ignore)]
        public ManagedDisk ManagedDisk { get; set; }

        /// <summary>
        /// The unmanaged disk; null for a managed disk.
        /// </summary>
        [JsonProperty("unmanagedDisk", NullValueHandling = NullValueHandling.Ignore)]
        public AzureUnmanagedDisk UnmanagedDisk { get; set; }

        [JsonIgnore]
        public bool IsManagedDisk
        {
            get { return ManagedDisk != null; }
        }

        /// <summary>
        /// The managed disk name, or the lookup name of the unmanaged disk.
        /// </summary>
        [JsonIgnore]
        public string DiskName
        {
            get { return ManagedDisk?.Name ?? UnmanagedDisk?.LookupName; }
        }

        /// <summary>
        /// ADE settings of the managed or unmanaged disk.
        /// </summary>
        [JsonIgnore]
        public EncryptionSettingsCollection EncryptionSettingsCollection
        {
            get
            {
                return IsManagedDisk ? ManagedDisk.Properties?.EncryptionSettingsCollection : UnmanagedDisk?.EncryptionSettingsCollection;
            }
        }

        /// <summary>
        /// Builds a disk detail from a disk of a legacy configuration. Encryption settings are not
        /// carried; the caller adds them afterwards.
        /// </summary>
        public static AzureDiskDetail FromSDiskInfoLib(SDiskInfoLib diskInfo)
        {
            AzureDiskDetail diskDetail = new AzureDiskDetail { IsOsDisk = diskInfo.isOSDisk };

            if (diskInfo.isManagedDisk)
            {
                diskDetail.ManagedDisk = new ManagedDisk
                {
                    Id = diskInfo.strManagedDiskID,
                    Name = diskInfo.strName,
                    Sku = new DiskSku { Name = diskInfo.strStorageAccountType },
                    Properties = new Properties { DiskSizeGB = (int)diskInfo.diskSizeInGB },
                };
            }
            else
            {
                diskDetail.UnmanagedDisk = new AzureUnmanagedDisk
                {
                    IsOsDisk = diskInfo.isOSDisk,
                    Uri = diskInfo.strMediaLink,
                    LookupName = string.IsNullOrEmpty(diskInfo.strDiskLabel) ? diskInfo.strName : diskInfo.strDiskLabel,
                    DiskSizeGB = (int)diskInfo.diskSizeInGB,
                    StorageAccountType = diskInfo.strStorageAccountType,
                };
            }

            return diskDetail;
        }
    }
}
