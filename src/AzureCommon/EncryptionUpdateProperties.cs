/*
 * Serializes through Newtonsoft.Json as the properties object of a disk encryption update. Because
 * of NullValueHandling.Include, a null Encryption is still written as "encryption": null rather
 * than omitted.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon
{
    public class EncryptionUpdateProperties
    {
        /// <summary>
        /// Initializes a new instance of the EncryptionUpdateProperties class.
        /// </summary>
        public EncryptionUpdateProperties() { }

        /// <summary>
        /// Get or set encryption properties for disk Encryption Sets.
        /// </summary>
        [JsonProperty(PropertyName = "encryption", NullValueHandling = NullValueHandling.Include)]
        public Encryption Encryption { get; set; }

    }
}
