/*
 * Carries a partial change to a disk encryption set. It holds new properties, tags and identity as
 * separate JSON fields, with no location or id. Validate checks only the properties.
 */
using Microsoft.Rest;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// disk encryption set update resource.
    /// </summary>
    public class DiskEncryptionSetUpdate
    {
        /// <summary>
        /// Initializes a new instance of the DiskEncryptionSetUpdate class.
        /// </summary>
        public DiskEncryptionSetUpdate()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DiskEncryptionSetUpdate class.
        /// </summary>
        /// <param name="properties">disk encryption set resource update
        /// properties.</param>
        public DiskEncryptionSetUpdate(DiskEncryptionSetUpdateProperties properties = null, IDictionary<string, string> tags = null, EncryptionSetIdentity identity = null)
        {
            // Every argument defaults to null, so an update can, for example, set only the tags
            // and leave properties and identity null.
            Properties = properties;
            Tags = tags;
            // Identity uses the same EncryptionSetIdentity type as the full resource, so its
            // principal and tenant ids cannot be set through their private setters by callers
            // building an update.
            Identity = identity;
        }

        /// <summary>
        /// Get or set disk encryption set resource update properties.
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public DiskEncryptionSetUpdateProperties Properties { get; set; }

        /// <summary>
        /// Gets or sets resource tags
        /// </summary>
        [JsonProperty(PropertyName = "tags")]
        public IDictionary<string, string> Tags { get; set; }

        /// <summary>
        /// Gets or sets the managed identity for the disk encryption set. It should
        /// be given permission on the key vault before it can be used to encrypt
        /// disks.
        /// </summary>
        [JsonProperty(PropertyName = "identity")]
        public EncryptionSetIdentity Identity { get; set; }

        /// <summary>
        /// Validate the object.
        /// </summary>
        /// <exception cref="ValidationException">
        /// Thrown if validation fails
        /// </exception>
        public virtual void Validate()
        {
            // Properties is the only part checked; tags and identity go out unchecked, and a null
            // Properties skips validation entirely.
            if (Properties != null)
            {
                Properties.Validate();
            }
        }
    }
}
