/*
 * Describes the managed identity of a disk encryption set. It holds its type, a principal id and a
 * tenant id, and any user-assigned identities in a dictionary with string keys. The principal and
 * tenant ids have private setters, so callers read them while the constructor and Newtonsoft.Json
 * set them.
 */
using Microsoft.Rest;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// The managed identity for the disk encryption set. It should be given
    /// permission on the key vault before it can be used to encrypt disks.
    /// </summary>
    public class EncryptionSetIdentity
    {
        /// <summary>
        /// Initializes a new instance of the EncryptionSetIdentity class.
        /// </summary>
        public EncryptionSetIdentity()
        {
        }

        /// <summary>
        /// Initializes a new instance of the EncryptionSetIdentity class.
        /// </summary>
        /// <param name="type">The type of Managed Identity used by the DiskEncryptionSet. Only
        /// SystemAssigned is supported. Possible values include: 'None', 'SystemAssigned',</param>
        public EncryptionSetIdentity(string type = null, string principalId = null, string tenantId = null, IDictionary<string, UserAssignedIdentitiesValue> userAssignedIdentities = null)
        {
            // Type is a plain string; the listed values are not enforced, so any text is stored
            // and sent.
            Type = type;
            // Outside deserialization, the constructor is the only way to set PrincipalId and
            // TenantId. Newtonsoft.Json still fills them from a reply because of their
            // JsonProperty attributes.
            PrincipalId = principalId;
            TenantId = tenantId;
            // The dictionary is stored by reference, not copied, so entries the caller adds later
            // also appear in the serialized identity.
            UserAssignedIdentities = userAssignedIdentities;
        }

        /// <summary>
        /// Gets or sets the type of Managed Identity used by the DiskEncryptionSet.
        /// Only SystemAssigned is supported. Possible values include: 'None',
        /// 'SystemAssigned',
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets the object id of the Managed Identity Resource. This will be sent
        /// to the RP from ARM via the x-ms-identity-principal-id header in the PUT
        /// request if the resource has a systemAssigned(implicit) identity
        /// </summary>
        [JsonProperty(PropertyName = "principalId")]
        public string PrincipalId { get; private set; }

        /// <summary>
        /// Gets the tenant id of the Managed Identity Resource. This will be sent
        /// to the RP from ARM via the x-ms-client-tenant-id header in the PUT
        /// request if the resource has a systemAssigned(implicit) identity
        /// </summary>
        [JsonProperty(PropertyName = "tenantId")]
        public string TenantId { get; private set; }

        /// <summary>
        /// Maps each key to a UserAssignedIdentitiesValue under "userAssignedIdentities". Null
        /// serializes as a JSON null by default, and an empty dictionary serializes as {}.
        /// </summary>
        [JsonProperty(PropertyName = "userAssignedIdentities")]
        public IDictionary<string, UserAssignedIdentitiesValue> UserAssignedIdentities { get; set; }
    }
}
