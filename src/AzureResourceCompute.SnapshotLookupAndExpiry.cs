/*
 * Finds, filters and deletes managed disk snapshots and checks VM deploy settings. A snapshot set
 * id can come in three forms: a canonical set id, SSnapshotMetadata json, or a GUID. GUID lookups
 * either query the resource graph client or scan a per-resource-group snapshot list from
 * GetAllManagedSnapshots. That list is cached in the shared c_ResGroupSnapCache, keyed by
 * subscription and resource group and guarded by c_ResGroupSnapCacheLock, so repeated lookups and
 * expiry sweeps reuse one enumeration while the entry is valid. Expiry deletion keeps snapshots
 * whose name carries the marker and whose GUID is not on the skip list, matches them to the VM's
 * disks and deletes those older than the limit. ValidateVMInfoForDeploy fills defaults, rejects
 * existing VMs and unknown templates, adds image data disks for managed restores and prepares the
 * vhds container for unmanaged ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using Microsoft.Azure.Management.ResourceManager;
using AzureSDKWrapper.AzureCommon.Compute;
using AzureSDKWrapper.AzureCommon.Compute.Snapshots;

namespace AzureSDKWrapper
{
    internal partial class AzureResourceCompute: AzureResourceBase, AzureCommon.IAzureCompute, AzureCommon.ILastErrorInfoCallback
    {
        /// <summary>
        /// Returns a list of matching snapshots for one disk; the list is empty when nothing
        /// matches, and null when the id cannot be parsed or any exception is thrown. Callers
        /// therefore have to tell null (failure) apart from empty (no snapshots).
        /// </summary>
        public System.Collections.Generic.List<SDiskInfoLib> GetManagedDiskSnapshots(SDiskInfoLib diskInfo, string snapshotSetId, bool bSnapBackup, string resourceGroup, bool bValidateSnapshotGUID = true)
        {
            try
            {
                // A canonical id yields at most one snapshot, found by the disk's managed id. It
                // returns directly and never falls through to the GUID or tag search below.
                if (AzureCommon.CanonicalSnapshotSet.IsCanonicalSnapshotSetId(snapshotSetId))
                {
                    AzureLogger.Debug(nameof(GetManagedDiskSnapshots), "Snapshot set id is a canonical snapshot set");
                    AzureCommon.Compute.Snapshots.Snapshot snapshot = GetSnapshotBySourceDiskIdFromCanonicalSnapshotSetId(diskInfo.strManagedDiskID, snapshotSetId);
                    return snapshot != null ? new List<SDiskInfoLib>() { new SDiskInfoLib(snapshot) } : new List<SDiskInfoLib>();
                }
                else if (IsSSnapshotMetadataString(snapshotSetId))
                {
                    // SSnapshotMetadata json is handled the same way as a canonical id: one
                    // snapshot or an empty list, with no fallback to the tag search.
                    AzureLogger.Debug(nameof(GetManagedDiskSnapshots), "Snapshot set id is SSnapshotMetadata json");
                    AzureCommon.Compute.Snapshots.Snapshot snapshotMetadata = GetSnapshotBySourceDiskIdFromSSnapshotMetadata(diskInfo.strManagedDiskID, snapshotSetId);
                    return snapshotMetadata != null ? new List<SDiskInfoLib>() { new SDiskInfoLib(snapshotMetadata) } : new List<SDiskInfoLib>();
                }

                Guid snapshotGuid;
                // Only a GUID-shaped id gets past this point. Setting LastErrorString before
                // returning null lets the caller report why the lookup failed.
                if (!Guid.TryParse(snapshotSetId, out snapshotGuid))
                {
                    LastErrorString = string.Format("Could not parse the given snapshot set id.  It is not in a recognizable format.  SnapshotSetId=[{0}]", snapshotSetId);
                    AzureLogger.Error(nameof(GetManagedDiskSnapshots), "Could not parse the given snapshot set id [{0}]", snapshotSetId);
                    return null;
                }

                // The original text is kept rather than the parsed Guid because tag values are
                // compared as strings, ignoring case.
                string strSnapshotGUID = snapshotSetId;
                List<SDiskInfoLib> snapList;

                // m_UseResourceGraphClient moves the whole GUID lookup to the graph query. The
                // resource group cache below is then never touched.
                if (m_UseResourceGraphClient)
                {
                    AzureLogger.debugLow("Using resource graph to fetch eligible Managed Disk snapshots...");
                    return GetManagedDiskSnapshotsFromGraph(diskInfo, strSnapshotGUID, bSnapBackup, resourceGroup, bValidateSnapshotGUID);
                }
                else
                {
                    snapList = new List<SDiskInfoLib>();
                    if (bValidateSnapshotGUID && string.IsNullOrEmpty(strSnapshotGUID))
                    {
                        AzureLogger.error("Snapshot GUID cannot be empty!");
                        return snapList;
                    }

                    AzureLogger.debug("Checking for snapshots in Resouce Group [{0}]...", resourceGroup);

                    // The list may be the shared cached instance from GetAllManagedSnapshots. It
                    // is null when the resource group is missing or enumeration failed, which
                    // leads to an empty result rather than null.
                    List<Snapshot> resultsList = GetAllManagedSnapshots(resourceGroup);
                    if (resultsList != null)
                    {
                        // Without a disk name, every snapshot in the resource group is returned,
                        // with no tag or name filtering applied.
                        if ((diskInfo == null) || (string.IsNullOrEmpty(diskInfo.strName)))
                        {
                            foreach (Snapshot snapshot in resultsList)
                            {
                                AzureLogger.debugLow("Adding Snapshot [{0}]", snapshot.Name);
                                SDiskInfoLib diskInfoLib = new SDiskInfoLib(snapshot);
                                snapList.Add(diskInfoLib);
                            }
                            return snapList;
                        }

                        // The same marker string serves both as the tag key and as the required
                        // name substring. bSnapBackup switches it to "_PELVEVEL_GXMD_SNAP_".
                        string strSnapshotKey = "_GXMD_";
                        if (bSnapBackup == true)
                        {
                            strSnapshotKey = "_PELVEVEL_GXMD_SNAP_";
                        }

                        // Filter by tags first to reduce the data size for iterations below
                        //
                        if (!string.IsNullOrEmpty(strSnapshotGUID))
                        {
                            // ToList builds a new list, so the cached list is never narrowed. The
                            // tag value must equal the GUID ignoring case, so an upper-case tag
                            // matches a lower-case id.
                            resultsList = resultsList.Where(s => s.Tags != null && s.Tags.ContainsKey(strSnapshotKey)
                                                            && string.Compare(s.Tags[strSnapshotKey], strSnapshotGUID, true) == 0).ToList();
                        }

                        foreach (Snapshot snapshot in resultsList)
                        {
                            AzureLogger.debugLow("Got Snapshot [{0}]", snapshot.Name);

                            // A snapshot is kept only if its name contains the marker and its
                            // CreationData source resource id equals the disk's managed id.
                            string strCreationDataSourceResourceID = snapshot.Properties.CreationData.SourceResourceId;
                            string strSubstringToCheck = strSnapshotKey;
                            if (snapshot.Name.Contains(strSubstringToCheck))
                            {
                                // Lower-casing both ids makes the match case-insensitive, because
                                // resource ids may differ in letter case between listings.
                                if (strCreationDataSourceResourceID.ToLower() == diskInfo.strManagedDiskID.ToLower())
                                {
                                    AzureLogger.debugLow("Adding Snapshot [{0}] for Disk [{1}]", snapshot.Name, diskInfo.strName);
                                    SDiskInfoLib diskInfoLib = new SDiskInfoLib(snapshot);
                                    snapList.Add(diskInfoLib);
                                    continue;
                                }
                            }
                        }
                    }

                    return snapList;
                }
            }
            catch (Exception e)
            {
                // The exception is logged only at debug level and turned into a null result, the
                // same signal as an unparseable id.
                AzureLogger.debug("Failed to get snapshots, Exception [{0}]", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Works like the GUID branch above but uses the resource graph client and never returns
        /// null: on any exception the partial list is cleared and returned empty. A missing disk
        /// name or managed id returns every snapshot in the resource group unfiltered. Otherwise
        /// snapshots are listed per disk, then narrowed by name marker and tag value.
        /// </summary>
        public List<SDiskInfoLib> GetManagedDiskSnapshotsFromGraph(SDiskInfoLib diskInfo, string strSnapshotGUID, bool bSnapBackup, string resourceGroup, bool bValidateSnapshotGUID = true)
        {
            string strMethodName = "GetManagedDiskSnapshotsFromGraph";
            List<SDiskInfoLib> snapList = new List<SDiskInfoLib>();
            try
            {
                if (bValidateSnapshotGUID && string.IsNullOrEmpty(strSnapshotGUID))
                {
                    AzureLogger.error(strMethodName, "Snapshot GUID cannot be empty!");
                    return snapList;
                }

                if ((diskInfo == null) || string.IsNullOrEmpty(diskInfo.strName) || string.IsNullOrEmpty(diskInfo.strManagedDiskID))
                {
                    // This early return skips both the name marker filter and the GUID tag filter.
                    return GetResourceGraphClient().Snapshots.ListByResourceGroup(resourceGroup);
                }

                snapList = GetResourceGraphClient().Snapshots.ListForDisk(diskInfo.strManagedDiskID);

                // "_GXMD_" for regular snapshots, "_PELVEVEL_GXMD_SNAP_" when bSnapBackup is set;
                // the same key is used for the name check and the tag lookup.
                string strSnapshotKey = "_GXMD_";
                if (bSnapBackup == true)
                {
                    strSnapshotKey = "_PELVEVEL_GXMD_SNAP_";
                }

                // Filter by tags first to reduce the data size for iterations below
                //
                snapList = snapList.Where(snapshot => snapshot.strName.Contains(strSnapshotKey)).ToList();
                // An empty GUID is only reachable when bValidateSnapshotGUID is false. In that
                // case every marker-named snapshot for the disk is kept.
                if (!string.IsNullOrEmpty(strSnapshotGUID))
                {
                    List<SDiskInfoLib> modifiedDiskList = new List<SDiskInfoLib>();
                    foreach (SDiskInfoLib snapshot in snapList)
                    {
                        if (snapshot.diskTagList != null)
                        {
                            foreach (STagInfoLib tagInfoLib in snapshot.diskTagList)
                            {
                                // Tag name and value are both compared ignoring case. For example,
                                // a tag "_gxmd_" holding the GUID in upper case still matches. The
                                // inner loop stops at the first match, so a snapshot is added at
                                // most once.
                                if (string.Compare(tagInfoLib.strTagName, strSnapshotKey, true) == 0 && string.Compare(tagInfoLib.strTagValue, strSnapshotGUID, true) == 0)
                                {
                                    modifiedDiskList.Add(snapshot);
                                    break;
                                }
                            }
                        }
                    }
                    snapList = modifiedDiskList;
                }
            }
            catch(Exception e)
            {
                AzureLogger.Error(strMethodName, "Exception - [{0}]", e.ToString());
                // Clearing drops anything already filtered, so callers see either a complete
                // result or an empty one.
                snapList.Clear();
            }

            return snapList;
        }

        /// <summary>
        /// Delegates to SnapshotCommon, which resolves the source disk of the given snapshot id.
        /// </summary>
        public string GetSourceDiskForSnapshot(string strSnapshotID)
        {
            return SnapshotCommon.GetSourceDiskForSnapshot(strSnapshotID);
        }


        /// <summary>
        /// Splits an ARM resource id on '/'. For example,
        /// "/subscriptions/sub1/resourceGroups/rg1/providers/Microsoft.Compute/disks/d1" splits
        /// into "", "subscriptions", "sub1", "resourceGroups", "rg1", …, "d1". This gives group
        /// "rg1" and name "d1".
        /// </summary>
        public bool GetResourceNameAndGroupFromID(string strResourceID, out string strResourceGroup, out string strResourceName)
        {
            // The out values are reset first, so callers get empty strings rather than stale
            // values when parsing fails.
            strResourceGroup = "";
            strResourceName = "";

            string[] strResourceTokens = strResourceID.Split('/');
            if (strResourceTokens.Length == 0)
            {
                AzureLogger.error("Failed to parse resource ID [{0}]", strResourceID);
                return false;
            }

            // Fewer than five tokens means there is no resource group segment at index 4, so the
            // method fails and both outputs stay empty.
            if (strResourceTokens.Length < 5)
            {
                AzureLogger.error("Failed to extract resource group from the source disk ID [{0}]", strResourceID);
                return false;
            }

            strResourceGroup = strResourceTokens[4];
            // The name is always the last token. A trailing slash leaves that token empty, so the
            // name comes back empty while the method still returns true.
            strResourceName = strResourceTokens[strResourceTokens.Length - 1];

            return true;
        }



        /// <summary>
        /// Fills snapshotInfo for the snapshot taken from strSourceDiskID. A canonical set id is
        /// resolved directly. Any other id is passed to SnapshotCommon as a snapshot GUID, together
        /// with the optional resource group (empty by default). snapshotInfo stays null whenever
        /// the result is false.
        /// </summary>
        public bool GetManagedSnapshotInfoBySourceId(string strSourceDiskID, string snapshotSetId, bool bSnapBackup, out SManagedSnapshotInfoLib snapshotInfo, string strResourceGroup = "")
        {
            snapshotInfo = null;
            string strSnapshotGuid = snapshotSetId;
            if (AzureCommon.CanonicalSnapshotSet.IsCanonicalSnapshotSetId(snapshotSetId))
            {
                AzureLogger.Debug(nameof(GetManagedSnapshotInfoBySourceId), "Snapshot set id is a canonical snapshot set");
                AzureCommon.Compute.Snapshots.Snapshot snapshot = GetSnapshotBySourceDiskIdFromCanonicalSnapshotSetId(strSourceDiskID, snapshotSetId);
                // A canonical id with no match returns false right away instead of retrying as a
                // GUID, because a canonical id would never match a GUID tag.
                if (snapshot != null)
                {
                    snapshotInfo = new SManagedSnapshotInfoLib(snapshot);
                    return true;
                }
                else
                {
                    // We haven't found a matching snapshot, return false to let caller handle the situation.  Don't bother to go down non-canonical snapshot route
                    return false;
                }
            }

            return SnapshotCommon.GetManagedDiskSnapshotInfoForSnapshotGUID(strSourceDiskID, strSnapshotGuid, bSnapBackup, out snapshotInfo, strResourceGroup);
        }

        /// <summary>
        /// Deletes the VM's expired managed disk snapshots and returns false if any single deletion
        /// failed. It does not stop at the first failure, so one bad snapshot does not block the
        /// rest.
        /// </summary>
        public bool DeleteExpiredManagedDiskSnapshots(ref SVMInfoLib vmInfo, int nSnapshotExpiryInHours, List<string> snapshotGUIDsToSkip)
        {
            // The hard cap for the caller's expiry, in hours: 2 × 24 = 48.
            int 
                maxSnapshotExpiry = 2 * 24; // (hours)
            // Holds the registry override in days. It stays 0 unless the registry read changes it,
            // and a value of zero or below means snapshots with the "_PELVEVEL_GXMD_SNAP_" name
            // are never deleted.
            int intellisnapExpiry = 0;  // days

            // Get override for managed VM expiry settings (in days)
            PIWrapper.getRegistryValue(AZURE_SNAPSHOT_EXPIRY_DAYS, ref intellisnapExpiry, int.MinValue, int.MaxValue);
            // Converts the override from days to hours. For example, a registry value of 3 becomes
            // 72 hours, and a negative value stays negative, which still disables it.
            intellisnapExpiry = intellisnapExpiry * 24;

            // Requests above 48 hours are reduced to 48; for example, 72 becomes 48 while 24 stays
            // 24. The cap is applied before the V2 branch, so both paths use it.
            if (nSnapshotExpiryInHours > maxSnapshotExpiry)
            {
                nSnapshotExpiryInHours = maxSnapshotExpiry;
                AzureLogger.debug("Reducing snapshot expiry time for Managed VMs to [{0}] hours", nSnapshotExpiryInHours);
            }

            // Check if we need to use SDK Wrapper v2 with resource graph client to fetch snapshot data
            if (m_UseResourceGraphClient)
            {
                AzureLogger.debugLow("Using resource graph to fetch expired Managed Disk snapshots...");
                // The V2 path receives intellisnapExpiry already converted to hours.
                return DeleteExpiredManagedDiskSnapshots_V2(ref vmInfo, nSnapshotExpiryInHours, intellisnapExpiry, snapshotGUIDsToSkip);
            }

            // Only resource groups that hold one of the VM's disks are scanned, and each group's
            // list comes through the snapshot cache.
            var resourceGroupList = AzureUtils.GetResourceGroupSetFromDiskList(vmInfo.diskList);
            AzureLogger.debug("Deleting Expired Managed Disk snapshots for VM [{0}], Resource Groups [{1}], Expiry Time in Hours [{2}].", vmInfo.strName, string.Join(", ", resourceGroupList), nSnapshotExpiryInHours);

            // Log skip list
            AzureLogger.debugLow("Ignoring snapshots with the following GUIDs: [{0}]", string.Join(", ", snapshotGUIDsToSkip));

            // All snapshots from azure
            //
            var candidateSnapshots = GetAllManagedSnapshots(ref resourceGroupList).Where(s => s.Name.Contains("_GXMD_"));
            // The candidate query keeps names containing "_GXMD_". This also includes
            // "_PELVEVEL_GXMD_SNAP_" names, because that string contains "_GXMD_"; the loop below
            // treats those separately.
            var expiredSnapshotsToDelete = new List<Snapshot>();

            // Performance Optimizations: Prior logic would look at the snapshot's disk propety disk.SourceResourceUID. In order
            // to get this property, first azure would go to the disk, then make another query to get the tags, and then you
            // would go back to the snapshot to get the tags object.
            //
            // With the below logic, I first bring the subset of disk snapshots we care about in a list variable. I then bring in all of the 
            // managed disks in a list variable. I then join the results of both queries to bring the snapshot objects for the disk we we care about.
            //
            foreach (var snap in candidateSnapshots)
            {
                // The creation time in UTC is used only for the age check on marker snapshots.
                var creationTimeUtc = AzureUtils.GetUTCDateTimeFromISO8601(snap.Properties.TimeCreated);

                // Check if this is an intellisnap snapshot (i.e. taken by the backup services)
                if (snap.Name.Contains("_PELVEVEL_GXMD_SNAP_"))
                {
                    // Skip deletion if override action is not defined
                    if (intellisnapExpiry <= 0)
                    {
                        // Without a positive override, snapshots whose name has
                        // "_PELVEVEL_GXMD_SNAP_" are never candidates.
                        continue;
                    }

                    // Get the time this snapshot was taken
                    // Skip deletion if snapshot has not expired
                    if ((DateTime.Now.ToUniversalTime() - creationTimeUtc).TotalHours < intellisnapExpiry)
                    {
                        // Marker snapshots younger than the override are skipped. Older ones still
                        // face the regular hour limit below, so they must pass both. For example,
                        // with a 72-hour override and a 48-hour limit, a 60-hour-old snapshot is
                        // kept and an 80-hour-old one is deleted.
                        continue;
                    }
                }

                // Get snapshot guid tag value from managed snapshot
                string strSnapshotGUID = snap.Tags?.ContainsKey("_GXMD_") ?? false ? snap.Tags["_GXMD_"] : "";
                if (string.IsNullOrEmpty(strSnapshotGUID) && (snap.Tags?.ContainsKey("_PELVEVEL_GXMD_SNAP_") ?? false))
                {
                    strSnapshotGUID = snap.Tags["_PELVEVEL_GXMD_SNAP_"];
                }

                // Snapshots without a GUID tag are always candidates. The skip list check uses
                // List.Contains, which compares strings exactly and with case.
                if (string.IsNullOrEmpty(strSnapshotGUID) || !snapshotGUIDsToSkip.Contains(strSnapshotGUID))
                {
                    expiredSnapshotsToDelete.Add(snap);
                }
                else
                {
                    AzureLogger.debug("Skipping snapshot [{0}] with GUID [{1}] because it is on the skip list", snap.Name, strSnapshotGUID);
                }
            }

            // The VM's disk ids are lower-cased here so the match against snapshot source ids
            // below ignores case.
            List<string> vmManagedDisks = new List<string>();
            foreach (var disk in vmInfo.diskList)
            {
                vmManagedDisks.Add(disk.strManagedDiskID.ToLower());
            }

            // This limits deletion to snapshots taken from this VM's own disks, since a resource
            // group can hold snapshots of other VMs. Snapshots without CreationData are dropped.
            var filteredSnapshots = expiredSnapshotsToDelete.Where(s => s.Properties?.CreationData != null && vmManagedDisks.Contains(s.Properties?.CreationData.SourceResourceId.ToLower()));

            bool bDeleteSnapSuccess = true;
            foreach (var snap in filteredSnapshots)
            {
                AzureLogger.debugLow("Checking snapshot [{0}] is expired", snap.Name);
                var creationTimeUtc = AzureUtils.GetUTCDateTimeFromISO8601(snap.Properties.TimeCreated);

                var snapshotAge = DateTime.Now.ToUniversalTime() - creationTimeUtc;

                // The comparison is strict, so with a 48-hour limit a snapshot exactly 48.0 hours
                // old is kept.
                if (snapshotAge.TotalHours > nSnapshotExpiryInHours)
                {
                    AzureLogger.debug("Deleting snapshot [{0}]", snap.Name);
                    // The resource group comes from the snapshot's own id, because it can differ
                    // from the group of the disk it was taken from.
                    SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(snap.Id);
                    if (!DeleteManagedDiskSnapshotByName(resourceInfo.resourceGroup, snap.Name))
                    {
                        bDeleteSnapSuccess = false;
                    }
                }
            }

            return bDeleteSnapSuccess;
        }


        /// <summary>
        /// Graph-based version of the expiry sweep. It lists snapshots per VM disk instead of
        /// scanning resource groups, and never uses the snapshot cache. Unlike the other path, a
        /// snapshot is deleted only if a GUID tag was found for it, so untagged snapshots are
        /// always kept.
        /// </summary>
        private bool DeleteExpiredManagedDiskSnapshots_V2(ref SVMInfoLib vmInfo, int nSnapshotExpiryInHours, int intellisnapExpiry, List<string> snapshotGUIDsToSkip)
        {
            string strMethod = "DeleteExpiredManagedDiskSnapshots_V2";
            List<SDiskInfoLib> expiredSnapshots = new List<SDiskInfoLib>();

            // Collect snapshots for all VM disks
            //
            foreach (SDiskInfoLib disk in vmInfo.diskList)
            {
                List<SDiskInfoLib> results = GetResourceGraphClient().Snapshots.ListForDisk(disk.strManagedDiskID);
                if ((results != null) && (results.Count > 0))
                {
                    expiredSnapshots.AddRange(GetResourceGraphClient().Snapshots.ListForDisk(disk.strManagedDiskID));
                }
            }

            // A VM with no snapshots on any disk counts as success.
            if (expiredSnapshots.Count == 0)
            {
                return true;
            }

            AzureLogger.Debug(strMethod, "Deleting Expired Managed Disk snapshots for VM [{0}], Expiry Time in Hours [{1}].", vmInfo.strName, nSnapshotExpiryInHours);

            // Log skip list
            AzureLogger.Debug(strMethod, "Ignoring snapshots with the following GUIDs: [{0}]", string.Join(", ", snapshotGUIDsToSkip));
            // Names containing "_GXMD_" include the "_PELVEVEL_GXMD_SNAP_" ones, which are handled
            // by the else branch below.
            expiredSnapshots = expiredSnapshots.Where(s => s.strName.Contains("_GXMD_")).ToList();

            List<SDiskInfoLib> expiredSnapshotsToDelete = new List<SDiskInfoLib>();

            foreach (SDiskInfoLib snapshot in expiredSnapshots)
            {
                // Staying null means "not a candidate". A GUID is set only when the matching tag
                // is found and, for marker snapshots, when the override age is also reached.
                string strSnapshotGUID = null;

                // Regular snapshots take their GUID from the "_GXMD_" tag, compared ignoring case.
                // Marker snapshots need a positive override and an age at or above it (the inverse
                // of the other path's skip test) before their "_PELVEVEL_GXMD_SNAP_" tag is read.
                if (!snapshot.strName.Contains("_PELVEVEL_GXMD_SNAP_"))
                {
                    // Get snapshot guid tag value from managed snapshot
                    foreach (STagInfoLib tagInfoLib in snapshot.diskTagList ?? Enumerable.Empty<STagInfoLib>())
                    {
                        if (string.Compare(tagInfoLib.strTagName, "_GXMD_", true) == 0)
                        {
                            strSnapshotGUID = tagInfoLib.strTagValue;
                            break;
                        }
                    }
                }
                else
                {
                    // Skip deletion if override action is not defined
                    if (intellisnapExpiry > 0)
                    {
                        // Get the time this snapshot was taken
                        // Skip deletion if snapshot has not expired
                        DateTime markerCreatedTimestamp;
                        if (DateTime.TryParse(snapshot.strCreatedTimestamp, out markerCreatedTimestamp) && (DateTime.Now.ToUniversalTime() - markerCreatedTimestamp).TotalHours >= intellisnapExpiry)
                        {
                            // Get snapshot guid tag value from managed snapshot
                            foreach (STagInfoLib tagInfoLib in snapshot.diskTagList ?? Enumerable.Empty<STagInfoLib>())
                            {
                                if (string.Compare(tagInfoLib.strTagName, "_PELVEVEL_GXMD_SNAP_", true) == 0)
                                {
                                    strSnapshotGUID = tagInfoLib.strTagValue;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Snapshots without a GUID fall out here. Those with one are deleted unless the
                // GUID is exactly on the skip list.
                if (!string.IsNullOrEmpty(strSnapshotGUID))
                {
                    if (!snapshotGUIDsToSkip.Contains(strSnapshotGUID))
                    {
                        expiredSnapshotsToDelete.Add(snapshot);
                    }
                    else
                    {
                        AzureLogger.Debug(strMethod, "Skipping snapshot [{0}] with GUID [{1}] because it is on skip list", snapshot?.strName, strSnapshotGUID ?? " ");
                    }
                }
            }

            // We need the below separate loop as we can not break off the above loop as we don't want to skip snapshots with empty GUIds
            //
            int nDeletedCount = 0;
            bool bDeleteSnapSuccess = true;
            foreach (SDiskInfoLib snapshot in expiredSnapshotsToDelete)
            {
                // The current time is read for each snapshot, so a long deletion run measures
                // every age against a fresh clock.
                DateTime nowTimestamp = DateTime.Now.ToUniversalTime();
                // An empty or unparseable creation time skips only that snapshot and does not
                // affect the returned result.
                if (string.IsNullOrEmpty(snapshot.strCreatedTimestamp))
                {
                    AzureLogger.Error(strMethod, "Found empty created timestamp for disk snapshot. Skipping ...");
                    continue;
                }
                DateTime createdTimestamp;
                if (!DateTime.TryParse(snapshot.strCreatedTimestamp, out createdTimestamp))
                {
                    AzureLogger.Error(strMethod, "Could not parse snapshot [{0}] created timestamp [{1}] to DateTime value", snapshot?.strName, snapshot?.strCreatedTimestamp ?? " ");
                    continue;
                }

                TimeSpan duration = nowTimestamp.Subtract(createdTimestamp);
                // The limit is strict, as on the other path: an age equal to
                // nSnapshotExpiryInHours is not deleted.
                if (duration.TotalHours > nSnapshotExpiryInHours)
                {
                    AzureLogger.Debug(strMethod, "Deleting snapshot [{0}] at time [{1}] with creation timestamp [{2}]",
                        snapshot.strName, nowTimestamp.ToString(), createdTimestamp.ToString());
                    // The resource group for the delete call is parsed from the entry's
                    // strManagedDiskID.
                    SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(snapshot.strManagedDiskID);
                    // nDeletedCount is only logged. The return value depends only on whether any
                    // deletion failed.
                    if (DeleteManagedDiskSnapshotByName(resourceInfo.resourceGroup, snapshot.strName))
                    {
                        nDeletedCount++;
                    }
                    else
                    {
                        bDeleteSnapSuccess = false;
                    }
                }
            }

            AzureLogger.Debug(strMethod, "Successfully deleted [{0}] snapshots", nDeletedCount);

            return bDeleteSnapSuccess;
        }

        /// <summary>
        /// Concatenates the per-group lists. Groups that are missing or fail to enumerate return
        /// null and are skipped, so the result may cover only some of the groups.
        /// </summary>
        private List<Snapshot> GetAllManagedSnapshots(ref List<string> resourceGroupList)
        {
            List<Snapshot> snapshots = new List<Snapshot>();

            foreach (string resourceGroup in resourceGroupList)
            {
                List<Snapshot> groupSnapshots = GetAllManagedSnapshots(resourceGroup);
                if (groupSnapshots != null)
                {
                    snapshots.AddRange(groupSnapshots);
                }
            }

            return snapshots;
        }

        /// <summary>
        /// Returns the snapshots of one resource group, served from c_ResGroupSnapCache while
        /// IsCacheValid holds, or null if the group is missing or anything throws. The existence
        /// check runs before the cache, so every call makes one remote check even when the cached
        /// list is then used. The whole fetch runs under c_ResGroupSnapCacheLock, so concurrent
        /// callers for any group wait for the enumeration to finish.
        /// </summary>
        public List<Snapshot> GetAllManagedSnapshots(string resourceGroup)
        {
            try
            {
                if (!string.IsNullOrEmpty(resourceGroup) && !GetResoureClient().ResourceGroups.CheckExistence(resourceGroup))
                {
                    AzureLogger.Error("GetAllManagedSnapshots", "Resource Group [{0}] is not found. Unable to fetch snapshots.", resourceGroup);
                    return null;
                }
            }
            catch(Exception ex)
            {
                AzureLogger.Error("GetAllManagedSnapshots", "Exception - [{0}]", ex.ToString());
                return null;
            }

            var resgroup = resourceGroup;

            // The cache key joins the subscription id and the group, for example "sub1\rg1", or
            // "sub1\default" for an empty group. This keeps entries from different subscriptions
            // apart.
            if (string.IsNullOrEmpty(resgroup))
            {
                resgroup = m_connection.GetSubscriptionId() + @"\default";
            }
            else
            {
                resgroup = m_connection.GetSubscriptionId() + @"\" + resourceGroup;
            }

            // Tracks whether this call holds the entry's lockObj, so the catch block releases it
            // only if it was actually taken.
            bool bHoldingCacheLock = false;

            // For performance reasons, we will cache the list of snapshots per resource group
            //
            try
            {
                lock (c_ResGroupSnapCacheLock)
                {
                    if (c_ResGroupSnapCache.ContainsKey(resgroup))
                    {
                        // A valid entry returns the cached list object itself, shared by all
                        // callers. Callers narrow it with ToList rather than changing it.
                        if (c_ResGroupSnapCache[resgroup].IsCacheValid())
                        {
                            AzureLogger.debug("Using cached snapshot list for resource group [{0}]", resgroup);
                            return c_ResGroupSnapCache[resgroup].snapshotList;
                        }

                        AzureLogger.debug("Cached snapshot list for resource group [{0}] has expired, resyncing list from Azure cloud", resgroup);
                        // A stale entry is removed and rebuilt below, so an expired list is never
                        // returned.
                        c_ResGroupSnapCache.Remove(resgroup);
                    }

                    // Add a new entry
                    //
                    c_ResGroupSnapCache[resgroup] = new ResourceGroupSnapshotObj();
                    // The per-entry lock is taken while c_ResGroupSnapCacheLock is already held,
                    // and it is held until the new list is stored.
                    Monitor.Enter(c_ResGroupSnapCache[resgroup].lockObj);
                    bHoldingCacheLock = true;

                    Stopwatch snapshotEnumTimer = new Stopwatch();
                    snapshotEnumTimer.Start();

                    // Get the snapshots from azure cloud APIs
                    List<Snapshot> snapsInfo;
                    // The list is fetched by the plain resource group name; the
                    // subscription-prefixed key is used only for the cache.
                    SnapshotCommon.GetAllSnapshots(resourceGroup, out snapsInfo);

                    snapshotEnumTimer.Stop();
                    TimeSpan ts = snapshotEnumTimer.Elapsed;

                    // Formats the elapsed time with hundredths of a second; for example, 1 s 234
                    // ms becomes "00:00:01.23".
                    string time = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                        ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);

                    AzureLogger.debug("Snapshot enumeration for resource group [{0}] took [{1}]", resgroup, time);

                    // Add the result to the cache
                    //
                    c_ResGroupSnapCache[resgroup].snapshotList = snapsInfo;
                    // lastSyncedTime is stored in local time. It is the timestamp from which the
                    // entry's validity is measured.
                    c_ResGroupSnapCache[resgroup].lastSyncedTime = DateTime.Now;

                    Monitor.Exit(c_ResGroupSnapCache[resgroup].lockObj);
                    bHoldingCacheLock = false;
                    return c_ResGroupSnapCache[resgroup].snapshotList;
                }
            }
            catch(Exception ex)
            {
                // On failure the new entry is removed, so the next call fetches again instead of
                // finding an entry without a list.
                AzureLogger.Error("GetAllManagedSnapshots", "Exception - [{0}]", ex.ToString());

                lock (c_ResGroupSnapCacheLock)
                {
                    if (c_ResGroupSnapCache.ContainsKey(resgroup))
                    {
                        if (bHoldingCacheLock) // Exit lock as we're removing the entry
                        {
                            Monitor.Exit(c_ResGroupSnapCache[resgroup].lockObj);
                            bHoldingCacheLock = false;
                        }

                        c_ResGroupSnapCache.Remove(resgroup);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Merges the image's data disks into the deploy disk list, matched by LUN (nUnitNumber).
        /// Returns true when there is nothing to merge. On an exception it returns false and leaves
        /// the message in m_lastErrorString, and any disks already overridden stay changed.
        /// </summary>
        protected bool PopulatePublicImageRequiredDataDisks(ref SVMInfoLib vmInfo, SVMInfoLib templateInfo)
        {
            try
            {
                // Initialize template public image data disks if there are any

                if (templateInfo.diskList?.Count > 0)
                {
                    var publicImageDataDisks = new List<SDiskInfoLib>();
                    // Three scenarios to handle here
                    // 1. Public image data disk is also explicity specified via deploy settings - override the data disk info in deploy settings with image's data disk info (See REQ 1)
                    // 2. Public image data disk is not specified in deploy settings, add the data disks from the public image (See REQ2)
                    // 3. Deploy settings specify more data disks than the public image itself, keep the specified deploy settings data disks along with the image's data disks from REQ 2

                    AzureLogger.Debug(nameof(PopulatePublicImageRequiredDataDisks), "Public image [{0}] requires [{1}] data disks to be created from the image", templateInfo.strID, templateInfo.diskList.Count);

                    // REQ 1 & 2
                    foreach (var imageDataDisk in templateInfo.diskList)
                    {
                        // Check for explicitly specified data disk that matches image data disk's LUN
                        var deployDataDisk = vmInfo.diskList.FirstOrDefault((deployDisk) => !deployDisk.isOSDisk && deployDisk.nUnitNumber == imageDataDisk.nUnitNumber);
                        // A deploy data disk on an image disk's LUN keeps its other settings. It
                        // gets a unique name from its label, Standard_LRS storage and
                        // createFromImage, so it is created from the image's disk.
                        if (deployDataDisk != null)
                        {
                            // Deploy setting requests a data disk being added with the same LUN as a disk built into the public image. Override the specified settings to meet the requirements for creating disks from an image
                            deployDataDisk.strDiskLabel = GetUniqueManagedDiskName(deployDataDisk.strDiskLabel, vmInfo.strHostedService, false, false);
                            deployDataDisk.strName = deployDataDisk.strDiskLabel;
                            deployDataDisk.strStorageAccountType = "Standard_LRS";
                            deployDataDisk.createFromImage = true;
                            AzureLogger.Debug(nameof(PopulatePublicImageRequiredDataDisks), "Overriding specified data disk properties for LUN [{0}] with required image data disk properties", deployDataDisk.nUnitNumber);
                        }
                        else
                        {
                            // No matching deploy setting, add the image data disk to ensure creation from image is a success
                            var diskName = $"{vmInfo.strName}_DataDisk_{imageDataDisk.nUnitNumber}";

                            // A LUN the deploy settings don't cover gets a copy of the image disk,
                            // named from the VM and LUN (for example "vm1_DataDisk_2"), made
                            // unique within strHostedService.
                            var diskInfo = new SDiskInfoLib(imageDataDisk);
                            diskInfo.strDiskLabel = GetUniqueManagedDiskName(diskName, vmInfo.strHostedService, false, false);
                            diskInfo.strName = diskInfo.strDiskLabel;
                            diskInfo.strStorageAccountType = "Standard_LRS";
                            diskInfo.createFromImage = true;
                            AzureLogger.Debug(nameof(PopulatePublicImageRequiredDataDisks), "Adding image data disk properties for LUN [{0}]", diskInfo.nUnitNumber);
                            publicImageDataDisks.Add(diskInfo);
                        }
                    }

                    // Add image data disks to deploy settings
                    if (publicImageDataDisks.Count > 0)
                    {
                        // New disks are collected during the loop and added afterwards, so the LUN
                        // lookup only searches the original deploy disks. The list is then sorted
                        // by LUN; for example, LUNs 3, 0, 1 become 0, 1, 3.
                        vmInfo.diskList.AddRange(publicImageDataDisks);
                        // Redorder the list to maintain proper LUN ordering
                        vmInfo.diskList = vmInfo.diskList.OrderBy((item) => item.nUnitNumber).ToList();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                AzureLogger.Error(nameof(PopulatePublicImageRequiredDataDisks), "Exception - [{0}]", e.ToString());
                m_lastErrorString = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Prepares vmInfo for deployment. It fills empty fields with defaults, then fails with
        /// m_lastErrorString set when the VM exists, the template is unknown, or (for unmanaged
        /// VMs) the storage account or vhds container is missing. vmInfo is changed in place even
        /// when the method returns false.
        /// </summary>
        public bool ValidateVMInfoForDeploy(ref SVMInfoLib vmInfo, string templateId, bool useExistingOSDisk, bool bRestoreAsManagedVM)
        {
            // Check to see if either is even empty.  If they are at this point, 
            // just set the two name to be the same.
            // This is so we don't hit [parameter] must be defined exceptions from deep within
            // the Compute SDK.
            //
            if (string.IsNullOrEmpty(vmInfo.strHostedService))
            {
                //one of them is empty.
                //set the really important one - strHostedService, to the other one - strName
                vmInfo.strHostedService = vmInfo.strName;
            }

            // The DNS host name defaults to the VM name, as the hosted service name does just
            // above.
            if (string.IsNullOrEmpty(vmInfo.strDNSHostName))
            {
                //DNS name is emptry. Not so important per se - but will fail anyway.
                vmInfo.strDNSHostName = vmInfo.strName;
            }

            // If VM size was not specified fill it with the default one.
            //
            if (string.IsNullOrEmpty(vmInfo.strSize))
            {
                // The default size applies only when none was given. A given size is kept as
                // written.
                vmInfo.strSize = "Standard_A1_v2";
            }

            // Search for the requested VM size in  the list of available sizes to get the full name.
            // (As the user might have specified the memory size instead)
            //
            List<SVMSizeInfoLib> sizesAvailable = new List<SVMSizeInfoLib>();

            // When no sizes are returned for the location, the failure is only logged and
            // validation continues.
            sizesAvailable = GetAvailableVMSizesInLocation(vmInfo.strLocation);
            
            if (sizesAvailable.Any() == false)
            {
                AzureLogger.debugLow("Could not get available VM sizes in the given location"); 
            }
            else
            {
                string vmSize = vmInfo.strSize;
                sizesAvailable.Exists(x => x.Id.Equals(vmSize) && x.bAcceleratedNetworkingCompatible);
            }

            // When calling create deployment, we need to specify the location.  (Create/update a cloud service)
            // But, we don't have this info when it is a restore.  So we need to 
            // infer the location from the storage account we'll be using.
            // So, get the resource group location.
            if (string.IsNullOrEmpty(vmInfo.strLocation))
            {
                // The location defaults to that of the resource group named by strHostedService.
                // That field was filled from strName above when empty, so this step depends on it.
                vmInfo.strLocation = m_resourceManagement.GetResourceGroupLocation(vmInfo.strHostedService);
            }

            // An existing VM with the same name in the same resource group stops the deploy before
            // any template or storage work.
            if (CheckVMExists(vmInfo.strHostedService, vmInfo.strName))
            {
                AzureLogger.error("VM already exists in resource group");
                m_lastErrorString = "VM already exists";
                return false;
            }

            // If the template image is private, set restore as managed flag - true.
            if (AzureUtils.IsPrivateImageTemplate(templateId))
            {
                // A private image template forces the managed path for the rest of this call. That
                // means image data disks are added and the storage account checks are skipped.
                bRestoreAsManagedVM = true;
                AzureLogger.debug("Provided template image is private. Proceeding to create Managed VM...");
            }

            if (!useExistingOSDisk)
            {

                // Make sure that the template name is a valid one.
                //
                SVMInfoLib templateInfo = GetTemplateInfo(vmInfo.strLocation, templateId, 0, 0);
                // A null template, or one without a name, fails validation. The guest OS name is
                // copied only from a valid template.
                if ((templateInfo == null) || (string.IsNullOrEmpty(templateInfo.strName)))
                {
                    AzureLogger.error("Unable to find template [{0}]", templateId);
                    m_lastErrorString = "Template is invalid or not available";
                    return false;
                }
                vmInfo.strGuestOSName = templateInfo.strGuestOSName;

                // If public image has data disks add them to the disk list
                //
                if (bRestoreAsManagedVM)
                {
                    // Image data disks are merged only for managed restores that do not reuse an
                    // existing OS disk.
                    if (!PopulatePublicImageRequiredDataDisks(ref vmInfo, templateInfo))
                    {
                        return false;
                    }
                }
            }

            if (!bRestoreAsManagedVM)
            {
                // Unmanaged VMs store their blobs in a storage account, so the account must exist
                // and the vhds container must be created or already present.
                SStorageAccountInfoLib storageInfo = m_storage.GetStorageAccountInfo(vmInfo.strStorageAccount);
                if ((storageInfo == null) || (string.IsNullOrEmpty(storageInfo.strName)))
                {
                    m_lastErrorString = "Storage account is not present in resource group";
                    AzureLogger.error("Unable to find storage account [{0}]", vmInfo.strStorageAccount);
                    return false;
                }

                // Create or use existing container to store the blobs.
                //
                if (m_storage.CreateStorageAccountContainer(vmInfo.strStorageAccount, vhdsContainerName) == false)
                {
                    m_lastErrorString = "Failed to create vhds container in storage account";
                    AzureLogger.error("Unable to create vhds container [{0}] on storage account [{1}]", vhdsContainerName, vmInfo.strStorageAccount);
                    return false;
                }
            }

            return true;
        }
    }
}
