/*
 * The properties block of a restore point: the provisioning state and consistency mode as text,
 * the creation time, and the source metadata that names the disk restore point of each disk.
 */
using Newtonsoft.Json;
using System;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// The restore point properties.
    /// </summary>
    public class RestorePointProperties
    {
        /// <summary>
        /// Initializes a new instance of the RestorePointProperties class.
        /// </summary>
        public RestorePointProperties()
        {
        }

        /// <summary>
        /// Initializes a new instance of the RestorePointProperties class.
        /// </summary>
        public RestorePointProperties(RestorePointSourceMetadata sourceMetadata = null, string provisioningState = null, string consistencyMode = null, DateTime? timeCreated = default(DateTime?))
        {
            SourceMetadata = sourceMetadata;
            ProvisioningState = provisioningState;
            ConsistencyMode = consistencyMode;
            TimeCreated = timeCreated;
        }

        /// <summary>
        /// Gets the details of the VM captured at the time of the restore point
        /// creation.
        /// </summary>
        [JsonProperty(PropertyName = "sourceMetadata")]
        public RestorePointSourceMetadata SourceMetadata { get; set; }

        /// <summary>
        /// Gets the provisioning state of the restore point.
        /// </summary>
        [JsonProperty(PropertyName = "provisioningState")]
        public string ProvisioningState { get; set; }

        /// <summary>
        /// Gets or sets consistency mode of the restore point. Possible values
        /// include: 'CrashConsistent', 'FileSystemConsistent',
        /// 'ApplicationConsistent'
        /// </summary>
        [JsonProperty(PropertyName = "consistencyMode")]
        public string ConsistencyMode { get; set; }

        /// <summary>
        /// Gets or sets the creation time of the restore point.
        /// </summary>
        [JsonProperty(PropertyName = "timeCreated")]
        public DateTime? TimeCreated { get; set; }
    }
}
