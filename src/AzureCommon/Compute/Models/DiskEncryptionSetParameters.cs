using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Describes a resource Id to a disk encryption set.
    /// </summary>
    public class DiskEncryptionSetParameters : SubResource
    {
        /// <summary>
        /// Initializes a new instance of the DiskEncryptionSetParameters class.
        /// </summary>
        public DiskEncryptionSetParameters()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DiskEncryptionSetParameters class.
        /// </summary>
        public DiskEncryptionSetParameters(string id = null)
            : base(id)
        {
        }
    }
}
