/*
 * Declares the snapshot operations the connector offers to the rest of the code: revoking and
 * obtaining read-access SAS links, deleting snapshots by name, resource ID or canonical snapshot
 * set, converting snapshot lists to and from a metadata string, and finding the snapshot in a set
 * that belongs to a given source disk. Each operation reports success through a bool or a null
 * result and returns data through ref or out parameters, so callers check the result before using
 * those values. It also carries what the compute operation classes share: the connection,
 * logger, cancellation source and error text, the snapshot cache, and disk and snapshot state.
 */
using System.Collections.Generic;
using System.Threading;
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
    public interface IAzureCompute
    {
        /// <summary>
        /// The last error message, if any, resulting from an operation.
        /// </summary>
        string LastErrorString { get; set; }

        /// <summary>
        /// If not null, this callback is invoked when error strings are being set by Azure library methods.
        /// If you don't set it, you can still get an error string back from the LastErrorString property.
        /// </summary>
        ILastErrorInfoCallback ComputeLastErrorInfoCallback { get; }

        IAzureConnection AzureConnection { get; }

        IAzureLogger AzureLogger { get; }

        /// <summary>
        /// The property is read-only, so callers cancel through this source rather than replacing it. A
        /// CancellationTokenSource cannot be reset after Cancel, so later operations that use its token
        /// start already cancelled.
        /// </summary>
        CancellationTokenSource CancellationTokenSource { get; }

        /// <summary>
        /// Add all snapshots that are children of the source disk into our lookup cache. Note that
        /// this method only checks local resource group cache. If you're trying to get a snapshot
        /// from another resource group, it won't be found.
        /// </summary>
        /// <param name="resourceGroup">A resource group known locally to have the given snapshot.</param>
        /// <param name="snapshotName">The snapshot's name.</param>
        /// <returns>True if operation was a succes, false if not.</returns>
        bool AddSnapshotToCacheByName(string resourceGroup, string snapshotName);

        /// <summary>
        /// Get a managed disk's snapshots. Only managed disks are supported at this time.
        /// </summary>
        /// <param name="diskInfo">The parent disk.</param>
        /// <param name="strSnapshotGUID">The VM snapshot GUID.</param>
        /// <param name="bSnapBackup">If the snapshot is a backup snapshot?</param>
        /// <param name="resourceGroup">the resource group to use.</param>
        /// <param name="bValidateSnapshotGUID">Indicates whether to validate the snapshot GUID, generally true.
        /// In copy blob operations, since the snapshot is created after the copy, the GUID will not be valid. In that case
        /// you must set this to false.</param>
        /// <returns>A collection of snapshots.</returns>
        List<SDiskInfoLib> GetManagedDiskSnapshots(SDiskInfoLib diskInfo, string strSnapshotGUID, bool bSnapBackup, string resourceGroup, bool bValidateSnapshotGUID = true);

        /// <summary>
        /// The state comes back as a string, not an enum, so callers compare it with the service's
        /// text.
        /// </summary>
        string GetSnapshotDiskState(string resourceGroup, string snapshotName);

        /// <summary>
        /// This is the only asynchronous member, and it takes its cancellation from the token argument,
        /// which need not come from CancellationTokenSource.
        /// </summary>
        System.Threading.Tasks.Task DeleteManagedDiskAsync(string resourceGroup, string diskName, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// One method covers both cases, with bIsSnapshot telling it whether diskName refers to a
        /// snapshot; GetSnapshotDiskState offers the snapshot case on its own.
        /// </summary>
        string GetDiskState(string resourceGroup, string diskName, bool bIsSnapshot);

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
