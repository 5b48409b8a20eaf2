/*
 * String constants for disk security types. The three ConfidentialVM constant names drop the
 * underscore that their values keep, so match service output by value, not by constant name.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Defines values for DiskSecurityTypes.
    /// </summary>
    public static class DiskSecurityTypes
    {
        public const string TrustedLaunch = "TrustedLaunch";
        public const string ConfidentialVMVMGuestStateOnlyEncryptedWithPlatformKey = "ConfidentialVM_VMGuestStateOnlyEncryptedWithPlatformKey";
        public const string ConfidentialVMDiskEncryptedWithPlatformKey = "ConfidentialVM_DiskEncryptedWithPlatformKey";
        public const string ConfidentialVMDiskEncryptedWithCustomerKey = "ConfidentialVM_DiskEncryptedWithCustomerKey";
    }
}
