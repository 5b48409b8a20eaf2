/*
 * Declares the snapshot operations the connector offers to the rest of the code: revoking and
 * obtaining read-access SAS links, deleting snapshots by name, resource ID or canonical snapshot
 * set, converting snapshot lists to and from a metadata string, and finding the snapshot in a set
 * that belongs to a given source disk. Each operation reports success through a bool or a null
 * result and returns data through ref or out parameters, so callers check the result before using
 * those values.
 */
using AzureSDKWrapper.AzureCommon.Compute.Snapshots;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// Implemented by AzureResourceCompute. Revoke and SAS-link access come in two addressing
    /// styles. One takes a full resource ID and derives the type, group and name from it. The other
    /// takes a resource group and name, and for SAS links resourceType picks the backend,
    /// defaulting to managed snapshots. DecodeSnapshotMetadata accepts both SSnapshotMetadata JSON
    /// and a canonical snapshot set ID, while EncodeSnapshotMetadata produces only the JSON form.
    /// </summary>
    internal interface IAzureCompute
    {
        /// <summary>
        /// Revokes the SAS URI access for the managed disk snapshot
        /// </summary>
        /// <param name="resourceId">The resource ID being queried (may be a managed snapshot, or disk restore point)</param>
        bool RevokeSASToken(string resourceId);

        /// <summary>
        /// Revokes the SAS URI access for the managed disk snapshot
        /// </summary>
        /// <param name="strResourceGroup">Resource group of snapshot</param>
        /// <param name="strSnapshotName">Name of the snapshot</param>
        bool RevokeSASToken(string strResourceGroup, string strSnapshotName);

        /// <summary>
        /// Gets read SAS URI access (by ID) for the managed disk snapshot/restore point
        /// </summary>
        /// <param name="resourceId">The resource ID being queried (may be a managed snapshot, or disk restore point)</param>
        /// <param name="accessDuration">SAS token duration</param>
        /// <param name="strSASTokenURI">[OUT] URI which can be used to access the managed snapshot</param>
        bool GetReadAccessSASTokenURIById(string resourceId, int accessDuration, ref string strSASTokenURI);

        /// <summary>
        /// Gets read SAS URI access for the managed disk snapshot or a disk restore point
        /// </summary>
        /// <param name="strResourceGroup">Resource group of the disk restore point (only used if resourceType == ManagedSnapshots)</param>
        /// <param name="strResourceName">ID of the managed snapshot or disk. This is expected to be in the format /subscriptions/<subscription id>/resourceGroups/<resourceGroup>/providers/Microsoft.Compute/<resourceType>/<resourceName></param>
        /// <param name="accessDuration">SAS token duration</param>
        /// <param name="strSASTokenURI">[OUT] URI which can be used to access the disk restore point (if no errors are encountered</param>
        /// <param name="resourceType">The type of the resource whose SAS token would be retrieved</param>
        bool GetReadAccessSASTokenURI(string strResourceGroup, string strResourceName, int accessDuration, ref string strSASTokenURI, EResourceType resourceType = EResourceType.ManagedSnapshots);

        /// <summary>
        /// Delete the managed disk snapshot
        /// </summary>
        /// <param name="strResourceGroup">Resource group</param>
        /// <param name="strSnapshotName">Snapshot name</param>
        bool DeleteManagedDiskSnapshotByName(string strResourceGroup, string strSnapshotName);

        /// <summary>
        /// Given a canonical managed snapshot set ID (as returned from AzureResourceCompute.CreateManagedDiskSnapshot),
        /// find and delete the source disk's corresponding snapshot.
        /// </summary>
        bool DeleteManagedDiskSnapshotsByCanonicalSnapshotSetId(string canonicalSnapshotSetId);

        /// <summary>
        /// Delete the managed disk snapshot
        /// </summary>
        /// <param name="strManagedSnapshotID">this is expected to be in the format /subscriptions/subscription id/resourceGroups/resourceGroup/providers/Microsoft.Compute/disks/diskName</param>
        /// <param name="bSnapBackup">When true snapshot must also contain "_PELVEVEL_GXMD_SNAP_" uniquifier," else we'll skip deleting it.</param>
        bool DeleteManagedDiskSnapshotById(string strManagedSnapshotID, bool bSnapBackup);

        /// <summary>
        ///  Helper method to convert SDiskInfoLib instances into snapshot metadata string
        /// </summary>
        bool EncodeSnapshotMetadata(System.Collections.Generic.List<SDiskInfoLib> snapshots, ref string strSnapshotMetadata);

        /// <summary>
        /// Helper method to convert SDiskInfoLib instances from snapshot metadata string
        /// </summary>
        /// <param name="strSnapshotMetadata">this can be a SSnapshotMetadata json string or as a canonical snapshot set ID</param>
        bool DecodeSnapshotMetadata(string strSnapshotMetadata, ref System.Collections.Generic.List<SDiskInfoLib> snapshots);

        /// <summary>
        /// Decodes a canonical snapshot set ID and returns the snapshot belonging to the specified source disk
        /// </summary>
        Snapshot GetSnapshotBySourceDiskIdFromCanonicalSnapshotSetId(string managedDiskId, string canonicalSnapshotSetId);

        /// <summary>
        /// Given a canonical ID of a snapshot set and a corresponding source disk ID, locate and delete the snapshot
        /// associated with that source disk ID in the set.
        /// </summary>
        bool DeleteManagedDiskSnapshotByCanonicalSnapshotSetIdAndSourceDiskId(string canonicalSnapshotSetId, string sourceDiskId);

        /// <summary>
        /// Decodes SSnapshotMetadata JSON and returns the snapshot belonging to the specified source disk
        /// </summary>
        Snapshot GetSnapshotBySourceDiskIdFromSSnapshotMetadata(string managedDiskId, string metadataString);

    }
}
