/*
 * The "encryption" block of a managed disk, snapshot or disk restore point: the encryption type
 * and, for customer-managed keys, the disk encryption set. EncryptionTypes lists the type
 * strings the service uses.
 */
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// Encryption at rest settings for a disk or snapshot.
    /// </summary>
    public class Encryption
    {
        /// <summary>
        /// Values of Type.
        /// </summary>
        public static class EncryptionTypes
        {
            public const string EncryptionAtRestWithPlatformKey = "EncryptionAtRestWithPlatformKey";
            public const string EncryptionAtRestWithCustomerKey = "EncryptionAtRestWithCustomerKey";
            public const string EncryptionAtRestWithPlatformAndCustomerKeys = "EncryptionAtRestWithPlatformAndCustomerKeys";
        }

        /// <summary>
        /// ResourceId of the disk encryption set to use for enabling encryption at rest.
        /// </summary>
        [JsonProperty("diskEncryptionSetId", NullValueHandling = NullValueHandling.Ignore)]
        public string DiskEncryptionSetId { get; set; }

        /// <summary>
        /// One of EncryptionTypes.
        /// </summary>
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }
    }
}
