/*
 * Forms the top-level body of an encryption update request, serialized as {"properties":
 * {"encryption": ...}}. A null Properties is written as "properties": null instead of being left
 * out.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon
{
    public class EncryptionUpdateBody
    {
        /// <summary>
        /// Initializes a new instance of the EncryptionUpdateBody class.
        /// </summary>
        public EncryptionUpdateBody() { }

        /// <summary>
        /// Get or set encryption update properties.
        /// </summary>
        [JsonProperty(PropertyName = "properties", NullValueHandling = NullValueHandling.Include)]
        public EncryptionUpdateProperties Properties { get; set; }
    }
}
