/*
 * Describes one data disk of an image. The shared disk fields come from ImageDisk, and it adds the
 * logical unit number under "lun". Its own Validate is empty.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes a data disk.
    /// </summary>
    public class ImageDataDisk : ImageDisk
    {
        /// <summary>
        /// Initializes a new instance of the ImageDataDisk class.
        /// </summary>
        public ImageDataDisk()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ImageDataDisk class.
        /// </summary>
        public ImageDataDisk(int lun, SubResource snapshot = null, SubResource managedDisk = null, string blobUri = null, CachingTypes? caching = default(CachingTypes?), int? diskSizeGB = default(int?), string storageAccountType = null, DiskEncryptionSetParameters diskEncryptionSet = null)
            : base(snapshot, managedDisk, blobUri, caching, diskSizeGB, storageAccountType, diskEncryptionSet)
        {
            // lun is the one required argument and a plain int, so it is always serialized; an
            // instance from the parameterless constructor writes 0. Its uniqueness across the
            // disks of an image is not checked here. The other arguments pass to ImageDisk in
            // their declared order.
            Lun = lun;
        }

        /// <summary>
        /// Gets or sets specifies the logical unit number of the data disk. This
        /// value is used to identify data disks within the VM and therefore must be
        /// unique for each data disk attached to a VM.
        /// </summary>
        [JsonProperty(PropertyName = "lun")]
        public int Lun { get; set; }

        /// <summary>
        /// Validate the object.
        /// </summary>
        /// <exception cref="ValidationException">
        /// Thrown if validation fails
        /// </exception>
        public virtual void Validate()
        {
        }
    }
}
