/*
 * The fields every disk of an image shares: the source snapshot or managed disk, the blob URI, the
 * caching mode, the size in GB, the storage account type and an optional disk encryption set,
 * each under its JSON name. ImageOSDisk and ImageDataDisk derive from it.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes a image disk.
    /// </summary>
    public class ImageDisk
    {
        /// <summary>
        /// Initializes a new instance of the ImageDisk class.
        /// </summary>
        public ImageDisk()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ImageDisk class.
        /// </summary>
        public ImageDisk(SubResource snapshot = null, SubResource managedDisk = null, string blobUri = null, CachingTypes? caching = default(CachingTypes?), int? diskSizeGB = default(int?), string storageAccountType = null, DiskEncryptionSetParameters diskEncryptionSet = null)
        {
            Snapshot = snapshot;
            ManagedDisk = managedDisk;
            BlobUri = blobUri;
            Caching = caching;
            DiskSizeGB = diskSizeGB;
            StorageAccountType = storageAccountType;
            DiskEncryptionSet = diskEncryptionSet;
        }

        /// <summary>
        /// Gets or sets the snapshot.
        /// </summary>
        [JsonProperty(PropertyName = "snapshot")]
        public SubResource Snapshot { get; set; }

        /// <summary>
        /// Gets or sets the managedDisk.
        /// </summary>
        [JsonProperty(PropertyName = "managedDisk")]
        public SubResource ManagedDisk { get; set; }

        /// <summary>
        /// Gets or sets the Virtual Hard Disk.
        /// </summary>
        [JsonProperty(PropertyName = "blobUri")]
        public string BlobUri { get; set; }

        /// <summary>
        /// Gets or sets specifies the caching requirements. Possible values
        /// include: 'None', 'ReadOnly', 'ReadWrite'
        /// </summary>
        [JsonProperty(PropertyName = "caching")]
        public CachingTypes? Caching { get; set; }

        /// <summary>
        /// Gets or sets specifies the size of empty data disks in gigabytes.
        /// </summary>
        [JsonProperty(PropertyName = "diskSizeGB")]
        public int? DiskSizeGB { get; set; }

        /// <summary>
        /// Gets or sets specifies the storage account type for the managed disk.
        /// </summary>
        [JsonProperty(PropertyName = "storageAccountType")]
        public string StorageAccountType { get; set; }

        /// <summary>
        /// Gets or sets specifies the customer managed disk encryption set
        /// resource id for the managed image disk.
        /// </summary>
        [JsonProperty(PropertyName = "diskEncryptionSet")]
        public DiskEncryptionSetParameters DiskEncryptionSet { get; set; }
    }
}
