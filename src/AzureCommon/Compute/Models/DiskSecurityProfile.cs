/*
 * Holds a disk's security type and the id of the disk encryption set for a confidential VM disk,
 * as two string JSON fields with no checks.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Contains the security related information for the resource.
    /// </summary>
    public class DiskSecurityProfile
    {
        /// <summary>
        /// Initializes a new instance of the DiskSecurityProfile class.
        /// </summary>
        public DiskSecurityProfile()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DiskSecurityProfile class.
        /// </summary>
        public DiskSecurityProfile(string securityType = null, string secureVMDiskEncryptionSetId = null)
        {
            // SecurityType is plain text, so values are passed through without being compared
            // against any list of known types.
            SecurityType = securityType;
            // The encryption set id is a bare resource id string, not a reference object such as
            // DiskEncryptionSetParameters, and its form is not checked.
            SecureVMDiskEncryptionSetId = secureVMDiskEncryptionSetId;
        }

        /// <summary>
        /// Gets or sets specifies the SecurityType of the VM. Applicable for OS
        /// disks only.
        /// </summary>
        [JsonProperty(PropertyName = "securityType")]
        public string SecurityType { get; set; }

        /// <summary>
        /// Gets or sets resource id of the disk encryption set associated with
        /// Confidential VM supported disk encrypted with customer managed key
        /// </summary>
        [JsonProperty(PropertyName = "secureVMDiskEncryptionSetId")]
        public string SecureVMDiskEncryptionSetId { get; set; }
    }
}
