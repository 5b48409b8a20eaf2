/*
 * Manages the lifecycle of managed-disk snapshots. It builds a unique snapshot name and tag set,
 * creates the snapshot through SnapshotCommon and can fetch a read-access SAS link. Later it
 * revokes that access and deletes snapshots by name, by resource ID, by snapshot-set GUID or by
 * canonical snapshot-set ID. Snapshot sets pass between calls as a metadata string: either
 * SSnapshotMetadata JSON written by EncodeSnapshotMetadata or a canonical set ID.
 * DecodeSnapshotMetadata and the GetSnapshotBySourceDiskId methods turn that string back into
 * snapshots. Methods that take a resource ID parse it and dispatch on its base type to
 * SnapshotCommon, ManagedDiskOps or RPCOps, and failures come back as false or null with the
 * reason logged and often kept in m_lastErrorString.
 */
using CVVSWrapperLibManaged;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Microsoft.Azure.Management.ResourceManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.Snapshots;

namespace AzureSDKWrapper
{
    using Snapshot = AzureCommon.Compute.Snapshots.Snapshot;

    partial class AzureResourceCompute : AzureResourceBase, AzureCommon.IAzureCompute, AzureCommon.ILastErrorInfoCallback
    {
        /// <summary>
        /// Creates a snapshot of a managed disk and returns SDiskInfoLib
        /// </summary>
        public bool CreateManagedDiskSnapshot(ManagedSnapshotCtx createSnapshotCtx, ref SDiskInfoLib snapshotDiskInfo)
        {
            // Failure is reported only by returning false; the catch at the end turns any
            // exception from the steps below into false after setting m_lastErrorString.
            string logFuncName = "CreateManagedDiskSnapshot";

            try
            {
                var diskInfo = createSnapshotCtx.diskInfo;
                    // The prefix marks snapshots made by this code. It is appended to the name and
                    // is also the key of the required GUID tag, and DeleteManagedDiskSnapshotById
                    // chooses it from the same snap-backup flag to decide whether an ID may be
                    // deleted.
                    string strUniqueGUIDPrefix = "_GXMD_";
                if (createSnapshotCtx.bSnapBackup)
                    strUniqueGUIDPrefix = "_PELVEVEL_GXMD_SNAP_";

                AzureLogger.Debug(logFuncName, "Snapshot GUID [{0}]", createSnapshotCtx.strSnapshotGUID);

                string strSnapshotName = diskInfo.strName;
                // Example: a 40-character disk name keeps only its first 30 characters, while a
                // 12-character name is used unchanged.
                if (strSnapshotName.Length > 30) // make sure that the name doesn't exceed 30 characters
                    strSnapshotName = diskInfo.strName.Substring(0, 30);

                // Worked example: disk name dataDisk01, controller type SCSI, unit 2 and job ID
                // 1234 give dataDisk01_SCSI_2_1234; the prefix and a GUID fragment are appended
                // below.
                string strGeneratedSnapshotName = string.Format("{0}_{1}_{2}_{3}",
                                                    strSnapshotName,
                                                    diskInfo.strControllerType,
                                                    diskInfo.nUnitNumber,
                                                    createSnapshotCtx.strJobID);

                // use the first 6 characters of the snapshot guid
                string strSnapshotGUIDRef = createSnapshotCtx.strSnapshotGUID.Replace("-", "");
                // The GUID must have at least 6 characters once dashes are removed, or Substring
                // throws and the catch returns false. Continuing the example, GUID ab12cd34-...
                // with the default prefix yields dataDisk01_SCSI_2_1234_GXMD_ab12cd.
                strSnapshotGUIDRef = strSnapshotGUIDRef.Substring(0, 6);
                
                // append a unique guid string that will be used to identify policies created by us
                // this helps resolve issues like invalid snapshot name caused by overlapped policy names
                strGeneratedSnapshotName = strGeneratedSnapshotName + strUniqueGUIDPrefix + strSnapshotGUIDRef;

                // create tags
                var tags = new Dictionary<string, string>();

                // When m_bSkipNonRequiredTags is set, the creator, description and subclient tags
                // are left out and only the GUID tag and inherited VM tags are written. A
                // subclient ID of 0 counts as absent.
                if (!m_bSkipNonRequiredTags)
                {
                    tags["CreatedBy"] = "Pelvevel";
                    // The description records the job ID, the local time on a 12-hour clock and
                    // the local host name.
                    tags["Description"] = string.Format("Created by jobID [{0}] at [{1}] from [{2}]",
                                                        createSnapshotCtx.strJobID, DateTime.Now.ToString("MM/dd/yyyy,HH:mm:ss"),
                                                        System.Net.Dns.GetHostName());

                    if (createSnapshotCtx.nSubclientId != 0)
                        tags["CV-SubclientId"] = createSnapshotCtx.nSubclientId.ToString();
                }

                // guid is required so always add it
                tags[strUniqueGUIDPrefix] = createSnapshotCtx.strSnapshotGUID;

                // A null VM tag list counts as zero, so the merge loop is skipped.
                int vmTagsToAddCount = createSnapshotCtx.vmTagList?.Count ?? 0;
                if (vmTagsToAddCount > 0)
                {
                    AzureLogger.debug("Adding at most [{0}] inherited VM tags to snapshot", vmTagsToAddCount);

                    foreach (var vmTag in createSnapshotCtx.vmTagList)
                    {
                        // Merging stops once the dictionary holds 49 entries, and any VM tags not
                        // yet visited are dropped.
                        if (tags.Count == AzureConstants.MAX_TAGS_PER_RESOURCE - 1)
                        {
                            AzureLogger.Debug(logFuncName, "Snapshot tag count has reached the max of [{0}] before all VM tags were added.  Dropping remaining VM tags", AzureConstants.MAX_TAGS_PER_RESOURCE);
                            break;
                        }

                        // A key that is already present keeps its value and the VM tag is skipped,
                        // so inherited tags never replace this code's own tags, including the GUID
                        // tag.
                        if (!tags.ContainsKey(vmTag.Key))
                        {
                            AzureLogger.DebugLow(logFuncName, "Adding VM tag [{0}],[{1}] to snapshot", vmTag.Key, vmTag.Value);
                            tags.Add(vmTag.Key, vmTag.Value);
                        }
                    }
                }

                // Every snapshot starts as incremental. It becomes full only when the disk is
                // ADE-encrypted and the registry value for CBT on encrypted disks reads false; if
                // the encryption query itself fails, the snapshot stays incremental.
                createSnapshotCtx.bIncrementalSnapshot = true;
                {
                    // check if the original disk type is not encrypted already
                    bool bEncryptedDisk = false;
                    if (!IsManagedDiskADEEncrypted(diskInfo.strResourceGroup, diskInfo.strName, ref bEncryptedDisk))
                    {
                        AzureLogger.Debug(logFuncName, "Soft Failure : Could not query encryption setting for VM disk [{0}] continuing ahead", diskInfo.strName);
                    }
                    else
                    {
                        if (bEncryptedDisk)
                        {
                            // This starts as true, so incremental stays the choice unless the
                            // registry read yields false.
                            bool bAllowCBTForEncryptedManagedDisks = true;
                            PIWrapper.getRegistryValue(AZURE_ALLOW_CBT_FOR_ENCRYPTED_MANAGED_DISKS, ref bAllowCBTForEncryptedManagedDisks);
                            if (!bAllowCBTForEncryptedManagedDisks)
                            {
                                AzureLogger.Debug(logFuncName, "Disk [{0}] is encrypted. Incremental snapshots are not supported on encrypted disk hence creating FULL snapshot", diskInfo.strName);
                                createSnapshotCtx.bIncrementalSnapshot = false;
                            }
                            else
                            {
                                AzureLogger.Debug(logFuncName, "Attempting to create an incremental snapshot for encrypted managed disk [{0}].", diskInfo.strName);
                            }
                        }
                    }
                }

                // A snapshot resource group configured on this instance overrides whatever group
                // the context carried.
                if (!String.IsNullOrEmpty(m_SnapshotResourceGroup))
                    createSnapshotCtx.strResourceGroup = m_SnapshotResourceGroup;

                // check if a resource group has been specified and go with it
                // else use existing vm resource group
                if (!String.IsNullOrEmpty(createSnapshotCtx.strResourceGroup))
                {
                    // use custom resource group for snapshot
                    var checkExistence = Microsoft.Azure.Management.ResourceManager.ResourceGroupsOperationsExtensions.CheckExistence(GetResoureClient().ResourceGroups, createSnapshotCtx.strResourceGroup);
                    // A group that does not exist is cleared instead of failing the call, so the
                    // snapshot falls back to the disk's own resource group, which is chosen below.
                    if (checkExistence == false)
                    {
                        AzureLogger.Error(logFuncName, "Skipping custom snapshot resource group setting as resource group [{0}] doesn't exist", createSnapshotCtx.strResourceGroup);
                        createSnapshotCtx.strResourceGroup = "";
                    }
                    else
                    {
                        // update the diskInfo object with the custom resource group so that the right resource group
                        // is used during snapshot copy
                        // NOTE : To be specific, this would be the source resource group for the "Source of this disk snap"
                        // and this will be used during snapshot copy
                        createSnapshotCtx.diskInfo.strResourceGroup = createSnapshotCtx.strResourceGroup;
                        // The caller's snapshotDiskInfo also gets the custom group, so later
                        // operations on this snapshot look in that group.
                        snapshotDiskInfo.strResourceGroup = createSnapshotCtx.strResourceGroup;

                        if (!m_UseResourceGraphClient)
                        {
                            // Once set, m_UseResourceGraphClient stays true for this instance;
                            // nothing in this code resets it.
                            m_UseResourceGraphClient = true;
                            AzureLogger.Debug(logFuncName, "Switching to Resource Graph Client as custom resource group for snapshots was provided...");
                        }
                    }
                }

                // Example: a validated custom group snaps-rg gives snaps-rg, while an empty or
                // cleared custom group gives the disk's own resource group.
                string strSnapshotResourceGroup = !string.IsNullOrEmpty(createSnapshotCtx.strResourceGroup) ? createSnapshotCtx.strResourceGroup : createSnapshotCtx.diskInfo.strResourceGroup;
                AzureLogger.Debug(logFuncName, "Creating managed disk snapshot with name [{0}] in resource group [{1}] for managed disk [{2}], type is [{3}]",
                                    strGeneratedSnapshotName,
                                    strSnapshotResourceGroup,
                                    diskInfo.strName,
                                    createSnapshotCtx.bIncrementalSnapshot ? "Incremental" : "Full");

                {
                    AzureSDKWrapper.AzureCommon.AzureRESTAPIErrorResponse err;
                    // CreateSnapshot receives the whole context, including bIncrementalSnapshot,
                    // fills snapshotDiskInfo and takes the tags by ref. On failure err is not
                    // inspected here, and no SAS link is attempted.
                    if (!SnapshotCommon.CreateSnapshot(
                                strSnapshotResourceGroup,
                                strGeneratedSnapshotName,
                                createSnapshotCtx,
                                ref snapshotDiskInfo,
                                ref tags,
                                out err))
                    {
                        AzureLogger.Debug(logFuncName, "Failed to create snapshot for managed disk [{0}]", createSnapshotCtx.diskInfo.strName);
                        return false;
                    }
                }

                // The link is requested only when the context asks for one and no quit is pending.
                // Otherwise the snapshot still exists, true is returned and this method sets no
                // media link.
                if (createSnapshotCtx.bCreateSASTokenURI && TimeToQuit == false)
                {
                    AzureLogger.Debug(logFuncName, "Fetching SAS Token for Snapshot [{0}] . . .", strGeneratedSnapshotName);   
                    {
                        // The duration from AzureUtils is passed through unchanged as the lifetime
                        // of the read link.
                        int accessDuration = AzureUtils.GetSASTokenAccessDuration();  // time interval for which Azure will allow read access on snapshot
                        string strMediaLink;
                        // If the link cannot be obtained, the snapshot just created is deleted
                        // before returning false; the result of that delete is ignored.
                        if (!SnapshotCommon.GetReadAccssSASTokenURI(diskInfo.strResourceGroup, strGeneratedSnapshotName, accessDuration, out strMediaLink))
                        {
                            AzureLogger.Debug(logFuncName, "Failed to get Read access SAS token for Snapshot [{0}]", strGeneratedSnapshotName);
                            DeleteManagedDiskSnapshotByName(diskInfo.strResourceGroup, strGeneratedSnapshotName);
                            return false;
                        }

                        snapshotDiskInfo.strMediaLink = strMediaLink;
                        string strTempDiskName;
                        // ParseMediaLink splits the link into the storage account, container and
                        // name fields of snapshotDiskInfo; its fourth output is discarded.
                        m_storage.ParseMediaLink(snapshotDiskInfo.strMediaLink, out snapshotDiskInfo.strStorageAccount, out snapshotDiskInfo.strContainer, out snapshotDiskInfo.strName, out strTempDiskName);
                    }
                }
                else
                {
                    AzureLogger.Debug(logFuncName, "Skipping SAS URI creation for snapshot [{0}]...", strGeneratedSnapshotName);
                }

                // Marking the entry as managed makes EncodeSnapshotMetadata store its
                // strManagedDiskID rather than its media link.
                snapshotDiskInfo.isManagedDisk = true;
                return true;
            }
            catch (System.Exception ex)
            {
                // check for Exceptions like ULTRASSD not supported
                if (ex.Message.ToLower().Contains("ultrassd") && ex.Message.ToLower().Contains("not supported"))
                {
                    // Ultra SSD rejections are recognised by a case-insensitive match on both
                    // phrases in the message, and they get a fixed readable error instead of the
                    // raw message.
                    m_lastErrorString = "Azure doesn't support creating snapshots of Ultra SSD disks yet.";
                    AzureLogger.error("Failed to create snapshot since Azure doesn't support snapshots of Ultra SSD disks yet.");
                    return false;
                }

                // store the error info
                m_lastErrorString = ex.Message;
                
                // handle the aggregate exception
                if (ex is System.AggregateException)
                {
                    // For an AggregateException the stored error becomes the first inner
                    // exception's message; with no inner exceptions the outer message stays.
                    var exAggregate = ex as System.AggregateException;
                    if (exAggregate?.InnerExceptions.Count > 0)
                        m_lastErrorString = exAggregate.InnerExceptions?[0].Message;
                }

                AzureLogger.Error(logFuncName, "Exception [{0}]", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Fetches one snapshot by name and appends it to the shared per-resource-group snapshot
        /// cache. The cache key joins subscription ID and group with a backslash, for example
        /// sub1\rg1, and a missing entry is created first. The lock covers both the creation and
        /// the append. Nothing is added when the lookup fails, and the lookup's result is returned.
        /// </summary>
        public bool AddSnapshotToCacheByName(string resourceGroup, string snapshotName)
        {
            Snapshot snapshot;
            bool result = SnapshotCommon.GetSnapshotByName(resourceGroup, snapshotName, out snapshot);
            if (result)
            {
                lock (c_ResGroupSnapCacheLock)
                {
                    string snapshotKey = m_connection.GetSubscriptionId() + "\\" + resourceGroup;
                    if (!c_ResGroupSnapCache.ContainsKey(snapshotKey))
                        c_ResGroupSnapCache[snapshotKey] = new ResourceGroupSnapshotObj();

                    AzureLogger.debug("Adding managed disk snapshot [{0}] to Resource Group Snapshot cache", snapshot.Id);
                    c_ResGroupSnapCache[snapshotKey].snapshotList.Add(snapshot);
                }
            }

            return result;
        }

        /// <summary>
        /// Polls a status URL with GET until the JSON status field holds anything other than
        /// InProgress, sleeping asyncWaitTimeInSecs between polls (5 by default, so 5000 ms). The
        /// return value says whether polling worked, while opSuccess says whether the operation
        /// ended as Succeeded. A Failed status therefore returns true with opSuccess false. An
        /// empty URL, failed request, empty body or unparseable JSON returns false and leaves
        /// opSuccess unchanged.
        /// </summary>
        public bool WaitForAsyncOperation(string strAsyncOperationURL, ref bool opSuccess, ref string strOutput, bool bNeedsAuth = true, int asyncWaitTimeInSecs = 5)
        {
            try
            {
                if(string.IsNullOrEmpty(strAsyncOperationURL))
                {
                    AzureLogger.error("URL to check the status of Async operation is empty!");
                    return false;
                }

                AzureLogger.debug("Waiting on Async operation to complete..");
                string strOperationStatus;
                while (true)
                {
                    // get the REST API URL
                    string strRESTAPIURL = strAsyncOperationURL;

                    string strHTTPMethod = "GET";
                    string strContent = "";
                    bool bRetryOn404 = true;
                    System.Collections.Generic.Dictionary<string, string> dict = null;
                    // Cleared on every pass, so strOutput only ever holds the latest status
                    // response.
                    strOutput = "";
                    string acceptType = "";
                    var statusCode = System.Net.HttpStatusCode.OK;

                    if (false == InvokeRESTAPI_V2(strRESTAPIURL, strHTTPMethod, strContent, dict, ref strOutput, ref acceptType, ref statusCode, bRetryOn404, false, bNeedsAuth))
                    {
                        string err = string.Format("Failed to fetch the status of Async operation using REST API URL [{0}]", strRESTAPIURL);
                        // The failing URL is kept in m_lastErrorString for the caller to read.
                        m_lastErrorString = err;
                        AzureLogger.error(err);
                        return false;
                    }

                    // if it is async operation then it has to return some o/p that we can parse
                    if (String.IsNullOrEmpty(strOutput))
                    {
                        AzureLogger.error("REST API response is empty!");
                        return false;
                    }

                    // parse the JSON to get the values we are interested at
                    JObject jResponse = JObject.Parse(strOutput);
                    if (jResponse != null)
                    {
                        if (jResponse["status"] != null)
                        {
                            // value can be InProgress, Succeeded or Failed
                            strOperationStatus = (string)jResponse["status"];
                            AzureLogger.debugLow("Operation status [{0}]", strOperationStatus);

                            // Example: Succeeded, Failed or Canceled in any letter case all end
                            // the loop; only InProgress keeps polling.
                            if (strOperationStatus.ToLower() != "inprogress")
                                break;

                            AzureLogger.debugLow("Waiting for status change for Async operation...");
                            Thread.Sleep(asyncWaitTimeInSecs * 1000);
                        }
                        else
                        {
                            AzureLogger.error("REST API response doesn't contain the status of Async operation!");
                            return false;
                        }
                    }
                }

                // Only Succeeded counts as success, compared without regard to case. The status is
                // always assigned here, because the loop is left only right after reading it.
                opSuccess = strOperationStatus.ToLower() == "succeeded";
                return true;
            }
            catch (System.Exception ex)
            {
                AzureLogger.error("WaitForAsyncOperation Exception [{0}]", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reads the resulting snapshot's resource ID from properties.output.id and its size from
        /// properties.output.properties.diskSizeGB in an operation response body. A missing output
        /// section returns false. A missing or non-numeric diskSizeGB makes the long cast throw,
        /// and the catch returns false after the ID has already been written.
        /// </summary>
        private bool GetSnapshotInfoFromJSON(string strJSONOutput, ref SDiskInfoLib snapshotInfo)
        {
            try
            {
                // parse the JSON to get the values we are interested at
                JObject jResponse = JObject.Parse(strJSONOutput);

                // Newlines are stripped so that the logged body stays on one log line.
                AzureLogger.debugLow("JSON Response [{0}]", strJSONOutput?.Replace(Environment.NewLine, "") ?? "");
                if ((jResponse != null) && (jResponse["properties"] != null) && (jResponse["properties"]["output"] != null) && (jResponse["properties"]["output"]["properties"] != null))
                {
                    // get the ID
                    snapshotInfo.strManagedDiskID = (string)jResponse["properties"]["output"]["id"];

                    // get the size
                    snapshotInfo.diskSizeInGB = (long)jResponse["properties"]["output"]["properties"]["diskSizeGB"];
                }
                else
                {
                    AzureLogger.error("The JSON response [{0}] doesn't contain the expected properties", strJSONOutput);
                    return false;
                }

                return true;
            }
            catch (System.Exception ex)
            {
                AzureLogger.error("GetSnapshotInfoFromJSON Exception [{0}]", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Delete the managed disk snapshot
        /// </summary>
        public bool DeleteManagedDiskSnapshotByName(string strResourceGroup, string strSnapshotName)
        {
            AzureLogger.Debug("DeleteManagedDiskSnapshotByName", "Revoking any SAS token that may be outstanding on snapshot [{0}] in resource group [{1}]",
                strSnapshotName, strResourceGroup);
            // The revoke result is ignored, so a snapshot with no outstanding link still goes on
            // to deletion, and only the delete result is returned.
            SnapshotCommon.RevokeSASToken(strResourceGroup, strSnapshotName);

            return SnapshotCommon.DeleteSnapshotByName(strResourceGroup, strSnapshotName);
        }

        /// <summary>
        /// Restore point collection IDs are sent to RPCOps. Every other ID, including one that
        /// fails to parse, is sent to GetSourceDiskForSnapshot. The result is true only when a
        /// non-empty source disk ID came back.
        /// </summary>
        public bool GetAssociatedSourceDiskResourceId(SDiskInfoLib snapshotDiskInfo, out string sourceDiskId)
        {
            var parsed = AzureResourceManagement.parseResourceID(snapshotDiskInfo.strManagedDiskID);
            sourceDiskId = null;
            if (parsed?.baseType == EResourceType.RestorePointCollection)
            {
                sourceDiskId = RPCOps.GetSourceDiskForDiskRestorePoint(snapshotDiskInfo.strManagedDiskID);
                AzureLogger.Debug(nameof(GetAssociatedSourceDiskResourceId), $"The current snapshot info contains a disk restore point object.  Source disk resource id is [{sourceDiskId ?? ""}]");
            }
            else
            {
                sourceDiskId = GetSourceDiskForSnapshot(snapshotDiskInfo.strManagedDiskID);
                AzureLogger.Debug(nameof(GetAssociatedSourceDiskResourceId), $"The current snapshot info contains a snapshot object.  Source disk resource id is [{sourceDiskId ?? ""}]");
            }
            return !string.IsNullOrEmpty(sourceDiskId);
        }

        public bool DeleteManagedDiskSnapshotsBySetGUID(string vmResourceGroup, string snapshotSetGUID, SDiskInfoLib snapshotDiskInfo)
        {
            // Works in three steps: resolve the source disk from snapshotDiskInfo, ask
            // SnapshotCommon for that disk's snapshot name carrying the set GUID, then revoke and
            // delete it. Any step that fails stops the chain and returns false. The delete uses
            // the resource group returned by the lookup, not vmResourceGroup.
            AzureLogger.Debug(nameof(DeleteManagedDiskSnapshotsBySetGUID), $"Snapshot set GUID [{snapshotSetGUID}], snapshotDiskInfo resource Id [{snapshotDiskInfo?.strManagedDiskID}], VM ResourceGroup [{vmResourceGroup}]");
            // get the source disk resource ID
            string sourceDiskId;
            if (!GetAssociatedSourceDiskResourceId(snapshotDiskInfo, out sourceDiskId))
            {
                AzureLogger.Error(nameof(DeleteManagedDiskSnapshotsBySetGUID), $"Failed to find source disk Id for resource id [{snapshotDiskInfo.strManagedDiskID}]");
                return false;
            }

            string snapshotName;
            string strResourceGroup;
            // find the snapshot name that contains the specified snapshotset GUID (named <snapshot>_GXMD_SetGUID)
            if (!SnapshotCommon.GetManagedDiskSnapshotNameById(vmResourceGroup, snapshotSetGUID, sourceDiskId, snapshotDiskInfo, out snapshotName, out strResourceGroup))
            {
                AzureLogger.debug($"Failed to find managed snapshot set GUID [{snapshotSetGUID}] using source disk Id [{sourceDiskId}]");
                return false;
            }

            // delete the snapshot
            if (DeleteManagedDiskSnapshotByName(strResourceGroup, snapshotName))
            {
                AzureLogger.debug($"Successfully deleted managed disk Snapshot [{snapshotName}] in Resource Group [{strResourceGroup}]");
                return true;
            }
            else
            {
                AzureLogger.debug($"Failed to Delete snapshot [{snapshotName}] in Resource Group [{strResourceGroup}]");
                return false;
            }
        }

        public bool DeleteManagedDiskSnapshotById(string strManagedSnapshotID, bool bSnapBackup)
        {
            // Deletes a snapshot by its full ID only if the ID contains the prefix chosen from
            // bSnapBackup. Example: .../snapshots/disk_SCSI_0_99_GXMD_ab12cd matches with
            // bSnapBackup false, but with true it needs _PELVEVEL_GXMD_SNAP_ and is left alone.
            // Returns false for an empty ID, a missing prefix or an exception.
            AzureLogger.Debug(nameof(DeleteManagedDiskSnapshotById), $"Validating and deleting snapshot ID [{strManagedSnapshotID}]...");

            try
            {
                    string strUniqueGUIDPrefix = "_GXMD_";
                if(bSnapBackup)
                    strUniqueGUIDPrefix = "_PELVEVEL_GXMD_SNAP_";

                // validate that the assumed snapshot ID has the magic prefix else skip
                if (!String.IsNullOrEmpty(strManagedSnapshotID))
                {
                    // The default prefix _GXMD_ also occurs inside _PELVEVEL_GXMD_SNAP_, so with
                    // bSnapBackup false, names from either mode pass this check.
                    int prefixIndex = strManagedSnapshotID.IndexOf(strUniqueGUIDPrefix);
                    if (prefixIndex != -1)
                    {
                        // go ahead with the delete
                        string strSnapshotName;
                        string strResourceGroup;
                        // AzureUtils takes the snapshot name and resource group from the segments
                        // of the ID.
                        AzureUtils.GetResourceNameAndGroupFromID(strManagedSnapshotID, out strResourceGroup, out strSnapshotName);

                        SnapshotCommon.RevokeSASToken(strResourceGroup, strSnapshotName);
                        return SnapshotCommon.DeleteSnapshotByName(strResourceGroup, strSnapshotName);
                    }
                }
                else
                    AzureLogger.Error(nameof(DeleteManagedDiskSnapshotById), $"The Snapshot [{strManagedSnapshotID}] doesn't contain the expected prefix. Skipping deletion...");
            }
            catch (System.Exception ex)
            {
                // store the error info
                m_lastErrorString = ex.Message;
                AzureLogger.Error(nameof(DeleteManagedDiskSnapshotById), $"Exception - [{ex.ToString()}]");
            }

            return false;
        }

        /// <summary>
        ///  Helper method to convert SDiskInfoLib instances into snapshot metadata string
        /// </summary>
        public bool EncodeSnapshotMetadata(List<SDiskInfoLib> snapshots, ref string strSnapshotMetadata)
        {
            // Managed entries add their strManagedDiskID to listManagedSnapshotIDs, and all others
            // add their strMediaLink to listBlobSnapshotURIs, each in list order. Example: two
            // managed snapshots and one blob snapshot give two IDs and one URI. A null list throws
            // inside the try, so the method returns false with the message kept.
            try
            {
                SSnapshotMetadata ssmSnapMetadata = new SSnapshotMetadata();

                foreach (var snapshot in snapshots)
                {
                    if (snapshot.isManagedDisk)
                        ssmSnapMetadata.listManagedSnapshotIDs.Add(snapshot.strManagedDiskID);
                    else
                        ssmSnapMetadata.listBlobSnapshotURIs.Add(snapshot.strMediaLink);
                }

                strSnapshotMetadata = JsonConvert.SerializeObject(ssmSnapMetadata);
                AzureLogger.debugLow("Snapshot Metadata [{0}]", strSnapshotMetadata);
                return true;
            }
            catch (System.Exception ex)
            {
                // store the error info
                m_lastErrorString = ex.Message;
                AzureLogger.error("EncodeSnapshotMetadata Exception [{0}]", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Helper method to convert SDiskInfoLib instances from snapshot metadata string
        /// </summary>
        public bool DecodeSnapshotMetadata(string strSnapshotMetadata, ref List<SDiskInfoLib> snapshots)
        {
            try
            {
                // convert the snapshot metadata string into SSnapshotMetadata
                if (AzureSDKWrapper.AzureCommon.CanonicalSnapshotSet.IsCanonicalSnapshotSetId(strSnapshotMetadata))
                {
                    AzureLogger.DebugLow(nameof(DecodeSnapshotMetadata), $"snapshot metadata is a canonical snapshot set ID");

                    // The set is resolved against the current subscription. Only this branch
                    // replaces the caller's list, through the out parameter, so whatever it held
                    // before is discarded.
                    var canonicalSnapshotSet = AzureSDKWrapper.AzureCommon.CanonicalSnapshotSet.FromSnapshotSetId(strSnapshotMetadata);
                    return canonicalSnapshotSet.GetSnapshotInfoList(m_connection.GetSubscriptionId(), out snapshots);
                }

                if (false == IsSSnapshotMetadataString(strSnapshotMetadata))
                {
                    AzureLogger.Debug(nameof(DecodeSnapshotMetadata), "snapshot metadata is in an unrecognized format.  metadata=[{0}]", strSnapshotMetadata);
                    return false;
                }

                // IsSSnapshotMetadataString has already accepted the string; if deserialization
                // still throws, the catch returns false.
                SSnapshotMetadata ssmSnapMetadata = JsonConvert.DeserializeObject<SSnapshotMetadata>(strSnapshotMetadata);
                AzureLogger.DebugLow(nameof(DecodeSnapshotMetadata), $"snapshot metadata is SSnapshotMetadata json");

                if (ssmSnapMetadata != null)
                {
                    if (ssmSnapMetadata.listManagedSnapshotIDs != null)
                    {
                        // Entries are appended to the caller's list, which must not be null, with
                        // managed IDs first and then blob URIs. Each new entry has only
                        // strManagedDiskID or only strMediaLink set. Example: IDs [a, ""] and URIs
                        // [u] append two entries.
                        foreach (var snapshotID in ssmSnapMetadata.listManagedSnapshotIDs)
                        {
                            if (!string.IsNullOrEmpty(snapshotID))
                            {
                                SDiskInfoLib snapInfo = new SDiskInfoLib();
                                snapInfo.strManagedDiskID = snapshotID;

                                snapshots.Add(snapInfo);
                            }
                        }
                    }

                    if (ssmSnapMetadata.listBlobSnapshotURIs != null)
                    {
                        // this is for backwards compatibility with clients that don't know to call into this instance.
                        foreach (var snapshotURI in ssmSnapMetadata.listBlobSnapshotURIs)
                        {
                            if (!string.IsNullOrEmpty(snapshotURI))
                            {
                                SDiskInfoLib snapInfo = new SDiskInfoLib();
                                snapInfo.strMediaLink = snapshotURI;

                                snapshots.Add(snapInfo);
                            }
                        }
                    }
                    return true;
                }
                else
                {
                    AzureLogger.Error(nameof(DecodeSnapshotMetadata), "Failed to decode snapshot metadata [{0}]", strSnapshotMetadata);
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // store the error info
                m_lastErrorString = ex.Message;
                AzureLogger.Error(nameof(DecodeSnapshotMetadata), $"Exception - [{ex.ToString()}]");
                return false;
            }
        }

        public bool RevokeSASToken(string resourceId)
        {
            SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(resourceId);
            // A managed snapshot ID goes to SnapshotCommon as group plus name, and a disk restore
            // point ID goes to RPCOps whole. An unparsable ID, another type, or a restore point
            // collection ID that is not a disk restore point falls through to the error, which is
            // also stored in LastErrorString.
            switch (resourceInfo?.baseType)
            {
                case EResourceType.ManagedSnapshots:
                    return SnapshotCommon.RevokeSASToken(resourceInfo.resourceGroup, resourceInfo.resourcename);

                case EResourceType.RestorePointCollection:
                    if (AzureSDKWrapper.AzureCommon.RestorePointUtils.IsDiskRestorePointResourceId(resourceId))
                        return RPCOps.RevokeDiskRestorePointSASToken(resourceId);
                    break;
            }

            string reason = $"Unrecognized or malformed resource ID [{resourceId}]";
            AzureLogger.Error(nameof(RevokeSASToken), reason);
            LastErrorString = reason;
            return false;
        }

        /// <summary>
        ///  Revokes the SAS URI access for the managed disk snapshot
        /// </summary>
        public bool RevokeSASToken(string strResourceGroup, string strSnapshotName)
        {
            // If the name argument is actually a disk restore point resource ID, it is revoked
            // through RPCOps and strResourceGroup is ignored.
            if (AzureSDKWrapper.AzureCommon.RestorePointUtils.IsDiskRestorePointResourceId(strSnapshotName))
                return RPCOps.RevokeDiskRestorePointSASToken(strSnapshotName);

            return SnapshotCommon.RevokeSASToken(strResourceGroup, strSnapshotName);
        }

        /// <summary>
        /// Gets read SAS URI access (by ID) for the managed disk snapshot/restore point/managed disk
        /// </summary>
        /// <param name="resourceId">The resource ID being queried (may be a managed snapshot, or disk restore point, or managed disk)</param>
        /// <param name="accessDuration">SAS token duration</param>
        /// <param name="strSASTokenURI">[OUT] URI which can be used to access the managed snapshot</param>
        public bool GetReadAccessSASTokenURIById(string resourceId, int accessDuration, ref string strSASTokenURI)
        {
            SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(resourceId);
            // Uses the same dispatch as the ID-based revoke, plus managed disks, which go to
            // ManagedDiskOps. On the error path strSASTokenURI keeps the value the caller passed.
            switch (resourceInfo?.baseType)
            {
                case EResourceType.ManagedSnapshots:
                    return SnapshotCommon.GetReadAccssSASTokenURI(resourceInfo.resourceGroup, resourceInfo.resourcename, accessDuration, out strSASTokenURI);

                case EResourceType.ManagedDisk:
                    return ManagedDiskOps.GetReadAccessSASTokenURI(resourceInfo.resourceGroup, resourceInfo.resourcename, accessDuration, out strSASTokenURI);
                
                case EResourceType.RestorePointCollection:
                    if (AzureSDKWrapper.AzureCommon.RestorePointUtils.IsDiskRestorePointResourceId(resourceId))
                        return RPCOps.GetReadAccessSASTokenURIById(resourceId, accessDuration, out strSASTokenURI);
                    break;
            }
            string reason = $"Unrecognized or malformed resource ID [{resourceId}]";
            AzureLogger.Error(nameof(GetReadAccessSASTokenURIById), reason);
            LastErrorString = reason;
            return false;
        }

        /// <summary>
        /// Gets read SAS URI access for the managed disk snapshot/restore point or managed disk
        /// </summary>
        /// <param name="strResourceGroup">Resource group of the disk restore point (only used if resourceType == ManagedSnapshots)</param>
        /// <param name="strResourceName">ID of the managed snapshot, restore point, or disk. This is expected to be in the format /subscriptions/<subscription id>/resourceGroups/<resourceGroup>/providers/Microsoft.Compute/<resourceType>/<resourceName></param>
        /// <param name="accessDuration">SAS token duration</param>
        /// <param name="strSASTokenURI">[OUT] URI which can be used to access the disk restore point (if no errors are encountered</param>
        /// <param name="resourceType">The type of the resource whose SAS token would be retrieved</param>
        public bool GetReadAccessSASTokenURI(string strResourceGroup, string strResourceName, int accessDuration, ref string strSASTokenURI, EResourceType resourceType = EResourceType.ManagedSnapshots)
        {
            // The backend is chosen from resourceType, without parsing. For restore point
            // collections strResourceName must be the full disk restore point ID and the group is
            // ignored, while snapshots and disks use group and name. Any other type returns false
            // with the reason in LastErrorString.
            if (resourceType == EResourceType.RestorePointCollection)
                return RPCOps.GetReadAccessSASTokenURIById(strResourceName, accessDuration, out strSASTokenURI);

            if (resourceType == EResourceType.ManagedSnapshots)
                return SnapshotCommon.GetReadAccssSASTokenURI(strResourceGroup, strResourceName, accessDuration, out strSASTokenURI);

            if (resourceType == EResourceType.ManagedDisk)
                return ManagedDiskOps.GetReadAccessSASTokenURI(strResourceGroup, strResourceName, accessDuration, out strSASTokenURI);

            string reason = $"Unrecognized resource type [{resourceType}]";
            AzureLogger.Error("GetReadAccssSASTokenURI", reason);
            LastErrorString = reason;
            return false;
        }

        /// <summary>
        /// Decodes a canonical snapshot set ID and returns the snapshot belonging to the specified source disk
        /// </summary>
        public Snapshot GetSnapshotBySourceDiskIdFromCanonicalSnapshotSetId(string managedDiskId, string canonicalSnapshotSetId)
        {
            // Asks the canonical set for the snapshot group and name recorded for managedDiskId,
            // then fetches that snapshot by name. Returns null when the disk has no entry in the
            // set or the fetch fails.
            AzureLogger.Debug(nameof(GetSnapshotBySourceDiskIdFromCanonicalSnapshotSetId), "Getting snapshot info for managed disk [{0}] from canonical snapshot set ID [{1}]",
                managedDiskId, canonicalSnapshotSetId);

            var canonicalSnapshotSet = new AzureSDKWrapper.AzureCommon.CanonicalSnapshotSet(canonicalSnapshotSetId);
            if (canonicalSnapshotSet != null)
            {
                string snapshotResourceGroup;
                string snapshotName;
                if (canonicalSnapshotSet.GetSnapshotInfoForSourceDiskId(managedDiskId, out snapshotResourceGroup, out snapshotName))
                {
                    Snapshot snapshot;
                    if (SnapshotCommon.GetSnapshotByName(snapshotResourceGroup, snapshotName, out snapshot))
                    {
                        AzureLogger.Debug(nameof(GetSnapshotBySourceDiskIdFromCanonicalSnapshotSetId), "Found snapshot [{0}] in resource group [{1}] for disk ID [{2}]",
                            snapshotName, snapshotResourceGroup, managedDiskId);
                        return snapshot;
                    }

                    AzureLogger.Error(nameof(GetSnapshotBySourceDiskIdFromCanonicalSnapshotSetId), "Unable to get snapshot [{0}] in resource group [{1}]",
                        snapshotName, snapshotResourceGroup);
                }

                AzureLogger.Error(nameof(GetSnapshotBySourceDiskIdFromCanonicalSnapshotSetId), "Unable to find snapshot in canonical ID for disk ID [{0}]", managedDiskId);
            }
            else
            {
                AzureLogger.Error(nameof(GetSnapshotBySourceDiskIdFromCanonicalSnapshotSetId), "Unable to convert snapshot ID to canonical snapshot");
            }

            return null;
        }

        /// <summary>
        /// Revokes access to and deletes every snapshot of a canonical snapshot set
        /// </summary>
        public bool DeleteManagedDiskSnapshotsByCanonicalSnapshotSetId(string canonicalSnapshotSetId)
        {
            // Every snapshot-to-disk association in the set is revoked and then deleted, and
            // revoke results are ignored. A failed delete does not stop the loop; it only makes
            // the final result false, so the remaining snapshots are still removed.
            AzureLogger.Debug(nameof(DeleteManagedDiskSnapshotsByCanonicalSnapshotSetId), "Deleting snapshot info for canonical snapshot set ID [{0}] ", canonicalSnapshotSetId);

            var canonicalSnapshotSet = new AzureSDKWrapper.AzureCommon.CanonicalSnapshotSet(canonicalSnapshotSetId);
            if (canonicalSnapshotSet == null)
                return false;

            bool bAllDeleted = true;
            foreach (var association in canonicalSnapshotSet.SnapshotDiskAssociations)
            {
                AzureLogger.Debug(nameof(DeleteManagedDiskSnapshotsByCanonicalSnapshotSetId), "Revoking any SAS token that may be outstanding on snapshot [{0}] in resource group [{1}]",
                    association.SnapshotName, association.SnapshotResourceGroup);
                SnapshotCommon.RevokeSASToken(association.SnapshotResourceGroup, association.SnapshotName);

                AzureLogger.Debug(nameof(DeleteManagedDiskSnapshotsByCanonicalSnapshotSetId), "Deleting snapshot [{0}] in resource group [{1}]",
                    association.SnapshotName, association.SnapshotResourceGroup);
                if (!SnapshotCommon.DeleteSnapshotByName(association.SnapshotResourceGroup, association.SnapshotName))
                    bAllDeleted = false;
            }

            return bAllDeleted;
        }

        /// <summary>
        /// Revokes access to and deletes the snapshot that a canonical snapshot set holds for one
        /// source disk
        /// </summary>
        public bool DeleteManagedDiskSnapshotByCanonicalSnapshotSetIdAndSourceDiskId(string canonicalSnapshotSetId, string sourceDiskId)
        {
            // Returns false when the set has no snapshot for sourceDiskId or the delete fails; the
            // revoke result is ignored, as in DeleteManagedDiskSnapshotsByCanonicalSnapshotSetId.
            AzureLogger.Debug(nameof(DeleteManagedDiskSnapshotByCanonicalSnapshotSetIdAndSourceDiskId), "Deleting snapshot of disk [{0}] from canonical snapshot set ID [{1}]",
                sourceDiskId, canonicalSnapshotSetId);

            var canonicalSnapshotSet = new AzureSDKWrapper.AzureCommon.CanonicalSnapshotSet(canonicalSnapshotSetId);
            string snapshotResourceGroup;
            string snapshotName;
            if (!canonicalSnapshotSet.GetSnapshotInfoForSourceDiskId(sourceDiskId, out snapshotResourceGroup, out snapshotName))
            {
                AzureLogger.Error(nameof(DeleteManagedDiskSnapshotByCanonicalSnapshotSetIdAndSourceDiskId), "Unable to find snapshot in canonical ID for disk ID [{0}]", sourceDiskId);
                return false;
            }

            SnapshotCommon.RevokeSASToken(snapshotResourceGroup, snapshotName);

            AzureLogger.Debug(nameof(DeleteManagedDiskSnapshotByCanonicalSnapshotSetIdAndSourceDiskId), "Deleting snapshot [{0}] in resource group [{1}]",
                snapshotName, snapshotResourceGroup);
            return SnapshotCommon.DeleteSnapshotByName(snapshotResourceGroup, snapshotName);
        }

        /// <summary>
        /// Decodes SSnapshotMetadata JSON and returns the snapshot belonging to the specified source disk
        /// </summary>
        public Snapshot GetSnapshotBySourceDiskIdFromSSnapshotMetadata(string managedDiskId, string metadataString)
        {
            // Each managed snapshot ID in the JSON is fetched, and the first snapshot whose source
            // resource ID equals managedDiskId, ignoring case, is returned. Blob URIs are not
            // searched. IDs that cannot be fetched are logged and skipped. There is no catch here,
            // so a malformed string throws out of this method.
            AzureLogger.Debug(nameof(GetSnapshotBySourceDiskIdFromSSnapshotMetadata), "Getting snapshot info for managed disk [{0}] from SSnapshotMetadata [{1}]",
                managedDiskId, metadataString);

            SSnapshotMetadata ssmSnapMetadata = JsonConvert.DeserializeObject<SSnapshotMetadata>(metadataString);
            if (ssmSnapMetadata != null)
            {
                foreach (var snapshotID in ssmSnapMetadata.listManagedSnapshotIDs)
                {
                    Snapshot snapshot;
                    if (SnapshotCommon.GetSnapshotById(snapshotID, out snapshot))
                    {
                        // A snapshot without creation data is compared with an empty string, so it
                        // never matches a non-empty disk ID.
                        if (!managedDiskId.Equals(snapshot.Properties?.CreationData?.SourceResourceId ?? "", StringComparison.InvariantCultureIgnoreCase))
                            continue;

                        AzureLogger.Debug(nameof(GetSnapshotBySourceDiskIdFromSSnapshotMetadata), "Found snapshot [{0}] in resource group [{1}] for disk ID [{2}]",
                            snapshot.Name, snapshot.ResourceGroup, managedDiskId);
                        return snapshot;
                    }

                    AzureLogger.Error(nameof(GetSnapshotBySourceDiskIdFromSSnapshotMetadata), "Unable to get snapshot ID [{0}]", snapshotID);
                }

                AzureLogger.Error(nameof(GetSnapshotBySourceDiskIdFromSSnapshotMetadata), "Unable to find snapshot in metadata string for disk ID [{0}]", managedDiskId);
            }
            else
            {
                AzureLogger.Error(nameof(GetSnapshotBySourceDiskIdFromSSnapshotMetadata), "Unable to convert metadata string to SSnapshotMetadata");
            }

            return null;
        }
    }
}
