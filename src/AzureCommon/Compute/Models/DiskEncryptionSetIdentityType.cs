/*
 * Identity types of a disk encryption set, kept as plain strings, so a string property can also
 * hold values not listed here.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Defines values for DiskEncryptionSetIdentityType.
    /// </summary>
    public static class DiskEncryptionSetIdentityType
    {
        public const string SystemAssigned = "SystemAssigned";
        public const string UserAssigned = "UserAssigned";
        /// <summary>
        /// This is one value with a comma and a space, not two flags, and must be sent exactly as
        /// written.
        /// </summary>
        public const string SystemAssignedUserAssigned = "SystemAssigned, UserAssigned";
        public const string None = "None";
    }
}
