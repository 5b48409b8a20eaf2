/*
 * Manages managed-disk snapshots through the compute REST layer: it builds snapshot request URLs
 * and JSON bodies, creates snapshots and copies the returned fields into an SDiskInfoLib, and
 * reads, lists and deletes snapshots. It also finds the snapshot tagged with a given backup set
 * identifier, retrying in a second resource group when the first search fails. The REST operations
 * and the SAS helper are built lazily on first use from the connection, logger and cancellation
 * source held here. The REST operations take this instance as their error callback, so
 * LastErrorString forwards each error to the compute object's callback. Read access is granted and
 * revoked through the SAS helper. Revoking first checks the snapshot's disk state, so a snapshot
 * with no active access counts as done.
 */
using AzureSDKWrapper.AzureCommon.Compute.Snapshots;
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// this class contains operations performed against a dependent service (compute) and the disks it hosts.
    /// It contains operations to create disks snapshots which is done by communicating with the Compute service.
    /// </summary>
    public class ManagedDiskSnapshotOps : ITimeToQuitCallback, ILastErrorInfoCallback
    {
        #region Properties
        public IAzureCompute AzCompute { get; }
        public IAzureConnection AzConnection { get; set; }

        public IAzureLogger AzureLogger { get; set; }
        public IAzureStorage AzStorage { get; }
        public IAzureResourceManager AzResource { get; }

        /// <summary>
        /// The REST helper:
        /// Needed to perform the REST calls,
        /// 
        /// </summary>
        internal IAzureRESTHelper RestAPIHelper { get; set; }

        public ILastErrorInfoCallback ParentLastErrorInfoCallback { get; set; } = null;

        #region ILastErrorInfo
        string _lastErrorString = "";
        /// <summary>
        /// Each assignment is forwarded to ParentLastErrorInfoCallback when one is set, so the
        /// compute object sees the same error text.
        /// </summary>
        public string LastErrorString
        {
            get => _lastErrorString;
            set
            {
                _lastErrorString = value;
                if (ParentLastErrorInfoCallback != null)
                    ParentLastErrorInfoCallback.SetLastErrorString(_lastErrorString);
            }
        }
        #endregion

        public int InProgressInitialPollDelaySeconds { get; set; } = 0;

        private IAzureSASCommon _SASCommon = null;
        /// <summary>
        /// Built on first access from the parent callback, connection, logger and cancellation
        /// source current at that moment. Later changes to those properties do not reach an
        /// instance already built unless SASCommon is reassigned.
        /// </summary>
        public IAzureSASCommon SASCommon
        {
            get
            {
                if (_SASCommon == null)
                {
                    _SASCommon = new AzureSASCommon(ParentLastErrorInfoCallback,
                                                    AzConnection,
                                                    AzureLogger,
                                                    CancellationTokenSource);
                }
                return _SASCommon;
            }
            set => _SASCommon = value;
        }

        private AzureSDKWrapper.AzureCommon.Compute.Snapshots.ISnapshotRESTOps _snapshotRESTOps = null;
        /// <summary>
        /// Created on first access with this instance as error callback and with RESTAPIVersion
        /// copied from SnapshotRESTAPIVersion at that time. Setting SnapshotRESTAPIVersion
        /// afterwards changes the URLs built by GenerateSnapshotURL, but not the version the
        /// existing REST operations were given.
        /// </summary>
        public AzureSDKWrapper.AzureCommon.Compute.Snapshots.ISnapshotRESTOps SnapshotRESTOps
        {
            get
            {
                if(_snapshotRESTOps == null)
                {
                    _snapshotRESTOps = new AzureSDKWrapper.AzureCommon.Compute.Snapshots.SnapshotRESTOps
                                            (AzConnection, AzureLogger, this, CancellationTokenSource)
                    {
                        RESTAPIVersion = SnapshotRESTAPIVersion
                    };
                }
                return _snapshotRESTOps;
            }
            set => _snapshotRESTOps = value;
        }
        /// <summary>
        /// Used both in GenerateSnapshotURL and for the lazily created REST operations.
        /// GetLatestSnapshotAPIVersion reads a value of the same form from the provider listing.
        /// </summary>
        public string SnapshotRESTAPIVersion { get; set; } = "2022-07-02";

        public int AsyncWaitMaxAttempts { get; set; } = 10;

        #endregion
        #region ITimeToQuit

        /// <summary>
        /// Set by SignalTimeToQuit, which also forwards the flag to RestAPIHelper.
        /// </summary>
        public bool TimeToQuit { get; set; } = false;

        System.Threading.CancellationTokenSource _cancellationTokenSource;
        public System.Threading.CancellationTokenSource CancellationTokenSource
        {
            get => _cancellationTokenSource;
            set => _cancellationTokenSource = value;
        }
        #endregion
        //Constructors
        public ManagedDiskSnapshotOps(IAzureCompute compute,
                                        IAzureConnection connection,
                                        IAzureStorage storage,
                                        IAzureResourceManager resource,
                                        IAzureLogger logger)
        {
            this.AzCompute = compute;
            // The parent callback is taken from the compute object, so errors recorded here also
            // reach it.
            this.ParentLastErrorInfoCallback = compute.ComputeLastErrorInfoCallback;
            this.AzConnection = connection;
            this.AzStorage = storage;
            this.AzResource = resource;
            this.AzureLogger = logger;
            CancellationTokenSource = compute.CancellationTokenSource;
        }
        public ManagedDiskSnapshotOps(IAzureCompute compute,
                                        IAzureConnection connection,
                                        IAzureStorage storage,
                                        IAzureResourceManager resource,
                                        IAzureLogger logger,
                                        IAzureRESTHelper restHelper)
        {
            // This constructor leaves ParentLastErrorInfoCallback null, so errors stay in
            // LastErrorString on this instance.
            this.AzCompute = compute;
            this.AzConnection = connection;
            this.AzStorage = storage;
            this.AzResource = resource;
            this.AzureLogger = logger;
            this.RestAPIHelper = restHelper;
            CancellationTokenSource = compute.CancellationTokenSource;
        }

        public void SetLastErrorString(string errorString)
        {
            LastErrorString = errorString;
        }
        #region AzureManaged Snapshot API


        protected internal string GenerateSnapshotURL(string resourceGroup, string snapshotName)
        {
            // The management endpoint is inserted directly before "subscriptions", so
            // GetManagementEndPoint must return a value ending in '/'. The API version comes from
            // SnapshotRESTAPIVersion at call time. For group "rg1" and snapshot "snap1" the path
            // ends in
            // resourceGroups/rg1/providers/Microsoft.Compute/snapshots/snap1?api-version=<version>.
            string SnapshotTemplateURL = @"{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/snapshots/{3}?api-version={4}";

            return string.Format(SnapshotTemplateURL,
                                  AzConnection.GetManagementEndPoint(),
                                  AzConnection.GetSubscriptionId(),
                                  resourceGroup,
                                  snapshotName,
                                  SnapshotRESTAPIVersion);
        }

        protected internal string GenerateSnapshotBody(string snapshotName, string location, string sourceDiskID, bool bIsIncremental,Dictionary<string, string> snapshotTags)
        {
            // Tags become a JSON object such as {"Type":"IncrementalSnapshot"}, which is spliced
            // in as the value of "tags".
            String tagForBody = JsonConvert.SerializeObject(snapshotTags);
            // Doubled braces are literal braces for string.Format. The snapshot copies the disk
            // named in sourceUri. The bool is formatted by its ToString, so the body carries
            // "incremental" : "True" or "False" as a string.
            string snapshotTemplateBody = "{{\"name\": \"{0}\",\"location\": \"{1}\",\"properties\": {{\"creationData\": {{\"createOption\": \"Copy\",\"sourceUri\": \"{2}\"}},\"incremental\" : \"{3}\"}},\"tags\":{4}}}";
            return String.Format(snapshotTemplateBody, snapshotName, location, 
                                sourceDiskID, bIsIncremental, tagForBody);
        }

        public bool CreateSnapshot(string resourceGroup,
                                   string snapshotName,
                                   ManagedSnapshotCtx createSnapshotCtx,
                                   ref SDiskInfoLib snapshotDiskInfo,
                                   ref Dictionary<string, string> snapshotTags,
                                   out AzureRESTAPIErrorResponse errorResponse)
        {
            // Both ref arguments must be non-null: the info object is filled on success and the
            // tag dictionary is changed in place.
            if (snapshotDiskInfo == null)
                throw new ArgumentNullException(nameof(snapshotDiskInfo));
            if (snapshotTags == null)
                throw new ArgumentNullException(nameof(snapshotTags));

            // Mutates the caller's dictionary, so after an incremental request the caller's tags
            // hold Type=IncrementalSnapshot, overwriting any earlier Type value.
            if (createSnapshotCtx.bIncrementalSnapshot)
            {
                snapshotTags["Type"] = "IncrementalSnapshot";
            }
            string strSnapshotURL = GenerateSnapshotURL(resourceGroup, snapshotName);

            string strSnapshotBody = "";

            strSnapshotBody = GenerateSnapshotBody(snapshotName,
                                                   createSnapshotCtx.strLocation,
                                                   createSnapshotCtx.diskInfo.strManagedDiskID,
                                                   createSnapshotCtx.bIncrementalSnapshot,
                                                   snapshotTags);

            bool bRet;
            Snapshot snapshotResponse;
            // errorResponse is whatever the REST layer returns; this method passes it through
            // unchanged.
            bRet = SnapshotRESTOps.CreateSnapshot(resourceGroup,
                                                  snapshotName,
                                                  strSnapshotBody,
                                                  out snapshotResponse,
                                                  out errorResponse);
            if (bRet)
            {
                // Copies id, source disk, size, incremental flag and encryption state from the
                // response into the caller's info, then registers the new snapshot name in the
                // compute object's cache.
                UpdateInfoLibWithSnapshot(snapshotResponse, ref snapshotDiskInfo);

                AzureLogger.Debug("CreateSnapshot", "Created Snapshot [{0}] in resource group [{1}] for managed disk [{2}]", snapshotName, resourceGroup, createSnapshotCtx.diskInfo.strName);
                AzureLogger.Debug("CreateSnapshot", "SnapshotID [{0}]", snapshotDiskInfo.strManagedDiskID);

                AddSnapshotToCacheByName(resourceGroup, snapshotName);
            }
            return bRet;
        }

        public bool GetSnapshotInfoFromJSON(string snapshotJSON,
                                            ref SDiskInfoLib snapshotInfo)
        {
            try
            {
                // Reads the snapshot from properties.output: the id comes from output.id and the
                // size from output.properties.diskSizeGB. Unparsable JSON, or a diskSizeGB that is
                // missing or not a number, throws inside the cast and ends in the catch, which
                // returns false.
                JObject parsedJson = JObject.Parse(snapshotJSON);

                if (parsedJson != null && parsedJson["properties"] != null && parsedJson["properties"]["output"] != null && parsedJson["properties"]["output"]["properties"] != null)
                {
                    snapshotInfo.strManagedDiskID = (string)parsedJson["properties"]["output"]["id"];
                    snapshotInfo.diskSizeInGB = (long)parsedJson["properties"]["output"]["properties"]["diskSizeGB"];

                    // isEncrypted is set only when encryptionSettings exists; otherwise the
                    // caller's prior value stays.
                    if (parsedJson["properties"]["output"]["properties"]["encryptionSettings"] != null)
                    {
                        snapshotInfo.isEncrypted = (bool)parsedJson["properties"]["output"]["properties"]["encryptionSettings"]["enabled"];
                        AzureLogger.error("Snapshot [{0}] is an encrypted snapshot", snapshotInfo.strManagedDiskID);
                    }
                }
                else
                {
                    AzureLogger.error("The JSON response [{0}] doesn\'t contain the expected properties",
                                        snapshotJSON);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.error("GetSnapshotInfoFromJSON Exception [{0}]", ex.ToString());
                return false;
            }
        }

        public bool UpdateInfoLibWithSnapshot(Snapshot snapshot,
                                              ref SDiskInfoLib snapshotInfo)
        {
            // Requires a non-empty Id and a DiskSizeGB value; otherwise it returns false and
            // leaves snapshotInfo untouched.
            if (string.IsNullOrEmpty(snapshot?.Id) || snapshot?.Properties?.DiskSizeGB == null)
            {
                AzureLogger.Error("UpdateWithSnapshotInfo", "The snapshot object doesn\'t contain the expected properties");
                return false;
            }

            snapshotInfo.strManagedDiskID = snapshot.Id;
            // Missing creation data gives a null source id, and missing incremental or encryption
            // data count as false.
            snapshotInfo.strSourceDiskId = snapshot.Properties.CreationData?.SourceResourceId;
            snapshotInfo.diskSizeInGB  = snapshot.Properties.DiskSizeGB ?? 0;
            snapshotInfo.isIncrementalSnapshot = snapshot.Properties?.Incremental ?? false;
            snapshotInfo.isEncrypted = snapshot?.Properties?.EncryptionSettingsCollection?.IsEnabled ?? false;

            if (snapshotInfo.isEncrypted)
            {
                AzureLogger.Debug("UpdateWithSnapshotInfo", "Snapshot [{0}] is an encrypted snapshot", snapshotInfo.strManagedDiskID);
            }
            return true;
        }

        bool AddSnapshotToCacheByName(string resourceGroup, string snapshotName)
        {
            return AzCompute.AddSnapshotToCacheByName(resourceGroup, snapshotName);
        }

        public bool GetSnapshotByName(string resourceGroup, string snapshotName,
                                        out Snapshot managedSnapshot)
        {
            return SnapshotRESTOps.GetSnapshot(resourceGroup, snapshotName, out managedSnapshot);
        }

        public bool GetSnapshotById(string snapshotResourceId,
                                    out Snapshot managedSnapshot)
        {
            // Splits the resource id into resource group and name, then fetches the snapshot by
            // name.
            AzureUtils.GetResourceNameAndGroupFromID(snapshotResourceId, out string resourceGroup, out string snapshotName);
            return SnapshotRESTOps.GetSnapshot(resourceGroup, snapshotName, out managedSnapshot);
        }

        public string GetSourceDiskForSnapshot(string strSnapshotID)
        {
            AzureLogger.Debug("GetSourceDiskForSnapshot","Getting source disk for snapshot with resource id [{0}] ", strSnapshotID);
            string strRetSourceDisk = "";

            // Returns null when the id cannot be parsed. It returns an empty string when the
            // snapshot is not found or records no source resource, so callers can tell the two
            // cases apart.
            if (!AzureUtils.GetResourceNameAndGroupFromID(strSnapshotID, out string resourceGroup, out string strSnapshotName))
            {
                AzureLogger.error("Failed to extract disk name from the snapshot disk ID [{0}]", strSnapshotID);
                return null;
            }

            GetSnapshotByName(resourceGroup, strSnapshotName, out Snapshot snapshot);
            if(snapshot != null)
            {
                strRetSourceDisk = snapshot.Properties?.CreationData?.SourceResourceId ?? "";
            }

            return strRetSourceDisk;
        }

        /// <summary>
        /// Gets the ManagedDisk snapshot ID for a given snapshot with snapshot GUID (Azure 'Set GUID' or job number in the UI)
        /// </summary>
        /// <param name="strSourceDiskID">Source disk id</param>
        /// <param name="strSnapshotGUID">Azure 'Set GUID' or job number in the UI</param>
        /// <param name="bSnapBackup">If this is snap backup archive index computation (snap proxy + media agent for indexing)</param>
        /// <param name="strSnapshotID">(out) full source disk resource ID (string) of snapshot</param>
        /// <param name="strResourceGroup">Optional resource group. If not provided, uses source resource group</param>
        /// <returns></returns>
        public bool GetManagedDiskSnapshotIDForSnapshotGUID(string strSourceDiskID, string strSnapshotGUID, bool bSnapBackup, ref string strSnapshotID, string strResourceGroup = "")
        {
            // Wraps GetManagedDiskSnapshotInfoForSnapshotGUID and returns only the resource id;
            // strSnapshotID keeps its incoming value whenever false is returned.
            try
            {
                AzureLogger.Debug("GetManagedDiskSnapshotIDForSnapshotGUID", "Source Disk ID [{0}], Snapshot GUID [{1}] ", strSourceDiskID, strSnapshotGUID);
                if(GetManagedDiskSnapshotInfoForSnapshotGUID(strSourceDiskID, strSnapshotGUID, bSnapBackup, out SManagedSnapshotInfoLib snapshotInfo, strResourceGroup))
                {
                    strSnapshotID = snapshotInfo.resourceId;
                    return true;
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("GetManagedDiskSnapshotIDForSnapshotGUID Exception [{0}]", ex.ToString());
                LastErrorString = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Gets the ManagedDisk snapshot info for a given snapshot with snapshot GUID (Azure 'Set GUID' or job number in the UI)
        /// </summary>
        /// <param name="strSourceDiskID">Source disk id</param>
        /// <param name="strSnapshotGUID">Azure 'Set GUID' or job number in the UI</param>
        /// <param name="bSnapBackup">If this is snap backup archive index computation (snap proxy + media agent for indexing)</param>
        /// <param name="snapshotInfo">(out) info of the matching snapshot</param>
        /// <param name="strResourceGroup">Optional</param>
        /// <returns></returns>
        public bool GetManagedDiskSnapshotInfoForSnapshotGUID(string strSourceDiskID, string strSnapshotGUID, bool bSnapBackup, out SManagedSnapshotInfoLib snapshotInfo, string strResourceGroup = "")
        {
            snapshotInfo = null;
            try
            {
                AzureLogger.Debug("GetManagedDiskSnapshotInfoForSnapshotGUID", "Source Disk ID [{0}], Snapshot GUID [{1}] ", strSourceDiskID, strSnapshotGUID);
                // Both the source disk id and the GUID are required; if either is empty the method
                // fails without any REST call.
                if (string.IsNullOrEmpty(strSourceDiskID) || string.IsNullOrEmpty(strSnapshotGUID))
                {
                    AzureLogger.Error("GetManagedDiskSnapshotInfoForSnapshotGUID", "At least one of the parameters is invalid");
                    LastErrorString = string.Format("Invalid parameters for fetching managed disk snapshot for snapshot GUID [{0}]",
                                                    strSnapshotGUID);
                    return false;
                }

                SDiskInfoLib diskInfo = new SDiskInfoLib();

                //Extract disk name and resource group from the disk ID.
                if (!AzureUtils.GetResourceNameAndGroupFromID(strSourceDiskID, out string resourceGroup, out diskInfo.strName) && string.IsNullOrEmpty(diskInfo.strName))
                {
                    LastErrorString = string.Format("Failed to extract disk name from the source disk ID[{0}]", strSourceDiskID);
                    AzureLogger.Error("GetManagedDiskSnapshotInfoForSnapshotGUID", "{0}", LastErrorString);
                    return false;
                }

                // An explicit strResourceGroup wins. Otherwise the group parsed from the source
                // disk id is used, and without either one the search cannot run.
                if (string.IsNullOrEmpty(strResourceGroup))
                {
                    if(string.IsNullOrEmpty(resourceGroup))
                    {
                        LastErrorString = string.Format("No resource group to work with. Failed to find snapshot  GUID [{0}] without a resource group.", strSnapshotGUID);
                        AzureLogger.Error("GetManagedDiskSnapshotInfoForSnapshotGUID", "{0}", LastErrorString);
                        return false;
                    }
                    strResourceGroup = resourceGroup;
                }

                diskInfo.strManagedDiskID = strSourceDiskID;

                // Delegates the search to the compute object with the disk name and id, the GUID,
                // the snap-backup flag and the chosen group. Only the first returned entry is
                // used, and it must carry a snapshot id to count as found.
                List<SDiskInfoLib> snapshotInfoList = AzCompute.GetManagedDiskSnapshots(diskInfo, strSnapshotGUID, bSnapBackup, strResourceGroup, true);
                if(snapshotInfoList != null && snapshotInfoList.Count > 0)
                {
                    if(!string.IsNullOrEmpty(snapshotInfoList[0].strManagedDiskID))
                    {
                        snapshotInfo = new SManagedSnapshotInfoLib(snapshotInfoList[0]);
                        AzureLogger.debugLow("Found snapshot [{0}]", snapshotInfo.resourceId);
                        return true;
                    }
                    else
                    {
                        LastErrorString = string.Format("Invalid snapshotID for snapshot with GUID [{0}]", strSnapshotGUID);
                        AzureLogger.Error("GetManagedDiskSnapshotInfoForSnapshotGUID", "{0}", LastErrorString);
                    }
                }
                else
                {
                    LastErrorString = string.Format("No snapshots for disk [{0}] with snapshot GUID [{1}]", diskInfo.strName, strSnapshotGUID);
                    AzureLogger.Error("GetManagedDiskSnapshotInfoForSnapshotGUID", "{0}", LastErrorString);
                }
            }
            catch (Exception ex)
            {
                AzureLogger.Error("GetManagedDiskSnapshotInfoForSnapshotGUID", "Exception - [{0}]", ex.ToString());
                LastErrorString = ex.Message;
            }

            return false;
        }

        public void SignalTimeToQuit()
        {
            AzureLogger.debug("ManagedDiskSnapshotOps SignalTimeToQuit: Received time to quit signal");
            // Sets the flag here and on the REST helper when one is present, so work running
            // through that helper can also see the stop request.
            TimeToQuit = true;
            if (RestAPIHelper != null)
            {
                RestAPIHelper.TimeToQuit = true;
            }
        }

        public static string GetSnapshotNameFromSnapshotResourceId(string snapshotResourceId)
        {
            try
            {
                // Returns the last '/'-separated segment:
                // "/subscriptions/s/resourceGroups/rg/providers/Microsoft.Compute/snapshots/snap1"
                // gives "snap1". An id ending in '/' gives an empty string. A null id throws
                // inside the try and also returns an empty string after logging.
                string[] strSnapshotParts = snapshotResourceId.Split('/');
                return strSnapshotParts[strSnapshotParts.Length - 1];
            }
            catch (Exception)
            {
                AzureLoggerSingleton.Instance.Error("GetSnapshotNameFromSnapshotResourceId", "Snapshot Resource Id [{0}] is not valid", 
                                (string.IsNullOrEmpty(snapshotResourceId) ? "" : snapshotResourceId));
                return "";
            }
        }

        /// <summary>
        /// Use this to get matching snapshot for given snapshot GUID (Azure snapshot set guid).
        /// </summary>
        /// <param name="vmResourceGroup">This is a mangaed disk resource group of disk we are protecting. Could also be VM's resource group</param>
        /// <param name="snapshotSetGUID">Snapshot set guid that identifies snapshot from snapshot set (must match snapshot GUID tag)</param>
        /// <param name="strSourceDiskID">Source disk that was protected</param>
        /// <param name="snapshotDiskInfo">This will be updated with output snapshot ID. Assumes we know the resource group for fallback.</param>
        /// <param name="snapshotName">(out) Output snapshot name</param>
        /// <param name="snapshotResourceGroup">(out) Output snapshot resource group</param>
        /// <returns></returns>
        public bool GetManagedDiskSnapshotNameById(string vmResourceGroup, string snapshotSetGUID, 
                                                    string strSourceDiskID, SDiskInfoLib snapshotDiskInfo,
                                                    out string snapshotName, out string snapshotResourceGroup)
        {
            snapshotName = "";
            snapshotResourceGroup = "";

            bool bSnapBackupArchiveIndex = false;

            // snapshotDiskInfo and its managed disk id must be non-null here. An id containing the
            // _PELVEVEL_GXMD_SNAP_ marker turns on snap-backup archive index mode, which is passed
            // through to both GUID lookups.
            if (snapshotDiskInfo.strManagedDiskID.Contains("_PELVEVEL_GXMD_SNAP_"))
            {
                bSnapBackupArchiveIndex = true;
            }

            string strSnapshotID = "";

            // The first search uses the resource group parsed from snapshotDiskInfo's managed disk
            // id, not vmResourceGroup.
            SResourceInfoLib diskResourceInfo = AzureResourceManagement.parseResourceID(snapshotDiskInfo.strManagedDiskID);
            snapshotResourceGroup = diskResourceInfo.resourceGroup;

            bool bRet = GetManagedDiskSnapshotIDForSnapshotGUID(strSourceDiskID,
                                                                snapshotSetGUID,
                                                                bSnapBackupArchiveIndex,
                                                                ref strSnapshotID,
                                                                diskResourceInfo.resourceGroup);

            if (!bRet)
            {
                AzureLogger.error("Failed to get matching snapshot with GUID [{0}] in disk resource group [{1}].",
                                    snapshotSetGUID, diskResourceInfo.resourceGroup);
                //If we don\'t have a matching snapshot for the snapshotSetGUID, try finding it in the source disk (or VM) resource group.
                if (diskResourceInfo.resourceGroup.ToLower() != vmResourceGroup.ToLower())
                {
                    AzureLogger.debug("looking for snapshot with GUID [{0}] in fallback resource group [{1}].",
                                        snapshotSetGUID, vmResourceGroup);

                    bRet = GetManagedDiskSnapshotIDForSnapshotGUID(strSourceDiskID,
                                                                   snapshotSetGUID,
                                                                   bSnapBackupArchiveIndex,
                                                                   ref strSnapshotID,
                                                                   vmResourceGroup);

                    if (!bRet)
                    {
                        AzureLogger.error("Failed to get matching snapshot with GUID [{0}] in fallback resource group [{1}].",
                                            snapshotSetGUID, vmResourceGroup);
                    }
                    else
                    {
                        AzureLogger.debug("Found with GUID [{0}] in fallback resource group [{1}].",
                                            snapshotSetGUID, vmResourceGroup);

                        snapshotResourceGroup = vmResourceGroup;
                    }
                }

                // Reached with false only when both searches failed, or when the first failed and
                // no fallback applied.
                if (!bRet)
                    return false;
            }

            // On success the name and group are always taken from the found snapshot id,
            // overriding the earlier assignments to snapshotResourceGroup.
            SResourceInfoLib snapshotResourceInfo = AzureResourceManagement.parseResourceID(strSnapshotID);
           
            snapshotName = snapshotResourceInfo.resourcename;
            snapshotResourceGroup = snapshotResourceInfo.resourceGroup;
            return true;
        }

        internal bool GetLatestSnapshotAPIVersionFromProviderJSON(string providerJSON, out string latestSnapshotAPIVersion)
        {

            // Picks the resourceTypes entry whose resourceType is "snapshots" and treats the first
            // string in its apiVersions array as the latest. A missing entry or an empty array
            // throws from First, which this method does not catch; GetLatestSnapshotAPIVersion
            // catches it and returns false.
            JArray jObj = (JArray)JObject.Parse(providerJSON)["resourceTypes"];
            JArray snapshotAPIVersions = (JArray)jObj.Where(x => (string)x["resourceType"] == "snapshots").First()["apiVersions"];
           
            latestSnapshotAPIVersion = (string)snapshotAPIVersions.First();
            return true;
        }
        public bool GetLatestSnapshotAPIVersion(out string latestSnapshotAPIVersion)
        {
            latestSnapshotAPIVersion = null;
            try
            {
                // Fetches the Microsoft.Compute provider description through a resource manager
                // helper built from the current connection, logger and RestAPIHelper, then parses
                // it.
                AzureResourceManagerCommon azureCommon = new AzureResourceManagerCommon(AzConnection, AzureLogger, RestAPIHelper);

                if (!azureCommon.GetProviderResourceList("Microsoft.Compute", out string providerJSON)) 
                    return false;
                return GetLatestSnapshotAPIVersionFromProviderJSON(providerJSON, out latestSnapshotAPIVersion);
            }
            catch (Exception ex)
            {
                AzureLogger.Error("GetLatestSnapshotAPIVersion", "Exception - [{0}]", ex.ToString());
            }
            return false;
        }

        public bool GetAllSnapshots(string resourceGroup,
                                                out List<Snapshot> snapshots)
        {
            try
            {
                snapshots = new List<Snapshot>();

                bool bRet;
                List<Snapshot> snapshotsList;
                string nextSnapshotString;

                // Same paging as the availability set listing: the continuation value is passed by
                // ref and replaced on each call until it is empty or a call fails. A failure keeps
                // the partial list in the out parameter and returns false, while an exception sets
                // it to null.
                bRet = SnapshotRESTOps.GetSnapshots(resourceGroup, out snapshotsList, out nextSnapshotString);
                if (bRet)
                    snapshots.AddRange(snapshotsList);
                while (bRet && !string.IsNullOrEmpty(nextSnapshotString))
                {
                    bRet = SnapshotRESTOps.GetNextSnapshots(resourceGroup, ref nextSnapshotString, out snapshotsList);
                    if (bRet)
                        snapshots.AddRange(snapshotsList);
                }

                if (!bRet)
                    AzureLogger.Error("GetAllSnapshots", "Error retrieving full snapshot list in resource group [{0}]",
                                    string.IsNullOrEmpty(resourceGroup) ? "All Resource Groups" : resourceGroup);

                return bRet;
            }
            catch(Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetAllSnapshots", "Exception - [{0}]", ex.ToString());
                snapshots = null;
            }
            return false;
        }

        public bool DeleteSnapshotById(string snapshotResourceId,
                               bool bSkipPollForDelete = false)
        {
            // Splits the id into resource group and name, then deletes by name; bSkipPollForDelete
            // is passed to the REST layer unchanged.
            AzureUtils.GetResourceNameAndGroupFromID(snapshotResourceId,
                                                out string resourceGroup,
                                                out string name);
            return SnapshotRESTOps.DeleteSnapshot(resourceGroup, name, bSkipPollForDelete);
        }

        public bool DeleteSnapshotByName(string resourceGroup, 
                                         string snapshotName,
                                        bool bSkipPollForDelete = false)
        {
            return SnapshotRESTOps.DeleteSnapshot(resourceGroup, snapshotName, bSkipPollForDelete);
        }

        /// <summary>
        /// Fetches snapshot info and updates diskState
        /// </summary>
        /// <param name="resourceGroup"></param>
        /// <param name="snapshotName"></param>
        /// <param name="diskState"></param>
        /// <returns></returns>
        public bool GetSnapshotDiskState(string resourceGroup, string snapshotName, out string diskState)
        {
            diskState = null;
            try
            {
                // Returns true whenever the snapshot is fetched, even if it reports no disk state,
                // so diskState can be null on success.
                if (SnapshotRESTOps.GetSnapshot(resourceGroup, snapshotName, out Snapshot snapshot))
                {
                    diskState = snapshot?.Properties?.DiskState;
                    return true;
                }
            }
            catch (Exception ex)
            {
                AzureLogger.Error("GetSnapshotDiskState", "Exception - [{0}]", ex.ToString());
            }

            return false;
        }
        #endregion

        #region SAS Support
        /********************************************************/
        /* SAS related methods
        ********************************************************/

        ///Returns the resource qualifier ("snapshots/snapshotName") if <paramref name="snapshotName"/> is not null or empty, otherwise returns "snapshots".
        internal static string GetQualifiedResourceString(string snapshotName)
        {
            // "snap1" gives "snapshots/snap1"; null or empty gives "snapshots".
            return string.IsNullOrEmpty(snapshotName) ? "snapshots" : "snapshots/" + snapshotName;
        }

        public bool GetReadAccssSASTokenURI(string resourceGroup, string snapshotName, int accessDuration, out string strSASTokenURI)
        {
            strSASTokenURI = "";
            // With no resource group, looks the group up from the snapshot name through the
            // resource manager before asking the SAS helper for a token on the qualified resource
            // path.
            if (string.IsNullOrEmpty(resourceGroup))
            {
                AzResource.GetResourceGroupFromSnapshotName(snapshotName, out resourceGroup, 0, 10);
            }
            return SASCommon.GetReadAccessSASTokenURIForResource(resourceGroup, GetQualifiedResourceString(snapshotName),
                                                                 accessDuration, out strSASTokenURI);
        }

        public bool RevokeSASToken(string resourceGroup, string snapshotName)
        {
            if (string.IsNullOrEmpty(resourceGroup))
            {
                AzResource.GetResourceGroupFromSnapshotName(snapshotName, out resourceGroup, 0, 10);
            }
            // Skips the revoke and reports success when HasActiveSAS finds no active access.
            if (!HasActiveSAS(resourceGroup, snapshotName))
            {
                AzureLogger.debug("No active SAS URL found on Snapshot [{0}] in resource group [{1}]", snapshotName, resourceGroup);
                //consider it a successfull call
                return true;
            }
            return SASCommon.RevokeSASTokenForResource(resourceGroup, GetQualifiedResourceString(snapshotName));
        }

        public bool HasActiveSAS(string resourceGroup, string snapshotName)
        {
            // Defaults to true, so when the disk state cannot be read the caller still attempts a
            // revoke rather than assuming no access is active. When a state string is available,
            // AzureSASCommon.IsActiveSASDiskState decides.
            bool ret = true;
            GetSnapshotDiskState(resourceGroup, snapshotName, out string snapshotDiskState);

            if (string.IsNullOrEmpty(snapshotDiskState))
            {
                AzureLogger.debug("Could not determine SAS Token status on snapshot [{0}]", snapshotName);
            }
            else
            {
                ret = AzureSASCommon.IsActiveSASDiskState(snapshotDiskState);
            }
            return ret;
        }

        #endregion
    }
}
