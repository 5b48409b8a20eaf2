namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Defines values for DiskEncryptionSetType.
    /// </summary>
    public static class DiskEncryptionSetType
    {
        /// <summary>
        /// Resource using diskEncryptionSet would be encrypted at rest with
        /// Customer managed key that can be changed and revoked by a customer
        /// </summary>
        public const string EncryptionAtRestWithCustomerKey = "EncryptionAtRestWithCustomerKey";

        /// <summary>
        /// Resource using diskEncryptionSet would be encrypted at rest with two
        /// layers of encryption. One of the keys is Customer managed and the
        /// other key is Platform managed
        /// </summary>
        public const string EncryptionAtRestWithPlatformAndCustomerKeys = "EncryptionAtRestWithPlatformAndCustomerKeys";

        /// <summary>
        /// Resource using diskEncryptionSet would be encrypted at rest with
        /// Customer managed key that can be changed and revoked by a customer.
        /// This value is valid only for a subscription that is allow-listed for
        /// ConfidentialVmWithConfigurableEncryption feature. This enum value is
        /// for the secure boot enabled scenario.
        /// </summary>
        public const string ConfidentialVmEncryptedWithCustomerKey = "ConfidentialVmEncryptedWithCustomerKey";
    }
}
