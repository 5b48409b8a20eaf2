/*
 * Snapshot REST operations used by ManagedDiskSnapshotOps: read one snapshot, list the snapshots
 * of a resource group page by page, create and delete. SnapshotRESTOps implements it.
 */
using System.Collections.Generic;

namespace AzureSDKWrapper.AzureCommon.Compute.Snapshots
{
    public interface ISnapshotRESTOps
    {
        bool GetSnapshot(string resourceGroup, string snapshotName, out Snapshot snapshot);
        bool GetSnapshots(string resourceGroup, out List<Snapshot> snapshots, out string nextLink);
        /// <summary>
        /// nextLink is replaced with the link to the following page.
        /// </summary>
        bool GetNextSnapshots(string resourceGroup, ref string nextLink, out List<Snapshot> snapshots);
        bool CreateSnapshot(string resourceGroup, string snapshotName, string snapshotCreateSpec, out Snapshot newSnapshot,
            out AzureRESTAPIErrorResponse errorResponse);
        bool DeleteSnapshot(string resourceGroup, string snapshotName, bool bSkipAsyncPoll);
    }
}
