/*
 * Pairs a restore point id with its replication status for the instance view, as the "id" and
 * "replicationStatus" JSON fields. There are no checks of any kind.
 */
using Microsoft.Rest;
using Newtonsoft.Json;

namespace AzureSDKWrapper.AzureCommon.Compute.Models
{
    /// <summary>
    /// The instance view of a disk restore point.
    /// </summary>
    public class DiskRestorePointInstanceView
    {
        /// <summary>
        /// Initializes a new instance of the DiskRestorePointInstanceView class.
        /// </summary>
        public DiskRestorePointInstanceView()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DiskRestorePointInstanceView class.
        /// </summary>
        /// <param name="id">Disk restore point Id.</param>
        /// <param name="replicationStatus">The disk restore point replication
        /// status information.</param>
        public DiskRestorePointInstanceView(string id = null, DiskRestorePointReplicationStatus replicationStatus = null)
        {
            // The id is a plain string and is not compared with any other restore point id. Both
            // values are stored as passed and default to null, so a view built with no arguments
            // serializes both fields as null.
            Id = id;
            ReplicationStatus = replicationStatus;
        }

        /// <summary>
        /// Gets or sets disk restore point Id.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the disk restore point replication status information.
        /// </summary>
        [JsonProperty(PropertyName = "replicationStatus")]
        public DiskRestorePointReplicationStatus ReplicationStatus { get; set; }
    }
}
