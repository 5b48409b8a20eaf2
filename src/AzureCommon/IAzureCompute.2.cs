/*
 * Contract for compute operations on managed disks and snapshots, together with the connection,
 * logger, cancellation source and error text those operations share. Methods report failure
 * through a bool or an empty result and leave the reason in LastErrorString. Snapshot lookups
 * search a local cache that AddSnapshotToCacheByName fills, so a snapshot has to be cached first
 * before it can be found.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AzureSDKWrapper.AzureCommon.Compute.Models;

namespace AzureSDKWrapper.AzureCommon
{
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
  }
}
