/*
 * Holds the security settings of one managed disk: an encryption type string and an optional disk
 * encryption set, each serialized under its JSON key. Both constructor arguments default to null,
 * and the class has no Validate method. Any combination, including a fully empty profile, is
 * therefore accepted and serialized as it is.
 */
namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    using Microsoft.Rest;
    using Newtonsoft.Json;

    /// <summary>
    /// Specifies the security profile settings for the managed disk.<br>Note:
    /// It can only be set for Confidential VMs.
    /// </summary>
    public partial class VMDiskSecurityProfile
    {
        /// <summary>
        /// Initializes a new instance of the VMDiskSecurityProfile class.
        /// </summary>
        public VMDiskSecurityProfile()
        {
            // Both properties stay null here. CustomInit is the only place that could give them
            // starting values.
            CustomInit();
        }

        /// <summary>
        /// Initializes a new instance of the VMDiskSecurityProfile class.
        /// </summary>
        /// <param name="securityEncryptionType">Specifies the EncryptionType of
        /// the managed disk. <br>It is set to DiskWithVMGuestState for encryption of
        /// the managed disk along with VMGuestState blob, and VMGuestStateOnly for
        /// encryption of just the VMGuestState blob. <br><br>NOTE: It can be set for
        /// only Confidential VMs. Possible values include:
        /// 'DiskWithVMGuestState', 'NonPersistedTPM', 'VMGuestStateOnly'</param>
        /// <param name="diskEncryptionSet">Specifies the customer managed
        /// disk encryption set resource id for the managed disk.</param>
        public VMDiskSecurityProfile(string securityEncryptionType = default(string), DiskEncryptionSetParameters diskEncryptionSet = default(DiskEncryptionSetParameters))
        {
            // The encryption type is a free string rather than an enum, so a value outside the
            // listed ones is stored and serialized without any check.
            SecurityEncryptionType = securityEncryptionType;
            DiskEncryptionSet = diskEncryptionSet;
            // CustomInit runs last, so a default it assigns would replace the arguments just
            // stored.
            CustomInit();
        }

        /// <summary>
        /// An initialization method that performs custom operations like setting defaults
        /// </summary>
        partial void CustomInit();

        /// <summary>
        /// Gets or sets specifies the EncryptionType of the managed disk.
        /// <br>It is set to DiskWithVMGuestState for encryption of the managed
        /// disk along with VMGuestState blob, and VMGuestStateOnly for encryption
        /// of just the VMGuestState blob. <br><br>NOTE: It can be set for only
        /// Confidential VMs. Possible values include: 'DiskWithVMGuestState',
        /// 'NonPersistedTPM', 'VMGuestStateOnly'
        /// </summary>
        [JsonProperty(PropertyName = "securityEncryptionType")]
        public string SecurityEncryptionType { get; set; }

        /// <summary>
        /// Gets or sets specifies the customer managed disk encryption set
        /// resource id for the managed disk.
        /// </summary>
        [JsonProperty(PropertyName = "diskEncryptionSet")]
        public DiskEncryptionSetParameters DiskEncryptionSet { get; set; }

    }
}
