/*
 * Wraps restore point, disk and virtual machine operations in methods that return true or false,
 * log through AzureLogger and keep the last error text and code for callers to read. Most methods
 * hand off to the helper objects RPCOps, ManagedDiskOps, VMOps and SnapshotCommon, or to the
 * resource graph client, and add checks, cleanup or error mapping around the call. Restore point
 * collections made by CreateRestorePointCollectionForVM get a CV-LastUpdated tag, and
 * CleanupEmptyRestorePointsCollections reads that tag to decide which collections are old enough
 * to delete. Deleting a restore point first revokes the access tokens of its disk restore points.
 * SignalTimeToQuit sets a shared quit flag, passes it to each helper and can cancel the shared
 * CancellationTokenSource.
 */
using System;
using AzureSDKWrapper.AzureCommon;
using CVVSWrapperLibManaged;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
using System.Globalization;

namespace AzureSDKWrapper
{
    internal partial class AzureResourceCompute : AzureResourceBase, IAzureCompute, ILastErrorInfoCallback
    {
        //
        // Cleanup restore point collections with no restore points
        //
        public bool CleanupEmptyRestorePointsCollections(int ageThresholdHours, bool bIgnoreLastCleanupTime = false)
        {
            //
            // Enforce a minimum age threshold of 24 hours so we don't delete a restore point
            // collection that is brand new and still being created
            //
            if (ageThresholdHours < 24)
            {
                // The threshold is raised, never lowered: a caller asking for 10 hours gets 24,
                // and a caller asking for 48 keeps 48.
                ageThresholdHours = 24;
            }

            // The subscription id is the value name under which the last cleanup time is stored,
            // so each subscription is throttled on its own.
            string subId = m_connection.GetSubscriptionId();

            //
            // Optionally skip the clean up request if we've done this too recently
            //
            if (!bIgnoreLastCleanupTime)
            {
                // Seeded with the current time and passed by ref, so the check can hand back the
                // time used in the skip message below.
                DateTime nextAttempt = DateTime.UtcNow;

                // The interval is RPCCleanupIntervalInDays, compared against the timestamp that
                // the registry write below saves for this subscription.
                if (!IsTimeToCleanupRestorePointCollection(subId, RPCCleanupIntervalInDays, ref nextAttempt))
                {
                    AzureLoggerSingleton.Instance.Debug(nameof(CleanupEmptyRestorePointsCollections),
                                                        "Skipping empty restore point collection cleanup requests on this proxy until after [{0}]",
                                                        nextAttempt.ToString("o", CultureInfo.InvariantCulture));
                    // A skipped run counts as success, so callers can't tell a throttled call from
                    // a finished cleanup by the return value.
                    return true;
                }
            }

            //
            // Save this off right away before we send a new bunch of requests
            //
            PIWrapper.setRegistryValueInSection(PIWrapper.MakeVirtualServerSubSection("LastRPCCleanupTimestamps"), subId, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));

            // Maps collection Id to the age in hours read from its CV-LastUpdated tag. It is
            // filled during the filtering below and read only to print the age when a collection
            // is deleted, so collections without a readable tag log "Unknown".
            Dictionary<string, double> collectionAges = new Dictionary<string, double>();

            // Any exception from listing, filtering or deleting ends the whole run with false and
            // leaves its message in m_lastErrorString. The saved cleanup timestamp is not rolled
            // back.
            try
            {
                AzureLogger.Debug(nameof(CleanupEmptyRestorePointsCollections),
                                  "Deleting empty restore point collections that have not been updated in [{0}] hours",
                                  ageThresholdHours);


                //
                // Get all restore point collections - prefer the resource graph api since it is much much faster
                //
                List<AzureSDKWrapper.AzureCommon.Compute.Models.RestorePointCollection> restorePointCollectionList = null;

                // Both branches end with only collections whose names start with GX_BACKUP_RPC_.
                // The graph query filters by prefix itself, and the REST listing is filtered by
                // hand below.
                if (m_UseResourceGraphClient)
                {
                    // Unlike the REST branch, a failure here is not checked through a return flag.
                    // A null list simply skips the later steps, and a thrown exception is caught
                    // below.
                    restorePointCollectionList = GetResourceGraphClient().RestorePointCollections.ListForNamePrefix("GX_BACKUP_RPC_");
                }
                else
                {
                    // Passing null as the resource group lists collections across the whole
                    // subscription. Only a false return ends the method here, and a successful
                    // empty list falls through to the final return true.
                    if (!RPCOps.GetAllRestorePointCollections(null, out restorePointCollectionList))
                    {
                        AzureLogger.Error(nameof(CleanupEmptyRestorePointsCollections), "Error getting restore point collection list");
                        return false;
                    }

                    // The prefix match ignores case, so a collection named gx_backup_rpc_... is
                    // also a candidate for deletion.
                    if ((restorePointCollectionList != null) && (restorePointCollectionList.Any()))
                    {
                        //
                        // Restore point collection names take the form of "GX_BACKUP_RPC_<VM GUID>_YYYYMMDDHHNNSS"
                        //
                        restorePointCollectionList = (from collection in restorePointCollectionList
                                                      where collection.Name.StartsWith("GX_BACKUP_RPC_", StringComparison.InvariantCultureIgnoreCase)
                                                      select collection).ToList();
                    }
                }

                // The filter keeps a collection unless it has a CV-LastUpdated tag that parses to
                // a time less than ageThresholdHours ago. Collections with no tags, with tags but
                // no CV-LastUpdated, or with a value that fails to parse all stay in the list.
                if ((restorePointCollectionList != null) && (restorePointCollectionList.Any()))
                {
                    //
                    // Filter on restore point collections that have not been updated in the specified number of hours
                    //
                    restorePointCollectionList = restorePointCollectionList.Where(collection =>
                    {
                        // A collection with an empty or null Tags dictionary skips this block and
                        // is kept by the return true below.
                        if (collection.Tags?.Any() == true)
                        {
                            // All returns false only when the lambda returns false, and that
                            // happens only for a CV-LastUpdated tag younger than the threshold.
                            // Every other tag returns true, so a collection's other tags never
                            // cause it to be skipped.
                            return collection.Tags.All(tag =>
                            {
                                // The key comparison is ordinal and case-sensitive, so a tag named
                                // cv-lastupdated is treated as an ordinary tag and does not
                                // protect the collection.
                                if (tag.Key.Equals("CV-LastUpdated"))
                                {
                                    AzureLogger.DebugLow(nameof(CleanupEmptyRestorePointsCollections),
                                                         "Found RPC [{0}] CV-LastUpdated tag with value [{1}]",
                                                         collection.Name,
                                                         tag.Value);
                                    //
                                    // We expect ISO8601 format (round trip format)
                                    //
                                    if (DateTime.TryParse(tag.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime rpcLastUpdated))
                                    {
                                        //
                                        // Should be in utc already, just to be safe
                                        //
                                        double lastUpdatedAgeHours = (DateTime.UtcNow - rpcLastUpdated.ToUniversalTime()).TotalHours;

                                        AzureLogger.DebugLow(nameof(CleanupEmptyRestorePointsCollections),
                                                             "Last updated [{0}] hours ago",
                                                             lastUpdatedAgeHours);

                                        // The comparison is strict, so a collection exactly
                                        // ageThresholdHours old stays a candidate.
                                        if (lastUpdatedAgeHours < ageThresholdHours)
                                        {
                                            AzureLogger.Debug(nameof(CleanupEmptyRestorePointsCollections),
                                                              "RPC [{0}] was updated within the last [{1}] hour(s).  Skipping RPC",
                                                              collection.Name,
                                                              ageThresholdHours);
                                            return false;
                                        }

                                        // Only collections that pass the age check are recorded,
                                        // keyed by resource Id. The delete log later reads the age
                                        // back by the same Id.
                                        collectionAges.Add(collection.Id, lastUpdatedAgeHours);
                                    }
                                }
                                else
                                {
                                    AzureLogger.DebugLow(nameof(CleanupEmptyRestorePointsCollections), "Did not find CV last updated tag for RPC [{0}]. Adding to RP count list", collection.Name);
                                }

                                return true;
                            });
                        }

                        //
                        // Collections with no tags are older than the pruning change so also include them
                        // NOTE: this filter is only useful the first time this is run - after that, all 
                        // RPCs created by this update will have tags
                        //
                        AzureLogger.DebugLow(nameof(CleanupEmptyRestorePointsCollections), "RPC [{0}] has no tags.  Adding to RP count list", collection.Name);
                        // Reached for collections without tags. The lambda returns before this
                        // line when tags exist, so the message never appears for tagged
                        // collections.
                        return true;
                    }).ToList();

                    // The count is of candidates only. Whether each candidate is deleted depends
                    // on its restore point count in the loop below.
                    AzureLogger.Debug(nameof(CleanupEmptyRestorePointsCollections),
                                      "Found [{0}] restore point collections older than [{1}] hours or with no last updated tag ",
                                      restorePointCollectionList?.Count ?? 0,
                                      ageThresholdHours);
                }

                //
                // Iterate through all matching collections and delete ones with no restore points
                //
                if ((restorePointCollectionList != null) && (restorePointCollectionList.Any()))
                {
                    // A collection is deleted only when listing its restore points succeeds and
                    // returns null or none. A failed listing leaves the collection alone, so
                    // listing errors never cause a delete.
                    foreach (AzureSDKWrapper.AzureCommon.Compute.Models.RestorePointCollection collection in restorePointCollectionList)
                    {
                        if (RPCOps.GetRestorePoints(collection.ResourceGroup, collection.Name, out List<RestorePoint> restorePoints))
                        {
                            if ((restorePoints == null) || (restorePoints.Count == 0))
                            {
                                // Stays Unknown for collections that had no parseable
                                // CV-LastUpdated tag, because only those with one were added to
                                // collectionAges.
                                string ageStr = "Unknown";

                                if (collectionAges.TryGetValue(collection.Id, out double age))
                                {
                                    // Formatted with one decimal place, so an age of 30.04 hours
                                    // logs as 30.0.
                                    ageStr = age.ToString("0.0", CultureInfo.InvariantCulture);
                                }

                                AzureLogger.Debug(nameof(CleanupEmptyRestorePointsCollections),
                                                  "Deleting empty restore point collection [{0}], last updated [{1}] hours ago",
                                                  collection.Name,
                                                  ageStr);
                                //
                                // Force the delete in case there are disk restore points in the collection
                                //
                                bool bForceDelete = true;
                                // The force flag is true here but false in the public
                                // DeleteRestorePointCollection, so only this cleanup path forces
                                // the delete.
                                RPCOps.RPCRESTOps.DeleteRestorePointCollection(collection.ResourceGroup, collection.Name, bForceDelete);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.Error(nameof(CleanupEmptyRestorePointsCollections), "Exception - [{0}]", e.ToString());
                return false;
            }

            return true;
        }

        //
        // Given a restore point collection Id, return restore point collection information
        //
        public bool GetRestorePointCollection(string restorePointCollectionId, bool bIncludeChildren, out RestorePointCollection restorePointCollection)
        {
            // Splits the full resource id into its group and name parts and then does the same
            // lookup as the name-based overload below.
            AzureUtils.GetResourceNameAndGroupFromID(restorePointCollectionId, out string resourceGroup, out string resourceName);
            return RPCOps.RPCRESTOps.GetRestorePointCollection(resourceGroup, resourceName, bIncludeChildren, out restorePointCollection);
        }

        //
        // Given a resource group and restore point collection name, return restore point collection information
        //
        public bool GetRestorePointCollection(string resourceGroup, string restorePointCollectionName, bool bIncludeChildren, out RestorePointCollection restorePointCollection)
        {
            // bIncludeChildren is passed through unchanged to the REST call.
            return RPCOps.RPCRESTOps.GetRestorePointCollection(resourceGroup, restorePointCollectionName, bIncludeChildren, out restorePointCollection);

        }

        //
        // Returns all restore point collections within the resource group
        //
        public bool GetRestorePointCollections(string resourceGroup, out List<RestorePointCollection> restorePointCollections)
        {
            // The search is limited to one resource group. The cleanup above passes null to the
            // same call to list across the subscription.
            return RPCOps.GetAllRestorePointCollections(resourceGroup, out restorePointCollections);
        }

        //
        // Create a new restore point collection
        //
        public bool CreateRestorePointCollectionForVM(string location, string resourceGroup, string restorePointCollectionName, string vmResourceGroup, string virtualMachineName, IDictionary<string, string> tags, out RestorePointCollection restorePointCollection)
        {
            // Builds the source VM's full resource id from the subscription, the VM's own resource
            // group and its name. The VM's group may differ from the group the collection is
            // created in.
            string vmResourceId = GetResourceIdFromResourceGroupAndName(vmResourceGroup, virtualMachineName, EResourceType.VirtualMachine);

            // A null tag map is replaced so the timestamp can always be added. A map passed in by
            // the caller is changed in place and will hold the new tag afterwards.
            if (tags == null)
            {
                tags = new Dictionary<string, string>();
            }

            // This CV-LastUpdated value, in round-trip "o" UTC format, is what the cleanup parses
            // to work out a collection's age. An existing value under the same key is overwritten.
            tags["CV-LastUpdated"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

            return RPCOps.RPCRESTOps.CreateRestorePointCollection(location, resourceGroup, restorePointCollectionName, vmResourceId, tags, out restorePointCollection);
        }

        //
        // Create a new restore point collection corresponding to a source restore point collection that the user can adopt
        // as the replica target of their restore points
        //
        public bool CreateRestorePointCollectionReplicaTarget(string location, string sourceResourceGroup, string sourceRestorePointCollectionName, string targetResourceGroup, string targetRestorePointCollectionName, Dictionary<string, string> tags, out RestorePointCollection restorePointCollection)
        {
            // The source here is another restore point collection, not a VM, so the new collection
            // takes that collection's id as its source.
            string sourceResourceId = GetResourceIdFromResourceGroupAndName(sourceResourceGroup, sourceRestorePointCollectionName, EResourceType.RestorePointCollection);
            // Unlike the VM version, no CV-LastUpdated tag is added and tags go through exactly as
            // given, including null.
            return RPCOps.RPCRESTOps.CreateRestorePointCollection(location, targetResourceGroup, targetRestorePointCollectionName, sourceResourceId, tags, out restorePointCollection);
        }

        //
        // Delete a restore point collection
        //
        public bool DeleteRestorePointCollection(string resourceGroup, string restorePointCollectionName)
        {
            // Not forced, unlike the cleanup path, so how a collection that still holds disk
            // restore points is handled is up to the REST call.
            return RPCOps.RPCRESTOps.DeleteRestorePointCollection(resourceGroup, restorePointCollectionName, false);
        }

        //
        // Create a restore point
        //
        public bool CreateRestorePoint(string resourceGroup, string restorePointCollectionName, string restorePointName, List<string> excludeDiskIds, bool bUseAppConsistent, out RestorePoint restorePoint, bool bGetReplicationStatus=false)
        {
            // Set first so every early false return leaves the out value null.
            restorePoint = null;

            //
            // If there is a previous RP with the same name, delete it first because
            // we cannot create multiple RPs with the same name
            //
            if (RPCOps.GetRestorePoints(resourceGroup, restorePointCollectionName, out List<RestorePoint> restorePoints))
            {
                if ((restorePoints != null) && (restorePoints.Count > 0))
                {
                    //
                    // Does this restore point already exist?
                    //
                    RestorePoint existingRespotorePoint = restorePoints.FirstOrDefault(rp => string.Equals(restorePointName, rp.Name, StringComparison.InvariantCultureIgnoreCase));

                    if (existingRespotorePoint != null)
                    {
                        //
                        // If it's currently being created, we cannot delete or create on top of it.  Fail
                        // so we can check the status later
                        //
                        if (string.Equals(existingRespotorePoint.Properties?.ProvisioningState, "Creating", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // LastErrorString is set so the caller can read why the call failed.
                            // The restore point is left as it is so its status can be checked
                            // later.
                            LastErrorString = $"Error creating restore point [{restorePointName}] in collection [{restorePointCollectionName}].  A previous restore point with the same name is still being created.";
                            AzureLogger.Error(nameof(CreateRestorePoint), "A previous restore point with name [{0}] is still being created.", restorePointName);
                            return false;
                        }

                        AzureLogger.Debug(nameof(CreateRestorePoint), $"Restore point with name [{restorePointName}] already exists.  Deleting existing restore point");

                        //
                        // Try to delete the previous restore point in the event it failed to delete in previous calls
                        //
                        if (!DeleteRestorePoint(existingRespotorePoint.Id))
                        {
                            // The error text the failed delete left in LastErrorString is added to
                            // the end of the new message.
                            LastErrorString = $"Error creating restore point [{restorePointName}] in collection [{restorePointCollectionName}].  Could not delete existing restore point with the same name.  {LastErrorString}";
                            AzureLogger.Error(nameof(CreateRestorePoint), "Could not delete conflicting restore point [{0}]", restorePointName);
                            return false;
                        }
                    }
                }
            }

            // Reached when no restore point of that name exists, when the old one was deleted, or
            // when the listing failed. bGetReplicationStatus is passed in a different position
            // than in this method's own parameters.
            return RPCOps.CreateRestorePoint(resourceGroup, restorePointCollectionName, restorePointName, excludeDiskIds, bUseAppConsistent, bGetReplicationStatus, out restorePoint);

        }

        //
        // Get restore points across an entire restore point collection
        //
        public bool GetRestorePoints(string resourceGroup, string parentCollectionName, out List<RestorePoint> restorePointList)
        {
            // A straight pass-through. Callers get RPCOps' success flag and list as they are.
            return RPCOps.GetRestorePoints(resourceGroup, parentCollectionName, out restorePointList);
        }

        //
        // Get a restore point given the id
        //
        public bool GetRestorePoint(string restorePointId, bool bGetReplicationStatus, out RestorePoint restorePoint)
        {
            // The id-based form. The overload below builds the same target from group, collection
            // and restore point names.
            return RPCOps.GetRestorePoint(restorePointId, bGetReplicationStatus, out restorePoint);
        }

        //
        // Get restore point from the restore point collection
        //
        public bool GetRestorePoint(string resourceGroup, string parentCollectionName, string restorePointName, bool bGetReplicationStatus, out RestorePoint restorePoint)
        {
            // bGetReplicationStatus is forwarded to RPCOps unchanged.
            return RPCOps.GetRestorePoint(resourceGroup, parentCollectionName, restorePointName, bGetReplicationStatus, out restorePoint);
        }

        //
        // Replicate restore point
        //
        public bool ReplicateRestorePoint(string resourceGroup, string restorePointCollectionName, string restorePointName, string sourceRestorePointId, out RestorePoint newRestorePoint)
        {
            // Makes restorePointName in the given collection from the restore point with id
            // sourceRestorePointId.
            return RPCOps.ReplicateRestorePoint(resourceGroup, restorePointCollectionName, restorePointName, sourceRestorePointId, out newRestorePoint);
        }

        //
        // Delete a restore point in a restore point collection given the id to the restore point itself
        //
        public bool DeleteRestorePoint(string restorePointId)
        {
            //
            // First, see whether there are any disk restore points referencing this restore point
            //
            if (RPCOps.GetDiskRestorePoints(restorePointId, out List<DiskRestorePoint> diskRestorePoints, out AzureRESTAPIErrorResponse notFoundResponse))
            {
                // A null list counts as zero, so nothing is revoked and no log line is written.
                if ((diskRestorePoints?.Count ?? 0) > 0)
                {
                    AzureLogger.Debug(nameof(DeleteRestorePoint), "Revoking any outstanding disk restore point SAS Tokens on restore point [{0}]", restorePointId);

                    foreach (DiskRestorePoint diskRestorePoint in diskRestorePoints)
                    {
                        // Each revoke's result is not checked, and the loop goes on to the delete
                        // after trying all of them.
                        RPCOps.RevokeDiskRestorePointSASToken(diskRestorePoint.Id);
                    }
                }
            }

            // This id-based delete is the one CreateRestorePoint uses to clear a same-named
            // restore point.
            return RPCOps.DeleteRestorePoint(restorePointId);
        }

        //
        // Delete a restore point in a restore point collection given the resource group, parent resource name, and restore point name
        //
        public bool DeleteRestorePoint(string resourceGroup, string parentCollectionName, string restorePointName)
        {
            // This name-based delete goes straight to RPCOps without the token revocation done by
            // the id-based overload above.
            return RPCOps.DeleteRestorePoint(resourceGroup, parentCollectionName, restorePointName);
        }

        //
        // Get disk restore points
        //
        public bool GetDiskRestorePoints(string restorePointId, out List<DiskRestorePoint> diskRestorePoints, out WrapperErrorCode wrapperErrorCode)
        {
            // Success leaves ERR_NONE in the out code and does not touch m_lastErrorCode, which
            // keeps the value from any earlier failure.
            wrapperErrorCode = WrapperErrorCode.ERR_NONE;
            bool bRet = RPCOps.GetDiskRestorePoints(restorePointId, out diskRestorePoints, out AzureRESTAPIErrorResponse notFoundResponse);
            if (!bRet)
            {
                // Only a response flagged IsNotFound becomes ERR_RP_NOTFOUND. A failure with no
                // response or any other error becomes ERR_GENERAL, and the code is also saved in
                // m_lastErrorCode for later reads.
                wrapperErrorCode = (notFoundResponse?.IsNotFound == true) ? WrapperErrorCode.ERR_RP_NOTFOUND : WrapperErrorCode.ERR_GENERAL;
                m_lastErrorCode= wrapperErrorCode;
            }
            return bRet;
        }

        //
        // Get diskrestore points within a restore point
        //
        public bool GetDiskRestorePoints(string resourceGroup, string parentCollectionName, string parentRestorePointName, out List<DiskRestorePoint> diskRestorePoints, out WrapperErrorCode wrapperErrorCode)
        {
            wrapperErrorCode = WrapperErrorCode.ERR_NONE;
            bool bRet = RPCOps.GetDiskRestorePoints(resourceGroup, parentCollectionName, parentRestorePointName, out diskRestorePoints, out AzureRESTAPIErrorResponse notFoundResponse);
            if(!bRet)
            {
                // Maps errors the same way as the id-based overload: not found becomes
                // ERR_RP_NOTFOUND and everything else ERR_GENERAL.
                wrapperErrorCode = (notFoundResponse?.IsNotFound == true) ? WrapperErrorCode.ERR_RP_NOTFOUND : WrapperErrorCode.ERR_GENERAL;
                m_lastErrorCode = wrapperErrorCode;
            }
            return bRet;
        }

        //
        // Get an individual disk restore point
        //
        public bool GetDiskRestorePoint(string diskRestorePointId, out DiskRestorePoint diskRestorePoint)
        {
            // Unlike the list lookups, this gives no error code. Only the success flag comes back.
            return RPCOps.GetDiskRestorePoint(diskRestorePointId, out diskRestorePoint);
        }

        //
        // Get an individual disk restore point
        //
        public bool GetDiskRestorePoint(string resourceGroup, string parentCollectionName, string parentRestorePointName, string diskRestorePointName, out DiskRestorePoint diskRestorePoint)
        {
            return RPCOps.GetDiskRestorePoint(resourceGroup, parentCollectionName, parentRestorePointName, diskRestorePointName, out diskRestorePoint);
        }

        //
        // Get a disk restore point by source disk id
        //
        public bool GetDiskRestorePointBySourceId(string parentRestorePointId, string sourceDiskId, out DiskRestorePoint diskRestorePoint, out WrapperErrorCode wrapperErrorCode)
        {
            wrapperErrorCode = WrapperErrorCode.ERR_NONE;
            // Looks up the disk restore point in the given restore point whose source is the given
            // disk, and maps errors to codes like the list lookups.
            bool bRet = RPCOps.GetDiskRestorePointBySourceId(parentRestorePointId, sourceDiskId, out diskRestorePoint, out AzureRESTAPIErrorResponse notFoundResponse);
            if(!bRet)
            {
                // The same not-found and general split as in GetDiskRestorePoints.
                wrapperErrorCode = (notFoundResponse?.IsNotFound == true) ? WrapperErrorCode.ERR_RP_NOTFOUND : WrapperErrorCode.ERR_GENERAL;
                m_lastErrorCode = wrapperErrorCode;
            }
            return bRet;
        }

        //
        // Gets the SAS Token URI for a disk restore point given the unique ID for the disk restore point
        //
        public bool GetDiskRestorePointSASTokenURI(string resourceId, int accessDuration, out string strSASTokenURI)
        {
            // accessDuration is passed through as is. This wrapper neither checks nor converts its
            // unit or range.
            return RPCOps.GetReadAccessSASTokenURIById(resourceId, accessDuration, out strSASTokenURI);
        }

        //
        // Gets the SAS Token URI for a disk restore point given the name of everything
        //
        public bool GetDiskRestorePointSASTokenURI(string resourceGroup, string parentRestorePointCollectionName, string parentRestorePointName, string diskRestorePointName, int accessDuration, out string strSASTokenURI)
        {
            // The name-based form of the read access token request. It gives the same out URI as
            // the id form above.
            return RPCOps.GetReadAccessSASTokenURI(resourceGroup, parentRestorePointCollectionName, parentRestorePointName, diskRestorePointName, accessDuration, out strSASTokenURI);
        }

        //
        // Revoke token given resource group, restore point collection name, restore point name, and disk restore point name
        //
        public bool RevokeDiskRestorePointSASToken(string resourceGroup, string parentRestorePointCollectionName, string parentRestorePointName, string diskRestorePointName)
        {
            // Revokes the access token of a disk restore point named through its whole parent
            // chain.
            return RPCOps.RevokeDiskRestorePointSASToken(resourceGroup, parentRestorePointCollectionName, parentRestorePointName, diskRestorePointName);
        }

        //
        // Revoke token given disk restore point resource id
        //
        public bool RevokeDiskRestorePointSASToken(string diskRestorePointId)
        {
            // This id form is the one DeleteRestorePoint calls for each disk restore point.
            return RPCOps.RevokeDiskRestorePointSASToken(diskRestorePointId);
        }
        //
        // Get managed disk details
        //
        public bool GetManagedDiskDetails(string resourceGroup, string diskName, out SDiskInfoLib managedDiskInfo)
        {
            // Stays null unless the REST call succeeds and returns a disk. A success with a null
            // disk therefore returns true with a null out value.
            managedDiskInfo = null;

            bool bret = false;
            try
            {
                ManagedDisk diskInfo;

                // bret keeps this call's result, so a success followed by an exception in the
                // mapping below still returns true.
                bret = ManagedDiskOps.ManagedDiskRESTOps.GetManagedDisk(resourceGroup, diskName, out diskInfo);

                if (bret && (diskInfo != null))
                {
                    SDiskInfoLib diskInfoLib = new SDiskInfoLib
                    {
                        isManagedDisk = true,
                        strName = diskName,
                        strManagedDiskID = diskInfo.Id,
                        strDiskLabel = diskName,
                        strResourceGroup = resourceGroup,
                        diskSizeInGB = (diskInfo?.Properties?.DiskSizeGB != null) ? (int)diskInfo?.Properties?.DiskSizeGB : 0,
                        strStorageAccountType = (diskInfo?.Sku?.Name == "Premium_LRS") ? "Premium_LRS" : "Standard_LRS"
                    };

                    managedDiskInfo = diskInfoLib;
                }
                else
                {
                    AzureLogger.Debug(nameof(GetManagedDiskDetails), "Failed to get managed disk[{0}] details in resource group [{1}] ",
                        diskName, resourceGroup);
                }
            }
            catch (Exception e)
            {
                // Unlike most methods here, the exception message is only logged and is not saved
                // in m_lastErrorString.
                AzureLogger.Error(nameof(GetManagedDiskDetails), "Exception - [{0}]", e.ToString());
            }

            return bret;
        }

        //
        // Get snapshot details from resource ID
        //
        public bool GetManagedDiskSnapshotInfo(string snapshotResourceId, out SManagedSnapshotInfoLib snapshotInfoLib)
        {
            snapshotInfoLib = null;

            bool bret = false;

            try
            {
                // Splits the resource id and hands the parts to the name-based overload. Its
                // result is returned directly, so the false after the catch is reached only on an
                // exception.
                AzureUtils.GetResourceNameAndGroupFromID(snapshotResourceId, out string resourceGroup, out string snapshotName);

                // The overload that takes a resource group and a snapshot name does the lookup and
                // builds the out object.
                return GetManagedDiskSnapshotInfo(resourceGroup, snapshotName, out snapshotInfoLib);
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.Error(nameof(GetManagedDiskSnapshotInfo), "Exception [{0}]", e.ToString());
                bret = false;
            }

            return bret;
        }

        //
        // Get managed disk snapshot info from resource group / snapshot name
        //
        public bool GetManagedDiskSnapshotInfo(string resourceGroup, string snapshotName, out SManagedSnapshotInfoLib snapshotInfoLib)
        {
            snapshotInfoLib = null;

            bool bret = false;

            try
            {
                AzureCommon.Compute.Snapshots.Snapshot managedSnapshot;
                // SnapshotCommon does the lookup. A false result leaves snapshotInfoLib null.
                bret = SnapshotCommon.GetSnapshotByName(resourceGroup,
                                                        snapshotName,
                                                        out managedSnapshot);

                if (bret)
                { 
                    // The info object is built straight from the snapshot returned by the lookup.
                    snapshotInfoLib = new SManagedSnapshotInfoLib(managedSnapshot);
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.Error(nameof(GetManagedDiskSnapshotInfo), "Exception [{0}]", e.ToString());
                bret = false;
            }

            return bret;
        }

        //
        // Get resource id from resource group and name
        //
        private string GetResourceIdFromResourceGroupAndName(string resourceGroup, string resourceName, EResourceType resourceType)
        {
            // Example: group "rg1" and name "vm1" give "/subscriptions/<current
            // subscription>/resourceGroups/rg1/providers/<type text>/vm1", where the type text
            // comes from ConvertResourceTypeToString.
            return string.Format(@"/subscriptions/{0}/resourceGroups/{1}/providers/{2}/{3}",
                m_connection.GetSubscriptionId(), resourceGroup, AzureUtils.ConvertResourceTypeToString(resourceType), resourceName);
        }

        //
        // Attach managed disk with resource ID managedDiskId to Virtual Machine with name vmName
        // NOTE: managedDiskId should be of type : 
        // "/subscriptions/{subid}/resourceGroups/{resourceGroup}/providers/Microsoft.ResourceProvider/{managedDiskName}"
        //
        public bool AttachDiskToVM(string resourceGroup, string vmName, string vmLocation, string vmSize, string managedDiskId)
        {
            try
            {
                // All five inputs are required. A null or empty value fails before any remote
                // call.
                if (string.IsNullOrEmpty(vmName) ||
                    string.IsNullOrEmpty(vmLocation) ||
                    string.IsNullOrEmpty(vmSize) ||
                    string.IsNullOrEmpty(resourceGroup) ||
                    string.IsNullOrEmpty(managedDiskId))
                {
                    AzureLogger.Error(nameof(AttachDiskToVM), "Empty inputs passed. Cannot proceed with attaching disks.");
                    return false;
                }
                else
                {
                    // Get max data disk allowed for the vm size.
                    int maxDataDisks = 0;
                    // The data disk limit for the size is looked up first and passed to VMOps, so
                    // a size not found in the location stops the attach.
                    if (!GetMaxDataDiskAllowedForVMSize(vmSize, vmLocation, out maxDataDisks))
                    {
                        AzureLogger.Error(nameof(AttachDiskToVM),
                                          "Failed to get max allowed data disks for vm size : [{0}] location : [{1}]. Error: [{2}]",
                                          vmSize,
                                          vmLocation,
                                          m_lastErrorString);

                        return false;
                    }

                    // On failure the log shows m_lastErrorString as it stands after the VMOps
                    // call.
                    if (VMOps.AttachDiskToVM(resourceGroup, vmName, maxDataDisks, managedDiskId))
                    {
                        AzureLogger.Debug(nameof(AttachDiskToVM), "Successfully attached disk [{0}] to VM [{1}]", managedDiskId, vmName);
                        return true;
                    }
                    else
                    {
                        AzureLogger.Error(nameof(AttachDiskToVM),
                                          "Failed to attach disk [{0}] to VM [{1}]. Error: [{2}]",
                                          managedDiskId,
                                          vmName,
                                          m_lastErrorString);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error(nameof(AttachDiskToVM), "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        //
        // Get max data disk allowed for a VM size based on data from VM available sizes.
        //
        public bool GetMaxDataDiskAllowedForVMSize(string vmSize, string vmLocation, out int maxDataDisks)
        {
            maxDataDisks = 0;

            try
            {
                // Reads the size list for the region on every call. An exception from the listing
                // or from iterating a null list is caught below and returns false.
                List<SVMSizeInfoLib> vmSizes = GetAvailableVMSizesInLocation(vmLocation);

                foreach (SVMSizeInfoLib vmSizeInfo in vmSizes)
                {
                    // The match ignores case and the first match wins, so a size given in lower
                    // case still finds its entry.
                    if (string.Equals(vmSizeInfo.Id, vmSize, StringComparison.OrdinalIgnoreCase))
                    {
                        maxDataDisks = vmSizeInfo.numOfDisks - 1; // numOfDisks counts the OS disk too
                        return true;
                    }
                }

                // Reached when no size in the region matches. maxDataDisks stays 0 and
                // m_lastErrorString is not changed here.
                return false;
            }
            catch (Exception e)
            {
                AzureLogger.Error(nameof(GetMaxDataDiskAllowedForVMSize), "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        //
        // Detach managed disk with resource ID managedDiskId from Virtual Machine with name vmName
        //
        public bool DetachDiskFromVM(string resourceGroup, string vmName, string managedDiskId)
        {
            try
            {
                // Unlike attach, no size or location is needed. Only the three values naming the
                // VM and the disk are checked.
                if (string.IsNullOrEmpty(vmName) || string.IsNullOrEmpty(resourceGroup) || string.IsNullOrEmpty(managedDiskId))
                {
                    AzureLogger.Error(nameof(DetachDiskFromVM), "Empty inputs passed. Cannot proceed with detaching disk.");
                    return false;
                }
                else
                {
                    if (VMOps.DetachDiskFromVM(resourceGroup, vmName, managedDiskId))
                    {
                        AzureLogger.Debug(nameof(DetachDiskFromVM), "Successfully detached disk [{0}] to VM [{1}]", managedDiskId, vmName);
                        return true;
                    }
                    else
                    {
                        AzureLogger.Error(nameof(DetachDiskFromVM),
                                          "Failed to detach disk [{0}] from VM [{1}].  Error: [{2}]",
                                          managedDiskId,
                                          vmName,
                                          m_lastErrorString);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error(nameof(DetachDiskFromVM), "Exception - {0}", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        //
        // Get VM Data disk attach count
        //
        public bool GetVMDataDisksCount(string resourceGroup, string vmName, out int dataDisksCount)
        {
            dataDisksCount = 0;

            try
            {
                List<DataDisk> vmDataDisks;

                // The count comes from the number of entries in the list VMOps returns. On a false
                // result the count stays 0.
                bool bret = VMOps.GetVMDataDisks(resourceGroup, vmName, out vmDataDisks);

                if (bret)
                {
                    // Read only after a true result, so the count is taken from the list VMOps
                    // returned.
                    dataDisksCount = vmDataDisks.Count;
                }

                return bret;
            }
            catch (Exception e)
            {
                AzureLogger.Error(nameof(GetVMDataDisksCount), "Exception - [{0}]", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
        }

        //
        // Get list of PPGs in region
        //
        public List<SProximityPlacementGroupInfoLib> GetProximityPlacementGroupInfoList(string strRegion)
        {
            string funcName = nameof(GetProximityPlacementGroupInfoList);

            // Starts as an empty list, so an exception returns an empty list. A null from the
            // graph client replaces it and is returned as null.
            List<SProximityPlacementGroupInfoLib> infoList = new List<SProximityPlacementGroupInfoLib>();

            try
            {
                // Queried through the resource graph client in every case, with no REST fallback
                // as the cleanup has.
                infoList = GetResourceGraphClient().ProximityPlacementGroups.ListByLocation(strRegion);

                if (infoList != null)
                {
                    AzureLogger.Debug(funcName, "Found [{0}] proximity placement groups in region [{1}]", infoList.Count, strRegion);
                }
                else
                {
                    AzureLogger.Debug(funcName, "Failed to get proximity placement groups in region [{0}]", strRegion);
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error(funcName, "Exception - [{0}]", e.ToString());
            }

            return infoList;
        }

        //
        // Get key vault info list
        //
        public List<SKeyVaultInfoLib> GetKeyVaultInfoList(string strRegion)
        {
            string funcName = nameof(GetKeyVaultInfoList);

            // The same pattern as the group list above: an exception gives an empty list, and a
            // null from the query is returned as null.
            List<SKeyVaultInfoLib> infoList = new List<SKeyVaultInfoLib>();

            try
            {
                infoList = GetResourceGraphClient().KeyVaults.ListByLocation(strRegion);

                if (infoList != null)
                {
                    AzureLogger.Debug(funcName, "Found [{0}] key vaults in region [{1}]", infoList.Count, strRegion);
                }
                else
                {
                    AzureLogger.Debug(funcName, "Failed to get key vaults in region [{0}]", strRegion);
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error(funcName, "Exception - [{0}]", e.ToString());
            }

            return infoList;
        }

        //
        // Get availability set info list
        //
        public List<SAvailabilitySetInfoLib> GetAvailabilitySetInfoList(string strRegion)
        {
            string funcName = nameof(GetAvailabilitySetInfoList);

            // Empty on an exception, and null when the graph query itself returns null.
            List<SAvailabilitySetInfoLib> infoList = new List<SAvailabilitySetInfoLib>();

            try
            {
                infoList = GetResourceGraphClient().AvailabilitySets.ListByLocation(strRegion);

                if (infoList != null)
                {
                    AzureLogger.Debug(funcName, "Found [{0}] availability sets in region [{1}]", infoList.Count, strRegion);
                }
                else
                {
                    AzureLogger.Debug(funcName, "Failed to get availability sets in region [{0}]", strRegion);
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error(funcName, "Exception - [{0}]", e.ToString());
            }

            return infoList;
        }



        //
        // Any long running operations should stop when they read this value
        //
        public void SignalTimeToQuit(bool cancelOperations)
        {
            try
            {
                // Parts of the shutdown that run before an exception still take effect. The
                // exception is only logged and not rethrown.
                AzureLogger.debug("AzureResourceCompute SignalTimeToQuit: Received time to quit signal. Cancel Operations = [{0}]", cancelOperations.ToString());
                // Sets the class-wide flag that long-running work is meant to check.
                TimeToQuit = true;
                // The snapshot helper takes no cancel flag. Each ?. skips a helper that has not
                // been created, so only existing helpers are signalled.
                _snapshotCommon?.SignalTimeToQuit();
                _vmOps?.SignalTimeToQuit(cancelOperations);
                _managedDiskOps?.SignalTimeToQuit(cancelOperations);
                _rpcOps?.SignalTimeToQuit(cancelOperations);
                _niOps?.SignalTimeToQuit(cancelOperations);
                //
                // Cancel all outstanding operations
                //
                if (cancelOperations)
                {
                    // Only a request to cancel fires the shared token. Without it, running work is
                    // asked to stop through the flags and is not cancelled.
                    CancellationTokenSource.Cancel();
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error(nameof(SignalTimeToQuit), "Exception - [{0}]", e.ToString());
            }
        }

        /// <summary>
        /// Writes the current UTC time into the VM tag named by m_LastBackupCustomField. When no
        /// field name is set, it does nothing and returns true.
        /// </summary>
        public bool SetLastBackupTime(string resourceGroup, string vmName)
        {
            string method = "SetLastBackupTime";
            CVVSWrapperLibManaged.TalleVik PIWrapper = new TalleVik();
            try
            {
                if (string.IsNullOrEmpty(m_LastBackupCustomField))
                {
                    return true;
                }
                // Month/day/year, a comma, then a 12-hour clock with AM/PM, always in UTC and the
                // invariant culture. This format differs from the round-trip format used for
                // CV-LastUpdated.
                var latestUpdateTime = DateTime.UtcNow.ToString("MM/dd/yyyy, hh:mm:ss tt", CultureInfo.InvariantCulture);

                // The VM's current tags are read first and the one key is set on that map, so the
                // update sends the other tags back along with the new value.
                IDictionary<string, string> tags = GetVMTags(resourceGroup, vmName, null);
                if (tags == null)
                {
                    tags = new Dictionary<string, string>();
                }
                // An existing value under this key is overwritten, so the tag always holds the
                // latest successful backup time.
                tags[m_LastBackupCustomField] = latestUpdateTime;

                if (!VMOps.VMRESTOps.UpdateVmTags(resourceGroup, vmName, tags))
                {
                    AzureLogger.Error(method, "Setting last successful backup tag [{0}:{1}] failed for VM [{2}]", m_LastBackupCustomField, latestUpdateTime, vmName);
                    return false;
                }
                AzureLogger.Debug(method, "Set last successful backup tag [{0}:{1}] for VM [{2}]", m_LastBackupCustomField, latestUpdateTime, vmName);
                return true;
            }
            catch (Exception e)
            {
                // Any exception from reading or updating the tags gives false and is logged, but
                // is not saved in m_lastErrorString.
                AzureLogger.error("Exception - {0}", e.ToString());
                return false;
            }
        }
    }
}
