/*
 * A key of a disk encryption set (the active key or one of the previous keys), by its Key Vault
 * key URL under "keyUrl". Validate throws when the URL is null.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Key Vault Key Url to be used for server side encryption of Managed Disks
    /// and Snapshots
    /// </summary>
    public class KeyForDiskEncryptionSet
    {
        /// <summary>
        /// Initializes a new instance of the KeyForDiskEncryptionSet class.
        /// </summary>
        public KeyForDiskEncryptionSet()
        {
        }

        /// <summary>
        /// Initializes a new instance of the KeyForDiskEncryptionSet class.
        /// </summary>
        /// <param name="keyUrl">Fully versioned Key Url pointing to a key in
        /// KeyVault.</param>
        public KeyForDiskEncryptionSet(string keyUrl)
        {
            KeyUrl = keyUrl;
        }

        /// <summary>
        /// Gets or sets fully versioned Key Url pointing to a key in KeyVault.
        /// </summary>
        [JsonProperty(PropertyName = "keyUrl")]
        public string KeyUrl { get; set; }

        /// <summary>
        /// Validate the object.
        /// </summary>
        /// <exception cref="ValidationException">
        /// Thrown if validation fails
        /// </exception>
        public virtual void Validate()
        {
            if (KeyUrl == null)
            {
                throw new ValidationException(ValidationRules.CannotBeNull, "KeyUrl");
            }
        }
    }
}
