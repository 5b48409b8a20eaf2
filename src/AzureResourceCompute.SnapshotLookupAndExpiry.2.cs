/*
 * Finds managed disk snapshots, issues read-only SAS URLs for snapshots and disks, and deletes
 * expired backup snapshots for a VM. SAS URLs come from a retry loop that tries a raw ARM REST
 * call first when m_UseRESTAPIForSASURI is set, and falls back to the compute SDK's GrantAccess
 * when that is off or yields nothing. Snapshot listings go through GetAllManagedSnapshots, which
 * keeps one list per subscription and resource group in the shared c_ResGroupSnapCache and lets a
 * single thread refresh an entry while the others wait on it. GetManagedDiskSnapshots filters that
 * list by tag GUID, name key and source disk, and the snapshot-ID lookup builds on it. The expiry
 * cleanup reads the same cached lists across all of a VM's resource groups. Several public methods
 * hand off to SASCommon or SnapshotCommon, while the underscore-prefixed methods hold the direct
 * Azure calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Azure.Management.Resources;
using Microsoft.Rest;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Azure.Management.Resources.Models;
using System.Threading;
using Microsoft.Azure;
using Microsoft.Azure.Management.Storage.Models;
using System.Diagnostics;
using System.Linq;
using AzureSDKWrapper.AzureCommon;
using Hyak.Common;

namespace AzureSDKWrapper
{
    partial class AzureResourceCompute : AzureResourceBase, IAzureCompute
    {
        /// <summary>
        /// Snapshot requests are handed to SASCommon, whose out parameter fills strSASTokenURI.
        /// Every other resource type goes straight to _GetSASTokenURI, which does the group lookup
        /// and the retries here.
        /// </summary>
        public bool GetSASTokenURI(string strResourceGroup, string strResourceName, int accessDuration, ref string strSASTokenURI, EResourceType resourceType = EResourceType.ManagedSnapshots)
        {
            if (resourceType == EResourceType.ManagedSnapshots)
            {
                return SASCommon.GetSASTokenURI(strResourceGroup, strResourceName, accessDuration, out strSASTokenURI);
            }
            return _GetSASTokenURI(strResourceGroup, strResourceName, accessDuration, ref strSASTokenURI, resourceType);
        }

        /// <summary>
        /// Returns true with strSASTokenURI set to a read-only SAS URL, or false with
        /// m_lastErrorString set. accessDuration is in seconds and is passed unchanged to both the
        /// SDK and the REST call.
        /// </summary>
        public bool _GetSASTokenURI(string strResourceGroup, string strResourceName, int accessDuration, ref string strSASTokenURI, EResourceType resourceType = EResourceType.ManagedSnapshots)
        {
            // Only used for log and error text; any type other than ManagedSnapshots is reported
            // as a managed disk.
            string resourceTypeString = (resourceType == EResourceType.ManagedSnapshots) ? "Snapshot" : "Managed Disk";
            try
            {
                // With no resource group given, the group is recovered from the ARM ID of the
                // first listed resource of this type whose name matches. string.Compare here is
                // case-sensitive, and if several groups hold a resource with that name, the first
                // one listed wins.
                if (string.IsNullOrEmpty(strResourceGroup))
                {
                    //Resource group is not valid, try to find RG name
                    var resourceList = m_resourceManagement.GetResourcesList("", resourceType);
                    if (resourceList != null)
                    {
                        var result = resourceList.Where(r => string.Compare(r.Name, strResourceName) == 0);
                        if (result != null && result.FirstOrDefault() != null)
                        {
                            SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(result.First().Id);
                            if (!String.IsNullOrEmpty(resourceInfo.resourceGroup))
                                strResourceGroup = resourceInfo.resourceGroup;
                        }
                    }
                }

                // Reached both when the caller gave no group and when the search found no match,
                // so no grant call is made without a group.
                if (String.IsNullOrEmpty(strResourceGroup))
                {
                    AzureLogger.error("Failed to generate SAS URL for {0} [{1}]. Resource group name is empty", resourceTypeString, strResourceName);
                    m_lastErrorString = "Failed to generate SAS URL for " + resourceTypeString;
                    return false;
                }

                AzureLogger.debugLow("Fetching SAS Token URI for {3} [{0}] in Resource Group [{1}] for [{2}] seconds", strResourceName, strResourceGroup, accessDuration, resourceTypeString);
                // Built once and reused by every SDK attempt; the access level is read-only.
                GrantAccessData accessData = new GrantAccessData(accessDuration: accessDuration, access: "Read");
                bool tokenRetrieved = false;
                int iteration = 0;
                // Allows up to five attempts with a default 30-second wait before each attempt
                // after the first. That is at most four waits of 30 seconds, unless a Retry-After
                // header changes sleepSeconds.
                int maxiterations = 5;
                int sleepSeconds = 30;

                while (!tokenRetrieved && iteration < maxiterations)
                {
                    // No wait before the first attempt; sleepSeconds may have been changed by the
                    // previous attempt's exception handler.
                    if (iteration > 0)
                    {
                        AzureLogger.debug("GetSASTokenURI, waiting for [{0}] seconds before retry.", sleepSeconds);
                        System.Threading.Thread.Sleep(sleepSeconds * 1000);
                    }

                    iteration++;
                    try
                    {
                        bool isRESTAPISASUsed = false;
                        strSASTokenURI = ""; // reset incase we are retrying and a previous attempt failed
                        // The REST path counts only if it reports success and also yields a
                        // non-empty URL, because GetSASTokenURIRestAPI can return true without
                        // setting one. Otherwise the SDK GrantAccess call below is tried within
                        // the same attempt.
                        if (m_UseRESTAPIForSASURI)
                        {
                            if (GetSASTokenURIRestAPI(strResourceGroup, strResourceName, accessDuration, ref strSASTokenURI, resourceType) && !String.IsNullOrEmpty(strSASTokenURI))
                            {
                                isRESTAPISASUsed = true;
                            }
                        }

                        if (!isRESTAPISASUsed)
                        {
                            if (resourceType == EResourceType.ManagedSnapshots)
                            {
                                // The null-conditional turns a null result into a null URL rather
                                // than an exception. A null or empty URL leaves tokenRetrieved
                                // false, so the loop tries again after the wait.
                                strSASTokenURI = GetComputeClient().Snapshots.GrantAccess(resourceGroupName: strResourceGroup,
                                                                                                snapshotName: strResourceName,
                                                                                                grantAccessData: accessData)?.AccessSAS;
                            }
                            else
                            {
                                strSASTokenURI = GetComputeClient().Disks.GrantAccess(resourceGroupName: strResourceGroup,
                                                                                                diskName: strResourceName,
                                                                                                grantAccessData: accessData)?.AccessSAS;
                            }
                        }

                        if (!String.IsNullOrEmpty(strSASTokenURI))
                        {
                            // Contains matches these substrings anywhere in the URI, and both keys
                            // are removed whichever one matched.
                            if (strSASTokenURI.Contains("st=") || strSASTokenURI.Contains("se="))
                            {
                                // Invalid start and end time generated by Azure
                                AzureLogger.debugLow("Converting Invalid SAS token [{0}]", strSASTokenURI.Split('?')[0]);
                                strSASTokenURI = AzureUtils.RemoveQueryStringByKey(strSASTokenURI, "st");
                                strSASTokenURI = AzureUtils.RemoveQueryStringByKey(strSASTokenURI, "se");
                            }
                            // Only the part before '?' is logged, so the query string carrying the
                            // signature stays out of the log.
                            AzureLogger.debug("Valid SAS Token URI : [{0}]", strSASTokenURI.Split('?')[0]);
                            tokenRetrieved = true;
                        }
                    }
                    catch (Exception exc)
                    {
                        // Each failed attempt is logged and then classified by exception type.
                        // CloudException retries with a possibly adjusted wait,
                        // TaskCanceledException retries after 30 seconds, and anything else ends
                        // the loop at once.
                        AzureLogger.error("Failed to fetch a Valid SAS Token for resource [{0}] Resource Group [{1}] in attempt [{2}]", strResourceName, strResourceGroup, iteration);

                        if (exc is CloudException)
                        {
                            AzureLogger.error("GetSASTokenURI, Cloud exception [{0}]", exc.ToString());
                            CloudHttpResponseErrorInfo resp = (exc as CloudException).Response;

                            if (resp.Headers != null)
                            {
                                foreach (string key in resp.Headers.Keys)
                                {
                                    AzureLogger.debug("HEADER: [{0}]", key);
                                    AzureLogger.debug("VALUE: [{0}]", resp.Headers[key]);
                                }
                            }

                            // Retry-After is read as whole seconds and padded by five: a value of
                            // 20 gives a 25-second wait, while 0 or a null value gives 5. Without
                            // the header, the previous sleepSeconds is kept.
                            if (resp.Headers != null && resp.Headers.ContainsKey("Retry-After"))
                            {
                                string retryAfterSeconds = resp.Headers["Retry-After"]?.First();
                                if (retryAfterSeconds == null)
                                {
                                    retryAfterSeconds = "0";
                                }
                                int parsedValue = int.Parse(retryAfterSeconds);
                                sleepSeconds = (parsedValue > 0) ? parsedValue + 5 : 5;
                            }
                        }
                        else if (exc is TaskCanceledException)
                        {
                            // A canceled or timed-out request resets the wait to the 30-second
                            // default, undoing any shorter Retry-After wait set by an earlier
                            // attempt.
                            TaskCanceledException TaskExc = exc as TaskCanceledException;
                            AzureLogger.error("GetSASTokenURI, Task exception [{0}], Task Info [{1}], CancellationToken [{2}]", TaskExc.ToString(), TaskExc.Task?.ToString(), TaskExc.CancellationToken.ToString());
                            sleepSeconds = 30;
                            continue;
                        }
                        else
                        {
                            // Unknown failures stop retrying at once, leaving the outcome to the
                            // empty-URL check after the loop.
                            AzureLogger.error("GetSASTokenURI, Exception [{0}]", exc.ToString());
                            break;
                        }
                    }
                }

                // Success is judged by the URL alone, so both running out of attempts and leaving
                // through break end here with false; iteration holds the number of attempts made.
                if (string.IsNullOrEmpty(strSASTokenURI))
                {
                    AzureLogger.error("Failed to fetch a Valid SAS Token for {3} [{0}] Resource Group [{1}] after [{2}] attempts", strResourceName, strResourceGroup, iteration, resourceTypeString);
                    m_lastErrorString = "Failed to fetch a Valid SAS Token";
                    return false;
                }
                return true;
            }
            catch (Exception exc)
            {
                // Only exceptions thrown outside the per-attempt try reach this point, for example
                // from the resource-group search.
                m_lastErrorString = exc.Message;
                AzureLogger.error("GetSASTokenURI Exception [{0}]", exc.ToString());
                return false;
            }
        }

        /// <summary>
        /// Calls the ARM beginGetAccess action directly: the POST starts an asynchronous operation,
        /// WaitForAsyncOperation polls its URL until it ends, and the final body carries the SAS
        /// URL at properties.output.accessSAS. Returns false with m_lastErrorString set when the
        /// request, the polling or the operation fails. Returns true without touching
        /// strSASTokenURI when the body has no properties.
        /// </summary>
        public bool GetSASTokenURIRestAPI(string strResourceGroup, string strResourceName,
                                            int accessDuration, ref string strSASTokenURI, EResourceType resourceType = EResourceType.ManagedSnapshots)
        {
            try
            {
                string azureManageURI = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_connection.GetEndPointRegion(),
                                                                              EAzureDeploymentModel.ARM);
                string resourceTypeString = (resourceType == EResourceType.ManagedSnapshots) ? "snapshots" : "disks";
                // The path is appended to azureManageURI with no separator in between, and the
                // resource kind becomes 'snapshots' or 'disks' to pick the ARM collection.
                string sasURI = string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/{3}/{4}/beginGetAccess?api-version={5}",
                                            azureManageURI, m_connection.GetSubscriptionId(), strResourceGroup,
                                            resourceTypeString, strResourceName, "2019-07-01");
                // The body carries the same two settings as the SDK's GrantAccessData: duration in
                // seconds and read access.
                string requestBody = Newtonsoft.Json.JsonConvert.SerializeObject(new Newtonsoft.Json.Linq.JObject()
                {
                    { "durationInSeconds", accessDuration },
                    { "access", "read" },
                });


                string responseString = "";
                Dictionary<string, string> requestHeaders = null;
                bool retryAfterSet = false;
                bool handleRetryConflict = true;
                bool autoHandleThrottle = true;

                // Passed by reference to InvokeRESTAPI_V2 and then handed to WaitForAsyncOperation
                // as the URL to poll.
                string asyncOperationURL = "";

                HttpStatusCode statusCode = HttpStatusCode.OK;
                if (!InvokeRESTAPI_V2(sasURI, "POST", requestBody, requestHeaders, ref responseString, ref asyncOperationURL, ref statusCode, retryAfterSet,
                                    handleRetryConflict, autoHandleThrottle, 1, 10)
                )
                {
                    m_lastErrorString = string.Format("Failed to get SAS Token for {0} [{1}] with URL [{2}]. Error response [{3}]", resourceTypeString, strResourceName, sasURI, responseString);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }

                bool bSASGenerationSucceeded = false;
                // responseString is passed by reference again, so the body parsed below is the one
                // left by the wait, not the POST reply.
                if (!WaitForAsyncOperation(asyncOperationURL, ref bSASGenerationSucceeded, ref responseString, autoHandleThrottle, 45))
                {
                    m_lastErrorString = string.Format("Failed to check the status of Azure Async Operation [{0}]. Error response [{1}]", asyncOperationURL, responseString);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }

                if (!bSASGenerationSucceeded)
                {
                    m_lastErrorString = string.Format("The Azure async operation with URL [{0}] failed", asyncOperationURL);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }

                // SelectToken yields null when properties.output.accessSAS is absent, so
                // strSASTokenURI can end up null while the method still returns true; the caller
                // checks for this.
                var responseObj = Newtonsoft.Json.Linq.JObject.Parse(responseString);
                if (responseObj != null && responseObj["properties"] != null)
                {
                    strSASTokenURI = (string)responseObj.SelectToken("properties.output.accessSAS");
                }
            }
            catch (Exception exc)
            {
                AzureLogger.error("GetSASTokenURIRestAPI Exception - [{0}]", exc.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns one resource group's snapshots as SDiskInfoLib entries: every snapshot when
        /// diskInfo has no name, otherwise only backup snapshots of diskInfo's disk. Returns an
        /// empty list when the GUID is missing with validation on, or when the group's snapshot
        /// list is unavailable, and null only when an exception is thrown.
        /// </summary>
        public List<SDiskInfoLib> GetManagedDiskSnapshots(SDiskInfoLib diskInfo, string strSnapshotGUID, bool bSnapBackup,
                                                            string resourceGroup, bool bValidateSnapshotGUID = true)
        {
            List<SDiskInfoLib> diskInfolist = new List<SDiskInfoLib>();

            try
            {
                if (bValidateSnapshotGUID && string.IsNullOrEmpty(strSnapshotGUID))
                {
                    AzureLogger.error("Snapshot GUID cannot be empty!");
                    return diskInfolist;
                }

                AzureLogger.debug("Checking for snapshots in Resouce Group [{0}]...", resourceGroup);
                var snapshotList = GetAllManagedSnapshots(resourceGroup);
                if (snapshotList != null)
                {
                    //if disk info is not provided, return all the snapshots
                    if (diskInfo == null || string.IsNullOrEmpty(diskInfo.strName))
                    {
                        // In this branch strSnapshotGUID, bSnapBackup and the name key are all
                        // ignored, so user-created snapshots are included too. The incremental and
                        // encryption flags are not filled here.
                        foreach (var snap in snapshotList)
                        {
                            AzureLogger.debugLow("Adding Snapshot [{0}]", snap.Name);
                            SDiskInfoLib snapInfo = new SDiskInfoLib();
                            snapInfo.isManagedDisk = true;
                            snapInfo.strName = snap.Name;
                            snapInfo.strManagedDiskID = snap.Id;
                            snapInfo.strStorageAccountType = snap.Sku.Name.ToString();
                            // DiskSizeGB is nullable; a missing size becomes 0.
                            snapInfo.diskSizeInGB = (snap.DiskSizeGB != null) ? (long)snap.DiskSizeGB : 0;

                            diskInfolist.Add(snapInfo);
                        }

                        return diskInfolist;
                    }

                    // The same string serves as the tag key holding the snapshot GUID and as the
                    // substring the snapshot name must contain. bSnapBackup switches to the longer
                    // key, which itself contains '_GXMD_', so the default key also matches those
                    // names.
                    string strSnapshotKey = "_GXMD_";
                    if (bSnapBackup)
                        strSnapshotKey = "_PELVEVEL_GXMD_SNAP_";

                    if (!string.IsNullOrEmpty(strSnapshotGUID))
                    {
                        // The GUID comparison ignores case. With an empty GUID, possible only when
                        // bValidateSnapshotGUID is false, no tag filter is applied and every
                        // snapshot of the disk that passes the name check is returned.
                        snapshotList = snapshotList.Where(s => s.Tags != null
                               && s.Tags.ContainsKey(strSnapshotKey)
                               && string.Compare(s.Tags[strSnapshotKey], strSnapshotGUID, true) == 0).ToList();
                    }

                    foreach (var snap in snapshotList)
                    {
                        AzureLogger.debugLow("Got Snapshot [{0}]", snap.Name);
                        string strSourceResourceID = snap.CreationData.SourceResourceId;
                        string strSSKey = strSnapshotKey;

                        //for managed disk snapshots, we are dealing with only the snapshots that are created
                        //for backup purpose, to prevent managing user created snapshots
                        if (snap.Name.Contains(strSSKey) &&
                            strSourceResourceID.ToLower() == diskInfo.strManagedDiskID.ToLower())
                        {
                            //filter the snapshot list to include only requested disk
                            AzureLogger.debugLow("Adding Snapshot [{0}] for Disk [{1}]", snap.Name, diskInfo.strName);
                            SDiskInfoLib snapInfo = new SDiskInfoLib();
                            snapInfo.isManagedDisk = true;
                            snapInfo.strName = snap.Name;
                            snapInfo.strManagedDiskID = snap.Id;
                            snapInfo.strStorageAccountType = snap.Sku.Name.ToString();
                            //if this is an incremental snapshot, check for the Tag and mark the field
                            if (snap.Tags != null && snap.Tags.ContainsKey("Type") && string.Compare(snap.Tags["Type"], "IncrementalSnapshot", true) == 0)
                            {
                                snapInfo.isIncrementalSnapshot = true;
                            }
                            // isEncrypted keeps its default when the snapshot has no encryption
                            // settings collection.
                            if (snap.EncryptionSettingsCollection != null)
                            {
                                snapInfo.isEncrypted = snap.EncryptionSettingsCollection.Enabled;
                            }
                            diskInfolist.Add(snapInfo);
                        }
                    }
                }

                return diskInfolist;
            }
            catch (Exception exc)
            {
                AzureLogger.debug("Failed to get snapshots, Exception [{0}]", exc.ToString());
                return null;
            }
        }

        /// <summary>
        /// Delegates to SnapshotCommon; _GetSourceDiskForSnapshot holds the direct compute lookup.
        /// </summary>
        public string GetSourceDiskForSnapshot(string strSnapshotID)
        {
            return SnapshotCommon.GetSourceDiskForSnapshot(strSnapshotID);
        }

        /// <summary>
        /// Returns the source resource ID from the snapshot's creation data. Returns null when the
        /// snapshot ID cannot be parsed, and an empty string when the SDK returns no snapshot.
        /// </summary>
        public string _GetSourceDiskForSnapshot(string strSnapshotID)
        {
            string strDiskID = "";
            string snapshotName; string resourceGroup;
            if (!GetResourceNameAndGroupFromID(strSnapshotID, out resourceGroup, out snapshotName))
            {
                AzureLogger.error("Failed to extract disk name from the snapshot disk ID [{0}]", strSnapshotID);
                return null;
            }

            var snapshot = GetComputeClient().Snapshots.Get(resourceGroup, snapshotName);

            if (snapshot != null)
            {
                strDiskID = snapshot.CreationData.SourceResourceId;
            }
            return strDiskID;
        }

        /// <summary>
        /// Splits an ARM ID on '/': for
        /// /subscriptions/S/resourceGroups/RG/providers/Microsoft.Compute/snapshots/N the parts are
        /// '', 'subscriptions', 'S', 'resourceGroups', 'RG', … , 'N'. So index 4 is the group and
        /// the last part is the name. The ID must start with '/' for index 4 to be the group, and a
        /// trailing slash makes the name empty.
        /// </summary>
        public bool GetResourceNameAndGroupFromID(string strResourceID, out string strResourceGroup, out string strResourceName)
        {
            strResourceGroup = "";
            strResourceName = "";
            var substr = strResourceID.Split('/');
            if (substr.Length == 0)
            {
                AzureLogger.error("Failed to parse resource ID [{0}]", strResourceID);
                return false;
            }
            else if (substr.Length < 5)
            {
                AzureLogger.error("Failed to extract resource group from the source disk ID [{0}]", strResourceID);
                return false;
            }

            strResourceGroup = substr[4];
            strResourceName = substr[substr.Length - 1];
            return true;
        }

        /// <summary>
        /// Delegates to SnapshotCommon with the same arguments;
        /// _GetManagedDiskSnapshotIDForSnapshotGUID does the lookup against this class's snapshot
        /// cache.
        /// </summary>
        public bool GetManagedDiskSnapshotIDForSnapshotGUID(string strSourceDiskID, string strSnapshotGUID, bool bSnapBackup,
                                                                ref string strSnapshotID, string strResourceGroup = "")
        {
            return SnapshotCommon.GetManagedDiskSnapshotIDForSnapshotGUID(strSourceDiskID, strSnapshotGUID, bSnapBackup, ref strSnapshotID, strResourceGroup);
        }

        /// <summary>
        /// Finds the ARM ID of the backup snapshot of strSourceDiskID that is tagged with
        /// strSnapshotGUID, writes it to strSnapshotID and returns true. An explicit
        /// strResourceGroup takes precedence over the group parsed from the disk ID, so snapshots
        /// kept in a different group from their disk can still be found.
        /// </summary>
        public bool _GetManagedDiskSnapshotIDForSnapshotGUID(string strSourceDiskID, string strSnapshotGUID, bool bSnapBackup,
                                                                ref string strSnapshotID, string strResourceGroup = "")
        {
            try
            {
                AzureLogger.debug("GetManagedDiskSnapshotIDForSnapshotGUID - Source Disk ID [{0}], Snapshot GUID [{1}] ", strSourceDiskID, strSnapshotGUID);
                if (String.IsNullOrEmpty(strSourceDiskID) || String.IsNullOrEmpty(strSnapshotGUID))
                {
                    AzureLogger.error("Atleast one of the parameters is invalid");
                    m_lastErrorString = string.Format("Invalid parameters for fetching managed disk snapshot for snapshot GUID [{0}]", strSnapshotGUID);
                    return false;
                }

                SDiskInfoLib diskInfo = new SDiskInfoLib();

                if (!GetResourceNameAndGroupFromID(strSourceDiskID, out string _strResourceGroup, out string strSourceDiskName) && String.IsNullOrEmpty(strSourceDiskName))
                {
                    AzureLogger.error("Failed to extract disk name from the source disk ID [{0}]", strSourceDiskID);
                    return false;
                }

                if (String.IsNullOrEmpty(strResourceGroup))
                {
                    if (String.IsNullOrEmpty(_strResourceGroup))
                    {
                        AzureLogger.error("No resource group to work with. Failed to find snapshot ID without a resource group.");
                        return false;
                    }
                    strResourceGroup = _strResourceGroup;
                }

                // GetManagedDiskSnapshots needs a non-empty name to apply the per-disk filter;
                // with an empty name it would return every snapshot in the group.
                diskInfo.strName = strSourceDiskName;
                diskInfo.strManagedDiskID = strSourceDiskID;

                //Azure SDK does not support querying for a snapshot by using metadata
                //So we have to fetch the snapshot list
                List<SDiskInfoLib> snapshotDiskList = GetManagedDiskSnapshots(diskInfo, strSnapshotGUID, bSnapBackup,
                                                                                strResourceGroup, true);
                // A null list, which comes from an exception during the lookup, and an empty one
                // are both reported as not found.
                if ((snapshotDiskList != null) && (snapshotDiskList.Count > 0))
                {
                    strSnapshotID = snapshotDiskList[0].strManagedDiskID;//there should be only one snapshot with specified GUID
                    AzureLogger.debugLow("Found snapshot [{0}]", strSnapshotID);
                    if (String.IsNullOrEmpty(strSnapshotID))
                    {
                        AzureLogger.error("Invalid snapshotID for snapshot with GUID [{0}]", strSnapshotGUID);
                        return false;
                    }
                }
                else
                {
                    m_lastErrorString = string.Format("No snapshots for disk [{0}] with snapshot GUID [{1}]",
                                                            strSourceDiskName, strSnapshotGUID);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }

                return true;
            }
            catch (Exception exc)
            {
                AzureLogger.error("GetManagedDiskSnapshotIDForSnapshotGUID Exception [{0}]", exc.ToString());
                return false;
            }
        }

        /// <summary>
        /// Deletes backup snapshots of vmInfo's disks that are older than nSnapshotExpiryInHours,
        /// capped at 48, across every resource group named in the disk list. Snapshots whose GUID
        /// is on snapshotGUIDsToSkip are kept. Names with the '_PELVEVEL_GXMD_SNAP_' key are kept
        /// until they are also past the registry retention. Returns false if any deletion fails,
        /// but still attempts the rest.
        /// </summary>
        public bool DeleteExpiredManagedDiskSnapshots(ref SVMInfoLib vmInfo, int nSnapshotExpiryInHours, List<string> snapshotGUIDsToSkip)
        {
            const int MAX_VAULT_LIFETIME_HOURS = 2 * 24; //max lifetime is 2 days = 48 hours
            int NumOfDaysToRetainPelvevelSnaps = 0;//default is 0 days
            // The registry value AZURE_SNAPSHOT_EXPIRY_DAYS is read in days and turned into hours.
            // Zero or a negative value means snapshots named with the '_PELVEVEL_GXMD_SNAP_' key
            // are never deleted here.
            new CVVSWrapperLibManaged.TalleVik().getRegistryValue(AZURE_SNAPSHOT_EXPIRY_DAYS,
                                                            ref NumOfDaysToRetainPelvevelSnaps, int.MinValue, int.MaxValue);
            int PelvevelSnapHoursToRetain = NumOfDaysToRetainPelvevelSnaps * 24;
            // Example: a request for 72 hours is reduced to 48, while 24 is kept as is.
            if (nSnapshotExpiryInHours > MAX_VAULT_LIFETIME_HOURS)
            {
                nSnapshotExpiryInHours = MAX_VAULT_LIFETIME_HOURS;
                AzureLogger.debug("Reducing snapshot expiry time for Managed VMs to [{0}] hours", nSnapshotExpiryInHours);
            }
            //original resource group will contain all the original snapshots and the resource group
            //where protection is enabled can get changed, to cleanup old snapshots, we have to check
            //the origianl resource groups as well.
            List<string> resGroupSet = AzureUtils.GetResourceGroupSetFromDiskList(vmInfo.diskList);

            AzureLogger.debug("Deleting Expired Managed Disk snapshots for VM [{0}], Resource Groups [{1}], Expiry Time in Hours [{2}].",
                                vmInfo.strName, String.Join(", ", resGroupSet), nSnapshotExpiryInHours);
            AzureLogger.debugLow("Ignoring snapshots with the following GUIDs: [{0}]", String.Join(", ", snapshotGUIDsToSkip));
            // Contains also matches '_GXMD_' inside '_PELVEVEL_GXMD_SNAP_', so both kinds of
            // backup snapshot pass this first filter. Snapshots whose names lack '_GXMD_' are
            // never considered.
            var snapshotList = GetAllManagedSnapshots(ref resGroupSet).Where(s => s.Name.Contains("_GXMD_"));
            var filteredSnapshotList = new List<Snapshot>();
            foreach (var snapshot in snapshotList)
            {
                // These snapshots face two age checks: they must be at least the retention hours
                // old here, and then older than the expiry below. Example: with 3 retention days
                // (72 hours) and a 48-hour expiry, a 50-hour-old snapshot is kept and an
                // 80-hour-old one is deleted.
                if (snapshot.Name.Contains("_PELVEVEL_GXMD_SNAP_"))
                {
                    if (PelvevelSnapHoursToRetain <= 0)
                    {
                        continue;
                    }

                    var currentUtcTime = DateTime.Now.ToUniversalTime();
                    var creationTime = snapshot.TimeCreated.Value;

                    // Hours since creation
                    var hoursSinceCreation = (currentUtcTime - creationTime).TotalHours;

                    if (hoursSinceCreation < PelvevelSnapHoursToRetain)
                    {
                        continue;
                    }
                }
                // The skip list is matched against the '_GXMD_' tag value only, with an exact,
                // case-sensitive comparison; snapshots without that tag can never be skipped.
                string snapshotGUID = snapshot.Tags?.ContainsKey("_GXMD_") == true ? snapshot.Tags["_GXMD_"] : "";
                if (!String.IsNullOrEmpty(snapshotGUID) && snapshotGUIDsToSkip.Contains(snapshotGUID))
                {
                    AzureLogger.debug("Skipping snapshot [{0}] with GUID [{1}] because it is on the skip list", snapshot.Name, snapshotGUID);
                    continue;
                }
                filteredSnapshotList.Add(snapshot);
            }
            // Disk IDs are lowercased once so the source-disk comparison below ignores case. This
            // limits the cleanup to snapshots taken from this VM's own disks, even though the
            // resource groups may hold snapshots of other disks.
            List<string> vmManagedDisks = new List<string>();
            foreach (var disk in vmInfo.diskList)
            {
                vmManagedDisks.Add(disk.strManagedDiskID.ToLower());
            }
            //filter snapshots based on managed by
            var snapshotListToDelete = filteredSnapshotList.Where(
                                        s => s.CreationData != null
                                               && vmManagedDisks.Contains(s.CreationData.SourceResourceId.ToLower())
                                              );
            bool bSnapshotCleanupSuccessful = true;
            // snapshotListToDelete is a deferred query, so the source-disk filter runs as this
            // loop enumerates it.
            foreach (var snapshotToDelete in snapshotListToDelete)
            {
                AzureLogger.debugLow("Checking snapshot [{0}] is expired", snapshotToDelete.Name);
                var currentUtcTime = DateTime.Now.ToUniversalTime();
                var creationTime = snapshotToDelete.TimeCreated.Value;

                // Hours since creation
                var hoursSinceCreation = (currentUtcTime - creationTime).TotalHours;
                // The comparison is strictly greater, so a snapshot exactly at the expiry age is
                // kept. Example: with 48 hours, a 47.5-hour-old snapshot is kept and a
                // 48.1-hour-old one is deleted.
                if (hoursSinceCreation > nSnapshotExpiryInHours)
                {
                    AzureLogger.debug("Deleting snapshot [{0}]", snapshotToDelete.Name);
                    // The group is taken from the snapshot's own ARM ID, because the list spans
                    // several resource groups.
                    SResourceInfoLib resInfo = AzureResourceManagement.parseResourceID(snapshotToDelete.Id);
                    if (!DeleteManagedDiskSnapshotByName(resInfo.resourceGroup, snapshotToDelete.Name))
                    {
                        bSnapshotCleanupSuccessful = false;
                    }
                }
            }
            return bSnapshotCleanupSuccessful;
        }

        /// <summary>
        /// Concatenates the cached list of each group. A group that is missing, fails or times out
        /// contributes nothing rather than failing the whole call.
        /// </summary>
        private List<Snapshot> GetAllManagedSnapshots(ref List<string> resourceGroupList)
        {
            List<Snapshot> snapshotArray = new List<Snapshot>();

            foreach (string resGroup in resourceGroupList)
            {
                List<Snapshot> resGroupSnapshots = GetAllManagedSnapshots(resGroup);
                if (resGroupSnapshots != null)
                    snapshotArray.AddRange(resGroupSnapshots);
            }
            return snapshotArray;
        }

        /// <summary>
        /// Returns a resource group's snapshots, or with an empty name those stored under a
        /// subscription-wide 'default' key, served from c_ResGroupSnapCache while the entry is
        /// valid. One thread at a time refreshes an entry: it inserts a new entry and holds that
        /// entry's lockObj while enumerating. Other threads probe every 10 seconds until the lock
        /// frees or c_SnapCacheObjWaitTimeoutMinutes passes. Returns null for a missing group, a
        /// timeout or a failed enumeration.
        /// </summary>
        public List<Snapshot> GetAllManagedSnapshots(string resourceGroup)
        {
            try
            {
                // CheckExistence reports an existing group as 204 No Content, so any other status
                // is treated as not found; an empty group name skips the check.
                if (!string.IsNullOrEmpty(resourceGroup) && GetResoureClient().ResourceGroups.CheckExistence(resourceGroup).StatusCode != HttpStatusCode.NoContent)
                {
                    AzureLogger.Error("GetAllManagedSnapshots", "Resource Group [{0}] is not found. Unable to fetch snapshots.", resourceGroup);
                    return null;
                }
            }
            catch (Exception exc)
            {
                AzureLogger.Error("GetAllManagedSnapshots", "Exception - {0}", exc.ToString());
                return null;
            }

            string strResGroup_SSCacheKey = resourceGroup;
            bool bLockToken = false;
            ResourceGroupSnapshotObj ownedCacheObj = null;

            if (string.IsNullOrEmpty(strResGroup_SSCacheKey))
            {
                //This is needed for Azure stack & MAS
                strResGroup_SSCacheKey = m_connection.GetSubscriptionId() + "\\" + "default";
            }
            else
            {
                // The key combines subscription ID and group, so groups with the same name in
                // different subscriptions get separate cache entries.
                strResGroup_SSCacheKey = m_connection.GetSubscriptionId() + "\\" + resourceGroup;
            }
            try
            {
                bool bLockNeeded = false;
                var start = DateTime.Now;
                // ProbResourceLock(1) is called under the global lock, and only when an entry
                // exists. When it returns false, this thread sleeps 10 seconds and probes again;
                // with no entry, the loop ends at once.
                do
                {
                    //Lock the cache operations to ensure cache integrity
                    lock (c_ResGroupSnapCacheLock)
                    {
                        if (c_ResGroupSnapCache.ContainsKey(strResGroup_SSCacheKey))
                        {
                            if (c_ResGroupSnapCache[strResGroup_SSCacheKey].ProbResourceLock(1))
                                bLockNeeded = false;
                            else
                                bLockNeeded = true;
                        }
                    }

                    if (bLockNeeded)
                    {
                        //Failed to acquire read lock. so someone else is updating the cache
                        //Wait for the write lock to get released. This cache sync up is expected
                        // to take ~ 3 to 5 minutes. So sleep for 10 seconds before re-checking the status
                        Thread.Sleep(10000);

                        // The timeout counts from before the first probe and is checked after each
                        // sleep, so the total wait can pass it by less than one 10-second sleep.
                        if ((DateTime.Now - start).TotalMinutes >= c_SnapCacheObjWaitTimeoutMinutes)
                        {
                            AzureLogger.debug(
                                "Timeout waiting for snapshot list for resource group [{0}] for max duration of [{1}] minutes", strResGroup_SSCacheKey, c_SnapCacheObjWaitTimeoutMinutes);
                            return null;
                        }
                    }
                } while (bLockNeeded);

                // The entry is checked again here because another thread may have changed it after
                // the probe loop released the global lock.
                lock (c_ResGroupSnapCacheLock)
                {
                    if (c_ResGroupSnapCache.ContainsKey(strResGroup_SSCacheKey))
                    {
                        if (c_ResGroupSnapCache[strResGroup_SSCacheKey].IsCacheValid())
                        {
                            AzureLogger.debug("Using cached snapshot list for resource group [{0}]", strResGroup_SSCacheKey);
                            return c_ResGroupSnapCache[strResGroup_SSCacheKey].snapshotList;
                        }
                        else
                        {
                            AzureLogger.debug("Cached snapshot list for resource group [{0}] has expired, resyncing list from Azure cloud", strResGroup_SSCacheKey);
                            // An expired entry is dropped and replaced below, so this thread
                            // becomes the one that refreshes it.
                            c_ResGroupSnapCache.Remove(strResGroup_SSCacheKey);
                        }
                    }

                    //Add a new entry in cache
                    ownedCacheObj = new ResourceGroupSnapshotObj();
                    // Inserting the entry and entering its lockObj both happen under the global
                    // lock, so no other thread can probe the new entry before it is locked.
                    // lockObj then stays held by this thread for the whole enumeration, outside
                    // the global lock.
                    c_ResGroupSnapCache[strResGroup_SSCacheKey] = ownedCacheObj;

                    //Block this resource until cache sync is finished.
                    Monitor.Enter(ownedCacheObj.lockObj);
                    bLockToken = true;
                }

                var stopwatch = new Stopwatch();
                stopwatch.Start();
                // The slow enumeration runs without the global lock, so entries for other resource
                // groups stay usable in the meantime.
                List<Snapshot> snapshotList = _GetAllManagedSnapshots(resourceGroup);
                stopwatch.Stop();
                TimeSpan ts = stopwatch.Elapsed;
                // Formats as hours:minutes:seconds.hundredths; 1 minute 5.437 seconds prints as
                // 00:01:05.43.
                string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);
                AzureLogger.debug("Snapshot enumeration for resource group [{0}] took [{1}]", strResGroup_SSCacheKey, elapsedTime);

                //enter lock
                lock (c_ResGroupSnapCacheLock)
                {
                    // The list and sync time are stored before lockObj is released, so a thread
                    // that stops waiting finds a filled entry. Monitor.Exit has to run on the
                    // thread that entered, which is why this same call both takes and releases
                    // lockObj.
                    ownedCacheObj.snapshotList = snapshotList;
                    ownedCacheObj.lastSyncedTime = DateTime.Now;

                    //we are done with cache update. unlock
                    Monitor.Exit(ownedCacheObj.lockObj);
                    bLockToken = false;
                    return ownedCacheObj.snapshotList;
                }
            }
            catch (Exception exc)
            {
                // On failure the entry under this key is removed, so the next caller starts a
                // fresh sync. lockObj is released if this thread holds it, so waiting threads stop
                // blocking instead of waiting out the timeout.
                AzureLogger.error("GetAllManagedSnapshots: Exception [{0}]", exc.ToString());
                lock (c_ResGroupSnapCacheLock)
                {
                    if (c_ResGroupSnapCache.ContainsKey(strResGroup_SSCacheKey))
                    {
                        ResourceGroupSnapshotObj cacheObj = c_ResGroupSnapCache[strResGroup_SSCacheKey];
                        c_ResGroupSnapCache.Remove(strResGroup_SSCacheKey);
                    }
                    if (bLockToken)
                    {
                        Monitor.Exit(ownedCacheObj.lockObj);
                        bLockToken = false;
                    }
                }
                return null;
            }
        }
    }
}
