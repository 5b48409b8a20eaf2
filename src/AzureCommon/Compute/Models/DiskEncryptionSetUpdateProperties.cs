/*
 * Holds the fields of a disk encryption set that an update can change: the encryption type, the
 * active key, the automatic key rotation flag and a federated client id, mapped to camel-case JSON
 * names. Unlike EncryptionSetProperties, it has none of the read-only state such as previous keys,
 * provisioning state or the last rotation time. Only values a caller may send appear here.
 * Validate checks only the active key.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// disk encryption set resource update properties.
    /// </summary>
    public class DiskEncryptionSetUpdateProperties
    {
        /// <summary>
        /// Initializes a new instance of the DiskEncryptionSetUpdateProperties
        /// class.
        /// </summary>
        public DiskEncryptionSetUpdateProperties()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DiskEncryptionSetUpdateProperties
        /// class.
        /// </summary>
        /// <param name="encryptionType">The type of key used to encrypt the data of
        /// the disk. Possible values include: 'EncryptionAtRestWithCustomerKey',
        /// 'EncryptionAtRestWithPlatformAndCustomerKeys', 'ConfidentialVmEncryptedWithCustomerKey'</param>
        /// <param name="activeKey">Key Vault Key Url to be used for server side
        /// encryption of Managed Disks and Snapshots.</param>
        public DiskEncryptionSetUpdateProperties(string encryptionType = null, KeyForDiskEncryptionSet activeKey = null, bool? rotationToLatestKeyVersionEnabled = default(bool?), string federatedClientId = null)
        {
            // EncryptionType is a plain string, not an enum, so any text is stored and sent as
            // given; the values listed in the notes are not checked here.
            EncryptionType = encryptionType;
            ActiveKey = activeKey;
            // The rotation flag is nullable, so null and false are different values. With default
            // serializer settings, null is written as a JSON null and false as false.
            RotationToLatestKeyVersionEnabled = rotationToLatestKeyVersionEnabled;
            // FederatedClientId is stored without checks. The text None, which the notes say
            // clears the property, is passed through like any other string.
            FederatedClientId = federatedClientId;
        }

        /// <summary>
        /// Gets or sets the type of key used to encrypt the data of the disk.
        /// Possible values include: 'EncryptionAtRestWithCustomerKey',
        /// 'EncryptionAtRestWithPlatformAndCustomerKeys', 'ConfidentialVmEncryptedWithCustomerKey'
        /// </summary>
        [JsonProperty(PropertyName = "encryptionType")]
        public string EncryptionType { get; set; }

        /// <summary>
        /// Gets or sets key Vault Key Url to be used for server side encryption of
        /// Managed Disks and Snapshots.
        /// </summary>
        [JsonProperty(PropertyName = "activeKey")]
        public KeyForDiskEncryptionSet ActiveKey { get; set; }

        /// <summary>
        /// Gets or sets set this flag to true to enable auto-updating of this disk
        /// encryption set to the latest key version.
        /// </summary>
        [JsonProperty(PropertyName = "rotationToLatestKeyVersionEnabled")]
        public bool? RotationToLatestKeyVersionEnabled { get; set; }

        /// <summary>
        /// Gets or sets multi-tenant application client id to access key vault in a
        /// different tenant. Setting the value to 'None' will clear the property.
        /// </summary>
        [JsonProperty(PropertyName = "federatedClientId")]
        public string FederatedClientId { get; set; }

        /// <summary>
        /// Validate the object.
        /// </summary>
        /// <exception cref="ValidationException">
        /// Thrown if validation fails
        /// </exception>
        public virtual void Validate()
        {
            // The active key is the only nested object, so it is the only part validated, and only
            // when it is set.
            if (ActiveKey != null)
            {
                ActiveKey.Validate();
            }
        }
    }
}
