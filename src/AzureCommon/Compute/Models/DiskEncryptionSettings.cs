/*
 * Holds the encryption settings of one disk: a secret reference for the disk key, an optional key
 * reference used with it, and an enabled flag, each as its own JSON field. Validate checks only
 * the two key references.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes a Encryption Settings for a Disk
    /// </summary>
    public class DiskEncryptionSettings
    {
        /// <summary>
        /// Initializes a new instance of the DiskEncryptionSettings class.
        /// </summary>
        public DiskEncryptionSettings()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DiskEncryptionSettings class.
        /// </summary>
        public DiskEncryptionSettings(KeyVaultSecretReference diskEncryptionKey = null, KeyVaultKeyReference keyEncryptionKey = null, bool? enabled = default(bool?))
        {
            // All three values default to null, so a settings object can carry just the flag, or
            // just the keys.
            DiskEncryptionKey = diskEncryptionKey;
            KeyEncryptionKey = keyEncryptionKey;
            Enabled = enabled;
        }

        /// <summary>
        /// Gets or sets specifies the location of the disk encryption key, which is
        /// a Key Vault Secret.
        /// </summary>
        [JsonProperty(PropertyName = "diskEncryptionKey")]
        public KeyVaultSecretReference DiskEncryptionKey { get; set; }

        /// <summary>
        /// Gets or sets specifies the location of the key encryption key in Key
        /// Vault.
        /// </summary>
        [JsonProperty(PropertyName = "keyEncryptionKey")]
        public KeyVaultKeyReference KeyEncryptionKey { get; set; }

        /// <summary>
        /// Gets or sets specifies whether disk encryption should be enabled on the
        /// virtual machine.
        /// </summary>
        [JsonProperty(PropertyName = "enabled")]
        public bool? Enabled { get; set; }

        /// <summary>
        /// Validate the object.
        /// </summary>
        /// <exception cref="ValidationException">
        /// Thrown if validation fails
        /// </exception>
        public virtual void Validate()
        {
            // Each reference is checked only when present. The Enabled flag has no check, so
            // Enabled true with both keys null passes.
            if (DiskEncryptionKey != null)
            {
                DiskEncryptionKey.Validate();
            }
            // If the disk key's check throws, the key encryption key is never checked.
            if (KeyEncryptionKey != null)
            {
                KeyEncryptionKey.Validate();
            }
        }
    }
}
