/*
 * Holds the full state of a disk encryption set: the encryption type, the current and earlier
 * keys, the provisioning state, the automatic key rotation settings and their outcome, and a
 * federated client id. Several fields have private setters: the previous keys, provisioning state,
 * last rotation time and rotation error. Callers read these, while only the constructor and
 * Newtonsoft.Json fill them. Validate checks the active key and each earlier key.
 */
using Microsoft.Rest;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// disk encryption set resource properties.
    /// </summary>
    public class EncryptionSetProperties
    {
        /// <summary>
        /// Initializes a new instance of the EncryptionSetProperties class.
        /// </summary>
        public EncryptionSetProperties()
        {
        }

        /// <summary>
        /// Initializes a new instance of the EncryptionSetProperties class.
        /// </summary>
        /// <param name="encryptionType">The type of key used to encrypt the data of
        /// the disk. Possible values include: 'EncryptionAtRestWithCustomerKey',
        /// 'EncryptionAtRestWithPlatformAndCustomerKeys', 'ConfidentialVmEncryptedWithCustomerKey'</param>
        /// <param name="activeKey">Key Vault Key Url to be used for server side
        /// encryption of Managed Disks and Snapshots</param>
        public EncryptionSetProperties(string encryptionType = null, KeyForDiskEncryptionSet activeKey = null, IList<KeyForDiskEncryptionSet> previousKeys = null, string provisioningState = null, bool? rotationToLatestKeyVersionEnabled = default(bool?), DateTime? lastKeyRotationTimestamp = default(DateTime?), ApiError autoKeyRotationError = null, string federatedClientId = null)
        {
            // Every argument is optional. Apart from JSON, passing previousKeys,
            // provisioningState, lastKeyRotationTimestamp or autoKeyRotationError here is the only
            // way to give those read-only fields a value.
            EncryptionType = encryptionType;
            ActiveKey = activeKey;
            // The list of earlier keys is stored by reference, not copied, so the caller's later
            // changes to it show through.
            PreviousKeys = previousKeys;
            ProvisioningState = provisioningState;
            RotationToLatestKeyVersionEnabled = rotationToLatestKeyVersionEnabled;
            // LastKeyRotationTimestamp is a nullable DateTime, so a reply without it leaves it
            // null instead of a default date.
            LastKeyRotationTimestamp = lastKeyRotationTimestamp;
            // AutoKeyRotationError reuses ApiError, so a failed rotation reports its code,
            // message, target, details and inner error in the same shape as other API errors.
            AutoKeyRotationError = autoKeyRotationError;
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
        /// Managed Disks and Snapshots
        /// </summary>
        [JsonProperty(PropertyName = "activeKey")]
        public KeyForDiskEncryptionSet ActiveKey { get; set; }

        /// <summary>
        /// Gets a collection of previous Key Vault Key Urls.
        /// </summary>
        [JsonProperty(PropertyName = "previousKeys")]
        public IList<KeyForDiskEncryptionSet> PreviousKeys { get; private set; }

        /// <summary>
        /// Gets the disk encryption set provisioning state.
        /// </summary>
        [JsonProperty(PropertyName = "provisioningState")]
        public string ProvisioningState { get; private set; }

        /// <summary>
        /// Gets or sets set this flag to true to enable auto-updating of this disk
        /// encryption set to the latest key version.
        /// </summary>
        [JsonProperty(PropertyName = "rotationToLatestKeyVersionEnabled")]
        public bool? RotationToLatestKeyVersionEnabled { get; set; }

        /// <summary>
        /// Gets the time when the active key of this disk encryption set was
        /// updated.
        /// </summary>
        [JsonProperty(PropertyName = "lastKeyRotationTimestamp")]
        public DateTime? LastKeyRotationTimestamp { get; private set; }

        /// <summary>
        /// Gets error response for an unsuccessful key rotation.
        /// </summary>
        [JsonProperty(PropertyName = "autoKeyRotationError")]
        public ApiError AutoKeyRotationError { get; private set; }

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
            // The active key is checked first; if that check throws, the earlier keys are never
            // examined.
            if (ActiveKey != null)
            {
                ActiveKey.Validate();
            }
            // A null list skips the loop, so a set with no earlier keys validates on the active
            // key alone.
            if (PreviousKeys != null)
            {
                foreach (var element in PreviousKeys)
                {
                    // Null entries are skipped, not rejected. For a list of three keys where the
                    // second is null, only the first and third are validated.
                    if (element != null)
                    {
                        element.Validate();
                    }
                }
            }
        }
    }
}
