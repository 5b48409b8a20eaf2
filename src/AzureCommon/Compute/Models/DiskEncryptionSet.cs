/*
 * Models a disk encryption set resource. The common resource fields come from Resource, and it
 * adds the managed identity and the encryption properties under "identity" and "properties".
 * Validate walks from the resource checks down into the properties.
 */
using Microsoft.Rest;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// Disk encryption set resource.
    /// </summary>
    public class DiskEncryptionSet : Resource
    {
        /// <summary>
        /// Initializes a new instance of the DiskEncryptionSet class.
        /// </summary>
        public DiskEncryptionSet()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DiskEncryptionSet class.
        /// </summary>
        /// <param name="identity">The managed identity for the disk encryption
        /// set. It should be given permission on the key vault before it can be
        /// used to encrypt disks.</param>
        /// <param name="properties">The disk encryption set properties.</param>
        public DiskEncryptionSet(string location, string id = null, string name = null, string type = null, IDictionary<string, string> tags = null, EncryptionSetIdentity identity = null, EncryptionSetProperties properties = null)
            : base(location, id, name, type, tags)
        {
            // location is the one required constructor argument. It is passed on to Resource with
            // id, name, type and tags, while identity and properties are stored here as given.
            Identity = identity;
            Properties = properties;
        }

        /// <summary>
        /// Gets or sets the managed identity for the disk encryption set. It should
        /// be given permission on the key vault before it can be used to encrypt
        /// disks.
        /// </summary>
        [JsonProperty(PropertyName = "identity")]
        public EncryptionSetIdentity Identity { get; set; }

        /// <summary>
        /// Gets or sets the disk encryption set properties.
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public EncryptionSetProperties Properties { get; set; }

        /// <summary>
        /// Validate the object.
        /// </summary>
        /// <exception cref="ValidationException">
        /// Thrown if validation fails
        /// </exception>
        public override void Validate()
        {
            // The Resource checks run first, so if they throw, the properties are never examined.
            base.Validate();
            // A null Properties is allowed and skips the nested checks. Identity is never
            // validated here, whatever its content.
            if (Properties != null)
            {
                Properties.Validate();
            }
        }
    }
}
