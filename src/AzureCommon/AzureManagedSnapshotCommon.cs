/*
 * Creates incremental managed-disk snapshots and looks existing snapshots up through Azure
 * Resource Manager REST calls, all sent by one IAzureRESTHelper to URLs built from the
 * connection's management endpoint and subscription ID. Creation runs in this order: build the URL
 * and JSON body, send a PUT, optionally sleep, poll the async operation, parse its result JSON
 * into an SDiskInfoLib, then register the snapshot in the compute layer's cache by name. Lookup
 * runs the other way: a GET on the snapshot finds its source disk, then the compute layer is asked
 * for that disk's snapshot matching a GUID, first in the snapshot's own resource group and then in
 * the VM's group. Failures are reported by returning false, null or an empty string, with messages
 * logged and often stored in LastErrorString, which also writes through to the compute object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// Holds the compute, connection, storage and logger collaborators, and the REST helper that
    /// every request in this class goes through, so retry behaviour on exceptions is whatever that
    /// helper's delegate decides.
    /// </summary>
    public class AzureManagedSnapshotCommon
    {
        public IAzureCompute AzCompute { get; }
        public IAzureConnection AzConnection { get; set; }
        public IAzureLogger AzureLogger { get; set; }
        public IAzureStorage AzStorage { get; }
        public IAzureRESTHelper RestAPIHelper { get; }
        /// <summary>
        /// Setting this also copies the text into AzCompute.LastErrorString, so a caller that reads
        /// errors from the compute object sees the same message; AzCompute must therefore be
        /// non-null before any failure path sets it.
        /// </summary>
        public string LastErrorString
        { 
            get
            {
                return _lastErrorString;
            }
            set
            {
                _lastErrorString = value;
                AzCompute.LastErrorString = _lastErrorString;
            }
        }
        /// <summary>
        /// If we have initial statusCode = Accepted, maximum seconds to wait before polling for success/failure
        /// Using this delay (best effort) to try to avoid a poll before the target of 
        /// the Azure Resource Managed Async operation is complete.
        /// </summary>
        /// <value></value>
        public int InProgressInitialPollDelaySeconds { get; set; } = 0;
        /// <summary>
        /// Starts empty, so the getter returns "" until some failure path assigns a message.
        /// </summary>
        private string _lastErrorString = "";

        /// <summary>
        /// Builds its own AzureSDKRESTHelper, so every request made by this instance gets the
        /// common exception retry policy.
        /// </summary>
        public AzureManagedSnapshotCommon(IAzureCompute compute, IAzureConnection connection, IAzureStorage storage, IAzureLogger logger)
        {
            AzCompute = compute;
            AzConnection = connection;
            AzStorage = storage;
            AzureLogger = logger;
            // The delegate is bound to a new AzureRESTExceptionDelegate instance, so
            // CommonExceptionRetryDelegate decides whether a request that threw is retried.
            RestAPIHelper = new AzureSDKRESTHelper(AzConnection, AzureLogger) { ExceptionRetryDelegate = new RESTAPIExceptionRetryDelegate(new AzureRESTExceptionDelegate().CommonExceptionRetryDelegate) };

        }
        /// <summary>
        /// Uses the supplied helper exactly as given, including whatever retry delegate it already
        /// carries.
        /// </summary>
        public AzureManagedSnapshotCommon(IAzureCompute compute, IAzureConnection connection, IAzureStorage storage, IAzureLogger logger, IAzureRESTHelper restHelper)
        {
            AzCompute = compute;
            AzConnection = connection;
            AzStorage = storage;
            AzureLogger = logger;
            RestAPIHelper = restHelper;
        }

        #region Snapshot REST API
        /// <summary>
        /// Concatenates the management endpoint directly with "subscriptions/...", so the endpoint
        /// is expected to end with a slash; for example endpoint E, subscription S, group rg1 and
        /// name snap1 give E +
        /// "subscriptions/S/resourceGroups/rg1/providers/Microsoft.Compute/snapshots/snap1?api-version="
        /// plus the version. The result is the same as GenerateGetSnapshotURL for the same
        /// arguments.
        /// </summary>
        protected internal string GenerateIncrementalSnapshotURL(string snapshotName, string resourceGroup)
        {
            string API_VERSION = "2019-03-01";

            string url = string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/snapshots/{3}?api-version={4}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        resourceGroup,
                                        snapshotName,
                                        API_VERSION);
            return url;
        }
        /// <summary>
        /// Request body for REST API call to create an incremental snapshot.
        /// </summary>
        /// <param name="snapshotName"></param>
        /// <param name="location"></param>
        /// <param name="sourceDiskID"></param>
        /// <param name="snapshotTags"></param>
        /// <returns></returns>
        protected internal string GenerateIncrementalSnapshotBody(string snapshotName, string location, string sourceDiskID, Dictionary<string, string> snapshotTags)
        {
            // Tags become a JSON object such as {"Type":"IncrementalSnapshot"}; a null dictionary
            // would serialize to null, but the only caller shown rejects null tags first.
            string tagString = JsonConvert.SerializeObject(snapshotTags);

            // The doubled braces are literal braces under string.Format; the body asks for a Copy
            // of the resource given in sourceUri, sends "incremental" as the string "true", and
            // inserts the name, location and source ID exactly as passed.
            string createSnapshotBody =
                                       string.Format(
                                                    "{{\"name\": \"{0}\"," +
                                                    "\"location\": \"{1}\"," +
                                                     "\"properties\": {{" +
                                                     "\"creationData\": {{" +
                                                     "\"createOption\": \"Copy\"," +
                                                     "\"sourceUri\": \"{2}\"" +
                                                     "}}," +
                                                     "\"incremental\" : \"true\"" +
                                                     "}}," +
                                                       "\"tags\":{3}" +
                                                   "}}", snapshotName, location, sourceDiskID, tagString);
            return createSnapshotBody;
        }
        /// <summary>
        /// Sends a PUT for an incremental snapshot of createSnapshotCtx.diskInfo, waits for the
        /// async operation, then fills snapshotDiskInfo from the result. It writes "Type" into the
        /// caller's tag dictionary, so the caller sees that entry afterwards. createSnapshotCtx and
        /// its diskInfo are read without null checks, so both must be set.
        /// </summary>
        public bool CreateIncrementalSnapshotRESTAPI(ManagedSnapshotCtx createSnapshotCtx, string snapshotName, ref SDiskInfoLib snapshotDiskInfo, ref Dictionary<string,string> snapshotTags)
        {

            // Both ref arguments are checked before anything is sent or the tag dictionary is
            // changed.
            if (snapshotDiskInfo == null)
            {
                throw new ArgumentNullException("snapshotDiskInfo");
            }
            if (snapshotTags == null)
            {
                throw new ArgumentNullException("snapshotTags");
            }
            // Mark the snapshot as incremental in the tag's list

            snapshotTags["Type"] = "IncrementalSnapshot";
            
            // The disk's own resource group takes precedence; the context's group is used only
            // when the disk's is null or empty.
            string resourceGroup = !string.IsNullOrEmpty(createSnapshotCtx.diskInfo.strResourceGroup) ? createSnapshotCtx.diskInfo.strResourceGroup : createSnapshotCtx.strResourceGroup;
            string uri = GenerateIncrementalSnapshotURL(snapshotName, resourceGroup);
            // sourceUri in the body is the source disk's managed disk ID.
            string body = GenerateIncrementalSnapshotBody(snapshotName, createSnapshotCtx.strLocation, createSnapshotCtx.diskInfo.strManagedDiskID, snapshotTags);
            var request = new RESTRequestInfo
            {
                Uri = uri,
                Method = "PUT",
                Body = body,
                LogOutput = true
            };

            RESTResponseInfo response;

            if (!RestAPIHelper.InvokeRESTAPI(request, out response))
            {
                // BadRequest is taken to mean the region lacks incremental snapshots; it is logged
                // only at debug level and leaves LastErrorString unchanged, while any other
                // failure sets it.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    AzureLogger.debug("Incremental snapshots are not supported in region [{0}]", createSnapshotCtx.strLocation);
                }
                else
                {
                    LastErrorString = string.Format("Failed to create managed disk snapshot using REST API for disk [{0}]", createSnapshotCtx.diskInfo.strManagedDiskID);
                }
                return false;
            }

            // Check status of Azure Async Operation returned in the response

            if (InProgressInitialPollDelaySeconds > 0)
            {
                // A value of 0, the default, skips the wait; for example 10 blocks the calling
                // thread for 10 × 1000 = 10,000 ms before the first poll.
                AzureLogger.debug("CreateIncrementalSnapshotRESTAPI accepted.  Waiting {0} seconds before starting to poll for success", InProgressInitialPollDelaySeconds);
                System.Threading.Thread.Sleep(InProgressInitialPollDelaySeconds * 1000);
            }
            
            bool asyncOpSuccess = false;
            // Builds the polling request from the PUT response and gives it a 30-second
            // AsyncWaitTimeInSecs.
            var asyncRequestInfo = RESTRequestInfo.GetAsyncRequestInfo(response);
            asyncRequestInfo.AsyncWaitTimeInSecs = 30;
            AzureLogger.debug("CreateIncrementalSnapshotRESTAPI staring poll for success");
            // Two failures are told apart: the helper itself fails to poll (false return), or
            // polling completes but asyncOpSuccess reports the operation failed. On success,
            // response holds the final poll result, whose body is parsed next.
            if (!RestAPIHelper.WaitForAsyncOperation(asyncRequestInfo, out response, ref asyncOpSuccess))
            {
                LastErrorString = string.Format("Failed to check the status of Azure Async Operation [{0}]", asyncRequestInfo.Uri);
                AzureLogger.error(LastErrorString);
                return false;
            }
            if (!asyncOpSuccess)
            {
                LastErrorString = string.Format("The Azure Async operation with URL [{0}] failed.", asyncRequestInfo.Uri);
                AzureLogger.error(LastErrorString);
                return false;
            }
            // Now get the manageddiskID for the snapshot and cache the info
            if (!GetSnapshotInfoFromJSON(response.ContentString, ref snapshotDiskInfo))
            {
                LastErrorString = string.Format("Failed to fetch snapshot information for disk [{0}]", createSnapshotCtx.diskInfo.strManagedDiskID);
                AzureLogger.error(LastErrorString);
                return false;
            }
            // Marked incremental only after the result JSON has been parsed.
            snapshotDiskInfo.isIncrementalSnapshot = true;
            AzureLogger.debug("Snapshot with name [{0}] created successfully for managed disk [{1}]", snapshotName, createSnapshotCtx.diskInfo.strName);
            AzureLogger.debug("SnapshotID [{0}]", snapshotDiskInfo.strManagedDiskID);

            // The cache key's resource group comes from the new snapshot's returned ID, not from
            // the group used in the PUT; if it cannot be parsed, false is returned without setting
            // LastErrorString even though the snapshot was created.
            SResourceInfoLib resInfo = AzureResourceManagement.parseResourceID(snapshotDiskInfo.strManagedDiskID);
            if (string.IsNullOrEmpty(resInfo.resourceGroup) || string.IsNullOrEmpty(resInfo.resourcename))
            {
                AzureLogger.error("Failed to extract disk name from the managed disk ID [{0}]", snapshotDiskInfo.strManagedDiskID);
                return false;
            }
            
            // The cache call's result is not checked; true is returned either way.
            AddSnapshotToCacheByName(resInfo.resourceGroup, snapshotName);  
      
            return true;
        }

        /// <summary>
        /// Expects an async operation result shaped like
        /// {"properties":{"output":{"id":...,"properties":{"diskSizeGB":...,"encryptionSettings":{"enabled":...}}}}},
        /// with encryptionSettings optional. Fields are written into snapshotInfo one by one, so a
        /// failure part-way can leave the ID set but the size unset. Any parse or conversion
        /// exception is logged and turns into false.
        /// </summary>
        public bool GetSnapshotInfoFromJSON(string snapshotJSON, ref SDiskInfoLib snapshotInfo)
        {

            try
            {
                // Now parse the JSON output
                var joOutput = JObject.Parse(snapshotJSON);
                // JObject.Parse throws rather than returning null, so the check that matters is
                // that properties, properties.output and properties.output.properties all exist.
                if (joOutput != null && joOutput["properties"] != null && joOutput["properties"]["output"] != null && joOutput["properties"]["output"]["properties"] != null)
                {
                    snapshotInfo.strManagedDiskID = (string)joOutput["properties"]["output"]["id"];
                    // A missing diskSizeGB yields a null token, and the explicit long conversion
                    // throws; that is caught below and reported as false.
                    snapshotInfo.diskSizeInGB = (long)joOutput["properties"]["output"]["properties"]["diskSizeGB"];
                    if (joOutput["properties"]["output"]["properties"]["encryptionSettings"] != null)
                    {
                        // isEncrypted is assigned only when encryptionSettings is present;
                        // otherwise the caller's previous value is kept.
                        snapshotInfo.isEncrypted = (bool)joOutput["properties"]["output"]["properties"]["encryptionSettings"]["enabled"];
                        AzureLogger.error("Snaoshot [{0}] is an encrypted snapshot", snapshotInfo.strManagedDiskID);
                    }
                }
                else
                {
                    AzureLogger.error("The JSON response [{0}] doesn't contain the expected properties", snapshotJSON);
                    return false;
                }
                return true;
            }
            catch (Exception exp)
            {
                AzureLogger.error("GetSnapshotInfoFromJSON Exception [{0}]", exp.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns the last '/'-separated segment, e.g.
        /// ".../providers/Microsoft.Compute/snapshots/snap1" gives "snap1"; an ID ending in '/'
        /// gives "". A null ID throws inside the try and yields "". Because the method is static,
        /// it logs through AzureLoggerSingleton instead of the instance logger.
        /// </summary>
        public static string GetSnapshotNameFromSnapshotResourceId(string snapshotResourceId)
        {
            try
            {
                string[] tempSnapshotName = snapshotResourceId.Split('/');
                return tempSnapshotName[tempSnapshotName.Length - 1];
            }
            catch (Exception)
            {
                AzureLoggerSingleton.Instance.Error("GetSnapshotNameFromSnapshotResourceId", "Snapshot Resource Id [{0}] is not valid", string.IsNullOrEmpty(snapshotResourceId)?"":snapshotResourceId);
                return "";
            }

        }

        /// <summary>
        /// Produces the same URL as GenerateIncrementalSnapshotURL; here it is used for a GET that
        /// reads the snapshot back.
        /// </summary>
        protected internal string GenerateGetSnapshotURL(string snapshotName, string resourceGroup)
        {
            string API_VERSION = "2019-03-01";
            string url = string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/snapshots/{3}?api-version={4}",
                                        AzConnection.GetManagementEndPoint(),
                                        AzConnection.GetSubscriptionId(),
                                        resourceGroup,
                                        snapshotName,
                                        API_VERSION);
            return url;
        }
        /// <summary>
        /// Passes straight through to the compute layer's name-based snapshot cache.
        /// </summary>
        private bool AddSnapshotToCacheByName(string resourceGroup, string snapshotName)
        {
            return AzCompute.AddSnapshotToCacheByName(resourceGroup, snapshotName);
        }
        
        public bool GetSnapshotByName(string resourceGroup, string snapshotName, out AzureManagedSnapshot managedSnapshot)
        {
            // managedSnapshot stays null on every path except a 200 response, so callers can test
            // it instead of the return value.
            managedSnapshot = null;
            try
            {
                string url = GenerateGetSnapshotURL(snapshotName, resourceGroup);
                var request = new RESTRequestInfo
                {
                    Method = "GET",
                    Uri = url,
                    NeedsAuth = true
                };

                bool isSuccess;
                RESTResponseInfo response;

                isSuccess = RestAPIHelper.InvokeRESTAPI(request, out response);
                // A successful call with any status other than 200 returns false without logging
                // anything here.
                if (isSuccess && response.IsStatusValid && response.StatusCode == HttpStatusCode.OK)
                {
                    var jsonResp = JObject.Parse(response.ContentString);
                    // Deserializes the whole response body into AzureManagedSnapshot through
                    // Newtonsoft's ToObject.
                    managedSnapshot = jsonResp.ToObject<AzureManagedSnapshot>();
                    return isSuccess;
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error("GetSnapshotByName Common", "Exception - [{0}]", e.ToString());
            }

            return false;
        }
        /// <summary>
        /// Get source managed disk name for a managed disk snapshot
        /// </summary>
        /// <param name="strSnapshotID"></param>
        /// <returns></returns>
        public string GetSourceDiskForSnapshot(string strSnapshotID)
        {
            // Three outcomes: null when the ID cannot be split into group and name, "" when the
            // GET fails or the snapshot has no source in its creation data, otherwise the source
            // resource ID.
            AzureLogger.debug("GetSourceDiskForSnapshot Common - Getting source disk for snapshot with resource id [{0}] ", strSnapshotID);
            // Get the "resourceGroup" and "diskName" for the snapshot
            string sourceDiskID = "";
            // The last segment of a snapshot ID is the snapshot's name, so diskName here holds the
            // snapshot's name, which is what GetSnapshotByName expects.
            if (!AzureUtils.GetResourceNameAndGroupFromID(strSnapshotID, out string resourceGroup, out string diskName))
            {
                AzureLogger.error("Failed to extract disk name from the snapshot disk ID [{0}]", strSnapshotID);
                return null;
            }
            
            // The bool result is not read; a failed lookup is detected by managedDiskSnapshot
            // staying null.
            GetSnapshotByName(resourceGroup, diskName, out AzureManagedSnapshot managedDiskSnapshot);

            if (managedDiskSnapshot!=null)
            {
                // Any missing level (Properties, CreationData or SourceResourceId) leaves the
                // result "".
                sourceDiskID = managedDiskSnapshot.Properties?.CreationData?.SourceResourceId ?? "";
            }
            return sourceDiskID;
        }
        /// <summary>
        /// Get snapshot ID corresponding to the specified source disk and snapshotGUID (snapshot name)
        /// </summary>
        /// <param name="strSnapshotGUID"></param>
        /// <returns></returns>
        public bool GetManagedDiskSnapshotIDForSnapshotGUID(string strSourceDiskID, string strSnapshotGUID, bool bSnapBackup, ref string strSnapshotID, string strResourceGroup="")
        {
            // Finds the ID of the snapshot of strSourceDiskID whose name matches strSnapshotGUID
            // by asking AzCompute.GetManagedDiskSnapshots and taking its first result.
            // strSnapshotID is written before it is checked for emptiness, so after a false return
            // it may hold "". Any exception sets LastErrorString to the exception's message.
            try
            {
                AzureLogger.debug("GetManagedDiskSnapshotIDForSnapshotGUID Common - Source Disk ID [{0}], Snapshot GUID [{1}] ", strSourceDiskID, strSnapshotGUID);
                if (string.IsNullOrEmpty(strSourceDiskID) || string.IsNullOrEmpty(strSnapshotGUID))
                {
                    AzureLogger.error("At least one of the parameters is invalid");
                    LastErrorString = string.Format("Invalid parameters for fetching managed disk snapshot for snapshot GUID [{0}]", strSnapshotGUID);
                    return false;
                }
                // Build snapshotInfo for lookup caller

                SDiskInfoLib snapshotInfo = new SDiskInfoLib();
                
                // Fails only when the ID cannot be parsed and no disk name came out either; a
                // false return that still yields a name goes on to the lookup.
                if (!AzureUtils.GetResourceNameAndGroupFromID(strSourceDiskID, out string resourceGroup, out string diskName) && string.IsNullOrEmpty(diskName))
                {
                    LastErrorString = string.Format("Failed to extract disk name from the source disk ID[{0}]", strSourceDiskID);
                    AzureLogger.error(LastErrorString);
                    return false;
                }
                // An explicit strResourceGroup wins; e.g. "" with a source disk in "rg1" searches
                // "rg1", while "rg2" searches "rg2" whatever the disk ID says.
                if (string.IsNullOrEmpty(strResourceGroup))
                {
                    if (string.IsNullOrEmpty(resourceGroup))
                    {
                        LastErrorString = string.Format("No resource group to work with. Failed to find snapshot  GUID [{0}] without a resource group.", strSnapshotGUID);
                        AzureLogger.error(LastErrorString);
                        return false;
                    }
                    strResourceGroup = resourceGroup;
                }
                // A fresh SDiskInfoLib carrying only the disk name and full source disk ID serves
                // as the lookup key for the compute layer.
                snapshotInfo.strName = diskName;
 
                snapshotInfo.strManagedDiskID = strSourceDiskID;

                // Get list of snapshots for the source disk. 
                // Switch to specify whether to match the "snapbackup" portion of the nanosnapshot
                List<SDiskInfoLib> snapshots = AzCompute.GetManagedDiskSnapshots(snapshotInfo, strSnapshotGUID, bSnapBackup, strResourceGroup, true);
                
                // Only the first returned snapshot is used; further matches are ignored.
                if (snapshots!=null && snapshots.Count>0)
                {
                    // We'll only have one at this point...
                    strSnapshotID = snapshots[0].strManagedDiskID;
                    AzureLogger.debugLow("Found snapshot [{0}]", strSnapshotID);
                    if (string.IsNullOrEmpty(strSnapshotID))
                    {
                        LastErrorString = string.Format("Invalid snapshotID for snapshot with GUID [{0}]", strSnapshotGUID);
                        AzureLogger.error(LastErrorString);
                        return false;
                    }
                }
                else
                {
                    LastErrorString = string.Format("No snapshots for disk [{0}] with snapshot GUID [{1}]", diskName,  strSnapshotGUID);
                    AzureLogger.error(LastErrorString);
                    return false;
                }

                return true;
            }
            catch (Exception exp)
            {
                AzureLogger.error("GetManagedDiskSnapshotIDForSnapshotGUID Exception [{0}]", exp.ToString());
                LastErrorString = exp.Message;
                return false;
            }   
        }
        #endregion
        #region Metadata Functions
        /// <summary>
        /// Resolves a snapshot GUID to a snapshot name and resource group, given a known snapshot
        /// of the same source disk in snapshotDiskInfo. snapshotDiskInfo and its strManagedDiskID
        /// must be non-null, since Contains is called on the ID directly.
        /// </summary>
        public bool GetManagedDiskSnapshotNameById(string vmResourceGroup, string snapshotId,  SDiskInfoLib snapshotDiskInfo, out string snapshotName, out string snapshotResourceGroup)
        {
            snapshotName = "";
            snapshotResourceGroup = "";

            bool snapBackup = false;
            // The snapBackup switch is set only when the known snapshot's ID contains this marker,
            // and is passed through to the GUID lookup as its match switch.
            if (snapshotDiskInfo.strManagedDiskID.Contains("_PELVEVEL_GXMD_SNAP_"))
            {
                snapBackup = true;
            }
            // Get source disk name from the snapshot
            string sourceDiskID = GetSourceDiskForSnapshot(snapshotDiskInfo.strManagedDiskID);
            // Covers both the null result (unparseable ID) and the "" result (GET failed or no
            // source recorded).
            if (string.IsNullOrEmpty(sourceDiskID))
            {
                AzureLogger.error("Failed to get source disk for snapshot [{0}]", snapshotDiskInfo.strManagedDiskID);
                return false;
            }

            string resourceID = "";
            // for now we expect the snapshots to be in the same resource group as the disk
            var diskRes = AzureResourceManagement.parseResourceID(snapshotDiskInfo.strManagedDiskID);
            // Defaults to the group parsed from the known snapshot's ID; it changes only when the
            // snapshot is found in the fallback group.
            snapshotResourceGroup = diskRes.resourceGroup;

            // The first search is limited to the known snapshot's resource group.
            bool result = GetManagedDiskSnapshotIDForSnapshotGUID(sourceDiskID, snapshotId, snapBackup, ref resourceID, diskRes.resourceGroup);

            if (!result)
            {
                AzureLogger.error("Failed to get matching snapshot with GUID [{0}] in disk resource group [{1}].", snapshotId, diskRes.resourceGroup);

                // Compared case-insensitively, so a snapshot group "RG-A" with VM group "rg-a"
                // skips the fallback, while VM group "rg-b" triggers a second search there;
                // vmResourceGroup must be non-null.
                if (diskRes.resourceGroup.ToLower() != vmResourceGroup.ToLower())
                {
                    AzureLogger.debug("looking for snapshot with GUID [{0}] in fallback resource group [{1}].", snapshotId, vmResourceGroup);

                    result = GetManagedDiskSnapshotIDForSnapshotGUID(sourceDiskID, snapshotId, snapBackup, ref resourceID, vmResourceGroup);

                    if (!result)
                    {
                        AzureLogger.error("Failed to get matching snapshot with GUID [{0}] in fallback resource group [{1}].", snapshotId, vmResourceGroup);
                    }
                    else
                    {
                        AzureLogger.debug("Found with GUID [{0}] in fallback resource group [{1}].", snapshotId, vmResourceGroup);
                        snapshotResourceGroup = vmResourceGroup;
                    }
                }
                // Reached only after the first search failed; false here means the fallback also
                // failed or was skipped because both groups are equal.
                if (!result)
                {
                    return false;
                }
            }
            // The name is the resource-name part of the found snapshot ID.
            snapshotName = AzureResourceManagement.parseResourceID(resourceID).resourcename;
            return true;
        }
        #endregion
    }
}
