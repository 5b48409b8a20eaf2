/*
 * Locates a key encryption key in Key Vault: the key URL and the vault that holds it. Validate
 * throws when either is null.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes a reference to Key Vault Key
    /// </summary>
    public class KeyVaultKeyReference
    {
        /// <summary>
        /// Initializes a new instance of the KeyVaultKeyReference class.
        /// </summary>
        public KeyVaultKeyReference()
        {
        }

        /// <summary>
        /// Initializes a new instance of the KeyVaultKeyReference class.
        /// </summary>
        /// <param name="keyUrl">The URL referencing a key encryption key in Key
        /// Vault.</param>
        /// <param name="sourceVault">The relative URL of the Key Vault
        /// containing the key.</param>
        public KeyVaultKeyReference(string keyUrl, SubResource sourceVault)
        {
            KeyUrl = keyUrl;
            SourceVault = sourceVault;
        }

        /// <summary>
        /// Gets or sets the URL referencing a key encryption key in Key Vault.
        /// </summary>
        [JsonProperty(PropertyName = "keyUrl")]
        public string KeyUrl { get; set; }

        /// <summary>
        /// Gets or sets the relative URL of the Key Vault containing the key.
        /// </summary>
        [JsonProperty(PropertyName = "sourceVault")]
        public SubResource SourceVault { get; set; }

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
            if (SourceVault == null)
            {
                throw new ValidationException(ValidationRules.CannotBeNull, "SourceVault");
            }
        }
    }
}
