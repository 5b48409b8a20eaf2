/*
 * Holds the replication status of a disk restore point: a general status object and a whole-number
 * completion percentage, under "status" and "completionPercent".
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// The instance view of a disk restore point.
    /// </summary>
    public class DiskRestorePointReplicationStatus
    {
        /// <summary>
        /// Initializes a new instance of the DiskRestorePointReplicationStatus
        /// class.
        /// </summary>
        public DiskRestorePointReplicationStatus()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DiskRestorePointReplicationStatus
        /// class.
        /// </summary>
        /// <param name="status">The resource status information.</param>
        public DiskRestorePointReplicationStatus(InstanceViewStatus status = null, int? completionPercent = default(int?))
        {
            // Both values default to null. CompletionPercent is an int here, so it holds no
            // fraction, unlike the double used in DiskRestorePointProperties, and nothing limits
            // it to the 0 to 100 range.
            Status = status;
            CompletionPercent = completionPercent;
        }

        /// <summary>
        /// Gets or sets the resource status information.
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public InstanceViewStatus Status { get; set; }

        /// <summary>
        /// Gets or sets replication completion percentage.
        /// </summary>
        [JsonProperty(PropertyName = "completionPercent")]
        public int? CompletionPercent { get; set; }
    }
}
