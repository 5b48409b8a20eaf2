/*
 * The managed disk of a VM's OS or data disk: the disk id (from SubResource), its storage account
 * type as plain text (for example "Standard_LRS"), an optional disk encryption set and an optional
 * security profile, each under its JSON name.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// The parameters of a managed disk.
    /// </summary>
    public class ManagedDiskParameters : SubResource
    {
        /// <summary>
        /// Initializes a new instance of the ManagedDiskParameters class.
        /// </summary>
        public ManagedDiskParameters()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ManagedDiskParameters class.
        /// </summary>
        public ManagedDiskParameters(string id = null, string storageAccountType = null, DiskEncryptionSetParameters diskEncryptionSet = null, VMDiskSecurityProfile securityProfile = null)
            : base(id)
        {
            StorageAccountType = storageAccountType;
            DiskEncryptionSet = diskEncryptionSet;
            SecurityProfile = securityProfile;
        }

        /// <summary>
        /// Gets or sets the storage account type of the managed disk, such as
        /// 'Standard_LRS' or 'Premium_LRS'.
        /// </summary>
        [JsonProperty(PropertyName = "storageAccountType")]
        public string StorageAccountType { get; set; }

        /// <summary>
        /// Gets or sets the customer managed disk encryption set resource id for
        /// the managed disk.
        /// </summary>
        [JsonProperty(PropertyName = "diskEncryptionSet")]
        public DiskEncryptionSetParameters DiskEncryptionSet { get; set; }

        /// <summary>
        /// Gets or sets the security profile of the managed disk.
        /// </summary>
        [JsonProperty(PropertyName = "securityProfile")]
        public VMDiskSecurityProfile SecurityProfile { get; set; }
    }
}
