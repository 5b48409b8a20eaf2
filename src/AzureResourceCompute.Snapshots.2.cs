/*
 * Turns account tags into a two-level inventory tree, finds the VMs that carry a given tag, and
 * creates, records, encodes and deletes managed-disk snapshots. Tag inventory nodes use an encoded
 * Id (tag name plus tag value) that _DecodeTagGUID splits again, so GetVMInfoListForTag can accept
 * the Id that _GetTagInventoryList produced. Snapshot creation first tries an incremental snapshot
 * through SnapshotCommon and falls back to a full snapshot through the compute SDK. It can then
 * attach a read SAS URI, and deletes the snapshot if that fails. Created snapshots are appended to
 * c_ResGroupSnapCache under c_ResGroupSnapCacheLock. Deletion always revokes SAS access before
 * removing the snapshot, with retries.
 */
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Azure.Management.Network.Models;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Rest.Azure;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using AzureSDKWrapper.AzureCommon;


namespace AzureSDKWrapper
{
    internal partial class AzureResourceCompute : AzureResourceBase, AzureCommon.IAzureCompute
    {
        #region Inventory
        /// <summary>
        /// Reads a tag selection from an inventory path by stepping down with GetNextChildInput:
        /// the first child's name becomes the tag name and the next level's name becomes the tag
        /// value. The parent's own name is only logged. When a level is missing, the method returns
        /// early and leaves the remaining ref outputs as the caller set them. With a null parent,
        /// neither output changes.
        /// </summary>
        private void _ParseInventoryToTagParams(SInventoryInfoLib parent,
                                    ref String strTagName,
                                    ref String strTagValue)
        {
            if (parent == null)
            {
                return;
            }
            SInventoryInfoLib current = parent;
            AzureLogger.debugLow("Parent Path for Tags Inventory : [{0}]", parent.name);
            String strPath = parent.name;
            // First step down gives the tag name level; if it is absent, both outputs stay
            // unchanged.
            current = GetNextChildInput(current);
            if (current == null)
            {
                return;
            }

            AzureLogger.debugLow("Tag Name, ID : [{0}], Name : [{1}]", current.Id, current.name);
            strTagName = current.name;
            // Second step down gives the tag value level; if it is absent, only strTagName has
            // been set.
            current = GetNextChildInput(current);
            if (current == null)
            {
                return;
            }

            AzureLogger.debugLow("Tag Value, ID : [{0}], Name : [{1}]", current.Id, current.name);
            strTagValue = current.name;
        }

        /// <summary>
        /// Builds one TagCategory node per distinct tag name, with one Tag child per distinct
        /// value. Any exception is logged, stored in m_lastErrorString, and the nodes built so far
        /// are returned, so the caller gets a partial or empty list rather than an exception.
        /// </summary>
        private List<SInventoryInfoLib> _GetTagInventoryList()
        {
            List<SInventoryInfoLib> retList = new List<SInventoryInfoLib>();
            try {
                
                // The sorted dictionary and sorted sets collapse duplicates and order names and
                // values by the default string comparer. For example, (env,prod), (env,dev),
                // (env,prod) become category "env" with children "dev" and "prod".
                SortedDictionary<string, SortedSet<string>> tagInventory = new SortedDictionary<String, SortedSet<String>>();
                List<STagInfoLib> tagList = m_resourceManagement.GetTagList();
                foreach (STagInfoLib oneTagInfo in tagList)
                {
                    if (!tagInventory.ContainsKey(oneTagInfo.strTagName))
                    {
                        tagInventory[oneTagInfo.strTagName] = new SortedSet<string>();
                    }
                    tagInventory[oneTagInfo.strTagName].Add(oneTagInfo.strTagValue);
                }
                foreach (string tagName in tagInventory.Keys)
                {
                    SInventoryInfoLib tagNameInv = new SInventoryInfoLib();
                    tagNameInv.name = tagName;
                    // A category's Id is the bare tag name. An empty tag value also encodes to
                    // just the name, so such a child shares its parent's Id.
                    tagNameInv.Id = tagName;
                    tagNameInv.type = EInventoryTypeLib.TagCategory;
                    tagNameInv.children = new List<SInventoryInfoLib>();
                    foreach(string tagValue in tagInventory[tagName])
                    {
                        SInventoryInfoLib tagValueInv = new SInventoryInfoLib();
                        tagValueInv.name = tagValue;
                        // The child Id carries both name and value so that GetVMInfoListForTag can
                        // later recover them with _DecodeTagGUID.
                        tagValueInv.Id = _EncodeTagGUID(tagName, tagValue);
                        tagValueInv.type = EInventoryTypeLib.Tag;
                        tagNameInv.children.Add(tagValueInv);
                    }
                    retList.Add(tagNameInv);
                }
            }
            catch (Exception ex) {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception _GetTagInventoryList - {0}", ex.ToString());
            }
            return retList;
        }

        /// <summary>
        /// Walks every host from GetHostInfoList and re-fetches each host with VM properties so
        /// that vmInfoList and tag lists are filled in. It then collects the VMs whose tag list
        /// holds the requested name and value, compared case-insensitively. Errors end the scan and
        /// return what was gathered so far.
        /// </summary>
        private List<SInventoryInfoLib> _GetVMInventoryListForTag(string strTagName, string strTagValue)
        {
            List<SInventoryInfoLib> retList = new List<SInventoryInfoLib>();
            try {
                List<SHostInfoLib> listHosts = this.GetHostInfoList(0, 0);
                if (listHosts != null)
                {
                    foreach (SHostInfoLib oneHostInfo in listHosts)
                    {
                        string                      strHostID = oneHostInfo.strName;
                        // Only the VM-properties flag is requested, which is enough to get each
                        // VM's tag list.
                        ulong   nBasicProperties        = (ulong)EInventoryBasicProp.eInvBasicProp_VMProperties;
                        SHostInfoLib tagHostInfo = this.GetHostInfoForHost(strHostID, nBasicProperties);
                        if (tagHostInfo != null)
                        {
                            foreach (SVMInfoLib oneVMInfo in tagHostInfo.vmInfoList)
                            {
                                foreach (STagInfoLib oneTagInfo in oneVMInfo.tagList)
                                {
                                    // Both comparisons ignore case, so a tag "Env"/"Prod" matches
                                    // a request for "env"/"prod". A VM is added once for each tag
                                    // entry that matches.
                                    if ((String.Compare(oneTagInfo.strTagName, strTagName, true) == 0) &&
                                        (String.Compare(oneTagInfo.strTagValue, strTagValue, true) == 0))
                                    {
                                        SInventoryInfoLib oneInventoryInfo = this._GetVMInventoryInfoFromVMInfo(oneVMInfo);
                                        retList.Add(oneInventoryInfo);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Exception _GetVMInventoryListForTag - {0}", ex.ToString());
            }
            return retList;
        }
        
        /// <summary>
        /// Maps a VM record to a VM inventory node, setting the powered-on flag only when
        /// poweredState equals ePowerState_On. Every other state leaves the flags untouched.
        /// </summary>
        private SInventoryInfoLib _GetVMInventoryInfoFromVMInfo(SVMInfoLib oneVMInfo)
        {
            SInventoryInfoLib oneInventoryInfo = new SInventoryInfoLib();
            oneInventoryInfo.Id = oneVMInfo.strID;
            oneInventoryInfo.name = oneVMInfo.strName;
            oneInventoryInfo.type = EInventoryTypeLib.VM;
            if (oneVMInfo.poweredState == (int)EVMPoweredState.ePowerState_On)
            {
                // OR keeps any flag bits already present and adds the powered-on bit.
                oneInventoryInfo.flags |= (uint)EInventoryFlags.eInvFlags_IsPoweredOn;
            }
            return oneInventoryInfo;
        }

        /// <summary>
        /// Accepts a Tag node Id from _GetTagInventoryList, splits it back into name and value, and
        /// asks the REST-based lookup for the matching VMs. If the Id has no separator, the tag
        /// value stays an empty string.
        /// </summary>
        public List<SVMInfoLib> GetVMInfoListForTag(
                            String strEncodedTagValueGUID, 
                            ulong nBasicPropFlags, 
                            int nExPropFlags)
        {
            String strTagName = "";
            String strTagValue = "";
            _DecodeTagGUID(strEncodedTagValueGUID, ref strTagName, ref strTagValue);

            AzureLogger.debug("Using REST API to fetch VM list...");
            List<SVMInfoLib> listReturnVMInfo;
            // The list comes back only through the out parameter, so whatever
            // GetVMInfoListForTagRESTApi assigns, including null, is returned unchanged.
            GetVMInfoListForTagRESTApi(strTagName, strTagValue, out listReturnVMInfo);
            return listReturnVMInfo;
        }

        /// <summary>
        /// Joins name and value with the character whose code is 18 as a separator. For example,
        /// "env" and "prod" become "env", that character, then "prod". With an empty or null value
        /// the result is just the name, which matches a TagCategory node's Id.
        /// </summary>
        private String _EncodeTagGUID(String strTagName, string strTagValue="")
        {
            String strEncodedGUID = strTagName;
            if (!String.IsNullOrEmpty(strTagValue))
            {
                strEncodedGUID = strEncodedGUID + ((char)18) + strTagValue;
            }
            return strEncodedGUID;
        }

        /// <summary>
        /// Reverse of _EncodeTagGUID: part 0 is the name and part 1, if present, is the value. Any
        /// further parts after a second separator are dropped, and a null input throws from Split.
        /// </summary>
        private void _DecodeTagGUID(String strEncodedGUID, ref String strTagName, ref string strTagValue)
        {
            String[] splitGUID = strEncodedGUID.Split((char)18);
            strTagName = splitGUID[0];
            if (splitGUID.Length > 1)
            {
                strTagValue = splitGUID[1];
            }
        }
        #endregion       
        
        /// <summary>
        /// Returns the blob storage endpoint suffix for the connection's region in the ARM
        /// deployment model.
        /// </summary>
        private string GetBlobCoreURL()
        {
            return AzureUtils.GetAzureEndpointURI(EAzureEndpointType.BlobStorageSuffix, this.m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
        }

        #region ManagedDiskSnapshots
        
        /// <summary>
        /// Creates a snapshot of the managed disk in createSnapshotCtx and fills snapshotDiskInfo.
        /// It first builds a name and tags, then tries incremental and falls back to full, and then
        /// optionally fetches a SAS URI. It returns false on any failure, with m_lastErrorString
        /// set where the called code or the catch sets it. If the SAS step fails, the snapshot just
        /// created is deleted again.
        /// </summary>
        public bool CreateManagedDiskSnapshot(ManagedSnapshotCtx createSnapshotCtx, ref SDiskInfoLib snapshotDiskInfo)
        {
            try
            {
                SDiskInfoLib oldDiskInfo = createSnapshotCtx.diskInfo;                
                // The marker appears both in the snapshot name and as a tag key.
                // DeleteManagedDiskSnapshotWithSnapshotID checks both before deleting, so the same
                // bSnapBackup choice must be used there.
                string appSnap_MetadataMarker = createSnapshotCtx.bSnapBackup ?
                                                "_PELVEVEL_GXMD_SNAP_" :
                                                "_GXMD_";

                AzureLogger.debug("Snapshot GUID [{0}]", createSnapshotCtx.strSnapshotGUID);

                string diskName = oldDiskInfo.strName;                
                // Caps the disk part of the name at 30 characters to keep the composed snapshot
                // name short.
                if (diskName.Length > 30)
                {
                    diskName = oldDiskInfo.strName.Substring(0, 30);
                }

                DateTime currentTime = DateTime.Now;
                String snapshotNameWithoutGUID = String.Format("{0}_{1}_{2}_{3}", diskName, oldDiskInfo.strControllerType, oldDiskInfo.nUnitNumber, createSnapshotCtx.strJobID);
                // Takes the first six hex digits of the GUID without dashes. A GUID with fewer
                // than six such characters makes Substring throw, which the outer catch turns into
                // false.
                string snapshotGUID = createSnapshotCtx.strSnapshotGUID.Replace("-", "");
                snapshotGUID = snapshotGUID.Substring(0, 6);
                
                // Example: disk "dataDisk01", controller "SCSI", unit 1, job "1234", GUID
                // "ab12cd34-..." and bSnapBackup false give "dataDisk01_SCSI_1_1234_GXMD_ab12cd".
                string snapshotName = snapshotNameWithoutGUID + appSnap_MetadataMarker + snapshotGUID;
                AzureLogger.debug("Creating managed disk snapshot with name [{0}] for managed disk [{1}] in Resource Group [{2}]...", snapshotName, oldDiskInfo.strName, oldDiskInfo.strResourceGroup);

                // Populate tags to be passed to the snapshot
                Dictionary<string, string> snapshotTags = new Dictionary<string, string>();
                snapshotTags["CreatedBy"] = "Pelvevel";
                // Stores the full GUID under the marker key. Only six characters of it survive in
                // the name, and deletion compares against this tag.
                snapshotTags[appSnap_MetadataMarker] = createSnapshotCtx.strSnapshotGUID;
                snapshotTags["Description"] = String.Format("Created by jobID [{0}] at [{1}] from [{2}]",
                                                            createSnapshotCtx.strJobID, DateTime.Now.ToString("MM/dd/yyyy,HH:mm:ss"),
                                                            System.Net.Dns.GetHostName());
                                                            
                // A subclient id of 0 is treated as absent, and no tag is written for it.
                if (createSnapshotCtx.nSubclientId != 0)
                {
                    snapshotTags["CV-SubclientId"] = createSnapshotCtx.nSubclientId.ToString();
                }

                int num_vm_tags = createSnapshotCtx.vmTagList?.Count ?? 0;
                // VM tags are inherited only for non-backup snapshots. They never overwrite the
                // tags set above, and they stop at a total of 50 tags.
                if (!createSnapshotCtx.bSnapBackup && 
                    num_vm_tags > 0)
                {
                    // Tag the created snapshots with inherited tags from the associated VM
                    AzureLogger.debug("Adding at most [{0}] inherited VM tags to snapshot", num_vm_tags);

                    foreach (KeyValuePair<string, string> vm_tag in createSnapshotCtx.vmTagList)
                    {
                        // The limit counts all entries, including the 3 or 4 fixed ones. With 4
                        // fixed tags and 60 VM tags, 46 VM tags are added and the rest are
                        // dropped. Keys that are already present are skipped and add nothing to
                        // the count.
                        if (snapshotTags.Count == 50)
                        {
                            AzureLogger.debug("Snapshot tag count has reached the max of [{0}] before all VM tags were added.  Dropping remaining VM tags", 50);
                            break;
                        }

                        if (!snapshotTags.ContainsKey(vm_tag.Key))
                        {
                            AzureLogger.debugLow("Adding VM tag [{0}],[{1}] to snapshot", vm_tag.Key, vm_tag.Value);
                            snapshotTags.Add(vm_tag.Key, vm_tag.Value);
                        }
                    }
                }
                // tryFull true means the incremental attempt is still to be made. Once it is
                // false, the SDK full-snapshot path below runs instead.
                bool tryFull = true;
                bool diskEncrypted = false;
                // First try incremental snapshots
                if (!IsManagedDiskEncrypted(oldDiskInfo.strResourceGroup, oldDiskInfo.strName, ref diskEncrypted))
                {
                    AzureLogger.debug("Soft Failure : Could not query encryption setting for VM disk [{0}] continuing ahead", oldDiskInfo.strName);
                }
                else
                {
                    if (diskEncrypted)
                    {
                        AzureLogger.debug("Disk [{0}] is encrypted. Incremental snapshots are not supported on encrypted disk hence creating FULL snapshot", oldDiskInfo.strName);
                        tryFull = false;
                    }
                }
                // The tags dictionary is passed by ref and is shared with the fallback call below,
                // so entries added here arrive at CreateSnapshotSDK.
                if (tryFull && !this.SnapshotCommon.CreateIncrementalSnapshotRESTAPI(createSnapshotCtx, snapshotName, ref snapshotDiskInfo, ref snapshotTags))
                {
                    AzureLogger.debug("Failed to create Incremental Snapshot for disk [{0}]. Attempting normal snapshot... ", oldDiskInfo.strName);
                    tryFull = false;
                }

                // Reached with tryFull false either because the disk is encrypted or because the
                // incremental attempt failed.
                if (!tryFull && !CreateSnapshotSDK(createSnapshotCtx, snapshotName, ref snapshotDiskInfo, ref snapshotTags))
                {
                    return false;
                }

                // When a SAS URI is requested, a failure to get one removes the new snapshot so
                // that no snapshot without access is left behind, and the method returns false.
                if (createSnapshotCtx.bCreateSASTokenURI)
                {
                    AzureLogger.debug("Fetching SAS Token for Snapshot [{0}] . . .", snapshotName);
                    int sasTokenAccessDuration = AzureUtils.GetSASTokenAccessDuration();
                    string strSASToken = null;
                    if (!this.SASCommon.GetSASTokenURI(oldDiskInfo.strResourceGroup, snapshotName, sasTokenAccessDuration, out strSASToken))
                    {
                        AzureLogger.debug("Failed to get Read access SAS token for Snapshot [{0}]", snapshotName);
                        DeleteManagedDiskSnapshotByName(oldDiskInfo.strResourceGroup, snapshotName);
                        return false;
                    }
                    snapshotDiskInfo.strMediaLink = strSASToken;
                    string blobNameMngd;
                    // Overwrites storage account, container and name in snapshotDiskInfo with the
                    // parts parsed from the SAS URI. The blob name output is discarded.
                    m_storage.ParseMediaLink(snapshotDiskInfo.strMediaLink, out snapshotDiskInfo.strStorageAccount, out snapshotDiskInfo.strContainer, out snapshotDiskInfo.strName, out blobNameMngd);
                }
                else
                {
                    AzureLogger.debug("Skipping SAS URI creation for snapshot [{0}]...", snapshotName);
                }
                // Set only on success, after both creation paths and the optional SAS step.
                snapshotDiskInfo.isManagedDisk = true;
                return true;
            }
            catch (Exception ex)
            {                
                // Both substrings are matched case-insensitively in the exception message to
                // recognise the Ultra SSD case and store a specific message instead of the raw
                // one.
                if (ex.Message.ToLower().Contains("ultrassd") && ex.Message.ToLower().Contains("not supported"))
                {
                    m_lastErrorString = "Azure doesn't support creating snapshots of Ultra SSD disks yet.";
                    AzureLogger.error("Failed to create snapshot since Azure doesn't support snapshots of Ultra SSD disks yet.");
                    return false;
                }
                m_lastErrorString = ex.Message;
                AzureLogger.error("CreateManagedDiskSnapshot Exception [{0}]", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Creates an incremental snapshot with a REST PUT, then polls the returned async operation
        /// URL until it finishes. It reads the snapshot Id and size from the final response and
        /// records the snapshot in the cache. A BadRequest returns false without setting
        /// m_lastErrorString, which marks it as a case to retry as a full snapshot. Other failures
        /// set the error string.
        /// </summary>
        private bool CreateIncrementalSnapshotRESTAPI(ManagedSnapshotCtx createSnapshotCtx, string strSnapshotName, ref SDiskInfoLib snapshotDiskInfo, ref Dictionary<string, string> snapshotTags)
        {
            // Written into the caller's dictionary through ref, so it remains there after this
            // method returns.
            snapshotTags["Type"] = "IncrementalSnapshot";
            string strManagementURL = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, this.m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);
            // Example shape: management URL +
            // "subscriptions/{sub}/resourceGroups/{rg}/providers/Microsoft.Compute/snapshots/{name}?api-version=...",
            // using the source disk's resource group.
            string strRequestURI = String.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/snapshots/{3}?api-version={4}",
                                                 strManagementURL, m_connection.GetSubscriptionId(), createSnapshotCtx.diskInfo.strResourceGroup, strSnapshotName, REST_API_VERSION_2019);
            AzureLogger.debug("REST API URL : [{0}]", strRequestURI);

            string strTags = JsonConvert.SerializeObject(snapshotTags);
            // Braces are doubled because String.Format treats single braces as placeholders. The
            // tags are inserted as already-serialized JSON, and the source is the disk's managed
            // disk Id copied with createOption Copy.
            string strRequestBody = String.Format(@"{{
                                                'name': '{0}',
                                                'location': '{1}',
  
                                                'properties': {{
                                                    'creationData': {{
                                                        'createOption': 'Copy',
                                                        'sourceUri': '{2}'
                                                    }},
                                                    'incremental' : 'true'
                                                }},
                                                
                                                'tags':{3}
                                            }}", strSnapshotName, createSnapshotCtx.strLocation, createSnapshotCtx.diskInfo.strManagedDiskID, strTags);

            string strOutput = "";
            Dictionary<string, string> dictRequestContentHeader = null;
            bool bRequestIfNoneMatchAny = true;
            bool bResponseHeaderETag = true;
            string strAsyncOperationURL = "";
            HttpStatusCode httpStatus = HttpStatusCode.OK;

            // On success, strAsyncOperationURL receives the URL to poll; the last argument
            // requests an authenticated call.
            if (!InvokeRESTAPI_V2(strRequestURI, "PUT", strRequestBody, dictRequestContentHeader, ref strOutput, ref strAsyncOperationURL, ref httpStatus, bRequestIfNoneMatchAny, bResponseHeaderETag, true))
            {
                if (httpStatus == HttpStatusCode.BadRequest)
                {
                    AzureLogger.debug("Incremental snapshots are not supported in this Azure location. Trying normal snapshots...");
                    return false;
                }
                String strErrorMessage = String.Format("Failed to create managed disk snapshot using REST API for disk [{0}]", createSnapshotCtx.diskInfo.strManagedDiskID);
                m_lastErrorString = strErrorMessage;
                return false;
            }

            bool opSuccess = false;
            // Polls every 5 seconds. strOutput ends up holding the final operation response, which
            // GetSnapshotInfoFromJSON reads below.
            if (!WaitForAsyncOperation(strAsyncOperationURL, ref opSuccess, ref strOutput, true, 5))
            {
                m_lastErrorString = String.Format("Failed to check the status of Azure Async Operation [{0}]", strAsyncOperationURL);
                AzureLogger.error(m_lastErrorString);
                return false;
            }
            if (!opSuccess)
            {
                m_lastErrorString = String.Format("The Azure Async operation with URL [{0}] failed.", strAsyncOperationURL);
                AzureLogger.error(m_lastErrorString);
                return false;
            }

            if (!GetSnapshotInfoFromJSON(strOutput, ref snapshotDiskInfo))
            {
                String strErrorMessage = String.Format("Failed to fetch snapshot information for disk [{0}]", createSnapshotCtx.diskInfo.strManagedDiskID);
                m_lastErrorString = strErrorMessage;
                AzureLogger.error(strErrorMessage);
                return false;
            }
            // Marked incremental only after the JSON yielded an Id and a size.
            snapshotDiskInfo.isIncrementalSnapshot = true;
            AzureLogger.debug("Snapshot with name [{0}] created successfully for managed disk [{1}]", strSnapshotName, createSnapshotCtx.diskInfo.strName);
            AzureLogger.debug("SnapshotID [{0}]", snapshotDiskInfo.strManagedDiskID);

            // The resource group taken from the new snapshot's Id selects the cache bucket; an Id
            // without group or name fails the call.
            SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(snapshotDiskInfo.strManagedDiskID);
            if (String.IsNullOrEmpty(resourceInfo.resourceGroup) || String.IsNullOrEmpty(resourceInfo.resourcename))
            {
                AzureLogger.error("Failed to extract disk name from the managed disk ID [{0}]", snapshotDiskInfo.strManagedDiskID);
                return false;
            }
            // The result is ignored, and an exception from the extra Get call inside propagates to
            // the caller.
            AddSnapshotToCacheByName(resourceInfo.resourceGroup, strSnapshotName);
            return true;
        }
      
        /// <summary>
        /// Fetches the snapshot object through the SDK and appends it to the cache list for
        /// "subscriptionId\resourceGroup", creating the bucket on first use. For example,
        /// subscription "s1" and group "rg1" give the key "s1\rg1". Appending does not check
        /// whether an entry with the same Id already exists.
        /// </summary>
        public bool AddSnapshotToCacheByName(string resourceGroup, string snapshotName)
        {
            var snapshotManaged = this.GetComputeClient().Snapshots.Get(resourceGroup, snapshotName);
            // The lookup-create-append sequence runs under the lock so that concurrent callers
            // cannot both create the bucket or interleave list updates.
            lock (c_ResGroupSnapCacheLock)
            {
                string subResGroup = m_connection.GetSubscriptionId() + "\\" + resourceGroup;
                if (!c_ResGroupSnapCache.ContainsKey(subResGroup))
                {
                    c_ResGroupSnapCache[subResGroup] = new ResourceGroupSnapshotObj();
                }
                AzureLogger.debug("Adding managed disk snapshot [{0}] to Resource Group Snapshot cache", snapshotManaged.Id);
                c_ResGroupSnapCache[subResGroup].snapshotList.Add(snapshotManaged);
            }
            return true;
        }


        /// <summary>
        /// Creates a full snapshot through the SDK, retrying only on TaskCanceledException. It then
        /// copies Id, size and encryption state into snapshotDiskInfo and appends the snapshot to
        /// the cache. Exceptions of any other type propagate to the caller.
        /// </summary>
        private bool CreateSnapshotSDK(ManagedSnapshotCtx createSnapshotCtx, string snapshotName, ref SDiskInfoLib snapshotDiskInfo, ref Dictionary<string, string> snapshotTags)
        {
            // The same dictionary may arrive after an incremental attempt that added Type;
            // removing it keeps that label off a full snapshot.
            if (snapshotTags.ContainsKey("Type"))
            {
                snapshotTags.Remove("Type");
            }
            var creationData = new CreationData("Copy", null, null, createSnapshotCtx.diskInfo.strManagedDiskID);
            var snapshot = new Snapshot(createSnapshotCtx.strLocation, creationData, null, snapshotName, null, snapshotTags);
            Snapshot snapshotManaged = null;
            
            bool retryforSnapshotCreationFailure = false;
            int numSnapshotRetries = 0;
            int MAX_RETRIES = 5;
            int RETRY_SLEEP_SECONDS = 30;            
            // The counter is incremented before each try, so the sixth TaskCanceledException
            // (count 6 > MAX_RETRIES 5) is rethrown. That allows at most six attempts with
            // 30-second sleeps before attempts two to six.
            while (!retryforSnapshotCreationFailure)
            {
                if (numSnapshotRetries > 0)
                {
                    AzureLogger.debug("CreateManagedDiskSnapshot, waiting for [{0}] seconds before retry.", RETRY_SLEEP_SECONDS);
                    Thread.Sleep(RETRY_SLEEP_SECONDS * 1000);
                }
                numSnapshotRetries++;
                try
                {
                    snapshotManaged = this.GetComputeClient().Snapshots.CreateOrUpdate(createSnapshotCtx.diskInfo.strResourceGroup, snapshotName, snapshot);
                    retryforSnapshotCreationFailure = true;
                }
                catch (System.Threading.Tasks.TaskCanceledException tcex)
                {
                    if (numSnapshotRetries > MAX_RETRIES) {
                        throw;
                    }
                    AzureLogger.debug("CreateManagedDiskSnapshot:  Exception {0}.  Retrying", tcex.ToString());
                }
            }

            // Guards against CreateOrUpdate returning no object.
            if (snapshotManaged == null)
            {
                m_lastErrorString = String.Format("Failed to create snapshot for managed disk [{0}]", createSnapshotCtx.diskInfo.strName);
                AzureLogger.error(m_lastErrorString);
                return false;
            }
            AzureLogger.debug("Snapshot with name [{0}] created successfully for managed disk [{1}]", snapshotName, createSnapshotCtx.diskInfo.strName);
            AzureLogger.debug("SnapshotID [{0}]", snapshotManaged.Id);
            snapshotDiskInfo.strManagedDiskID = snapshotManaged.Id;
            // DiskSizeGB.Value throws when the size is not set, and that exception propagates to
            // the caller.
            snapshotDiskInfo.diskSizeInGB = snapshotManaged.DiskSizeGB.Value;
            if (snapshotManaged.EncryptionSettingsCollection != null)
            {
                snapshotDiskInfo.isEncrypted = snapshotManaged.EncryptionSettingsCollection.Enabled;
            }
            SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(snapshotManaged.Id);
            if (String.IsNullOrEmpty(resourceInfo.resourceGroup) || String.IsNullOrEmpty(resourceInfo.resourcename))
            {
                AzureLogger.error("Failed to extract disk name from the managed disk ID [{0}]", snapshotManaged.Id);
                return false;
            }
            // Same keying and locking as AddSnapshotToCacheByName, but it uses the object returned
            // by CreateOrUpdate instead of fetching it again.
            lock (c_ResGroupSnapCacheLock)
            {
                string subResGroup = m_connection.GetSubscriptionId() + "\\" + resourceInfo.resourceGroup;
                if (!c_ResGroupSnapCache.ContainsKey(subResGroup))
                {
                    c_ResGroupSnapCache[subResGroup] = new ResourceGroupSnapshotObj();
                }
                AzureLogger.debug("Adding managed disk snapshot [{0}] to Resource Group Snapshot cache", snapshotManaged.Id);
                c_ResGroupSnapCache[subResGroup].snapshotList.Add(snapshotManaged);
            }

            return true;
        }

        /// <summary>
        /// Polls an Azure async operation URL with GET until its status is something other than
        /// InProgress (compared case-insensitively). opSuccess is true only for Succeeded.
        /// Returning true means polling finished, not that the operation succeeded; false means the
        /// URL was empty, a request failed, the body was empty, or an exception occurred.
        /// </summary>
        public bool WaitForAsyncOperation(string strAsyncOperationURL, ref bool opSuccess, ref string strOutput, bool bNeedsAuth=true, int asyncWaitTimeInSecs=5)
        {
            try {
                if (String.IsNullOrEmpty(strAsyncOperationURL)) {
                    AzureLogger.error("URL to check the status of Async operation is empty!");
                    return false;
                }
                AzureLogger.debug("Waiting on Async operation to complete..");              
                // Start waiting for async create snapshot operation
                while (true) {
                    string strRequestURI = strAsyncOperationURL;
                    string strRequestBody = "";
                    string strResponseContentType = "";
                    bool bRequestIfNoneMatchAny = true;
                    bool bResponseHeaderETag = false;
                    Dictionary<string, string> dictRequestContentHeader = null;
                    // Cleared each round so that strOutput always holds the latest response body
                    // and never an older one.
                    strOutput = "";
                    HttpStatusCode httpStatus = HttpStatusCode.OK;

                    if (!InvokeRESTAPI_V2(strRequestURI, "GET", strRequestBody, dictRequestContentHeader, ref strOutput, ref strResponseContentType, ref httpStatus, bRequestIfNoneMatchAny, bResponseHeaderETag, bNeedsAuth)) {
                        String strErrorMessage = String.Format("Failed to fetch the status of Async operation using REST API URL [{0}]", strRequestURI);
                        m_lastErrorString = strErrorMessage;
                        AzureLogger.error(strErrorMessage);
                        return false;
                    }
                    else {
                        if (String.IsNullOrEmpty(strOutput)) {
                            AzureLogger.error("REST API response is empty!");
                            return false;
                        }
                        // Invalid JSON makes Parse throw, which the catch turns into false. A
                        // valid body without a status field starts the next poll at once, without
                        // sleeping.
                        JObject jsonResponse = JObject.Parse(strOutput);
                        if (jsonResponse != null) {
                            if (jsonResponse["status"] != null) {
                                String strOperationStatus = (String)jsonResponse["status"];
                                AzureLogger.debugLow("Operation status [{0}]", strOperationStatus);
                                if (strOperationStatus.ToLower() == "inprogress") {
                                    AzureLogger.debugLow("Waiting for status change for Async operation...");
                                    // The wait is given in seconds, so the default of 5 sleeps
                                    // 5000 ms between polls.
                                    Thread.Sleep(asyncWaitTimeInSecs * 1000);
                                }
                                else {
                                    if (strOperationStatus.ToLower() == "succeeded") {
                                        opSuccess = true;
                                    }
                                    else {
                                        opSuccess = false;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex) {
                AzureLogger.error("WaitForAsyncOperation Exception [{0}]", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reads properties.output.id and properties.output.properties.diskSizeGB from a finished
        /// async operation response into snapshotInfo. It requires properties.output.properties to
        /// exist. A missing or non-numeric diskSizeGB throws after the Id has already been written,
        /// and the catch returns false.
        /// </summary>
        bool GetSnapshotInfoFromJSON(string strJSONOutput, ref SDiskInfoLib snapshotInfo)
        {
            try
            {
                JObject jsonEndpoints = JObject.Parse(strJSONOutput);
                AzureLogger.debugLow("JSON Response [{0}]", strJSONOutput);
                if (jsonEndpoints != null && jsonEndpoints["properties"] != null && 
                    jsonEndpoints["properties"]["output"] != null && 
                    jsonEndpoints["properties"]["output"]["properties"] != null)
                {
                    snapshotInfo.strManagedDiskID = (String)jsonEndpoints["properties"]["output"]["id"];
                    snapshotInfo.diskSizeInGB = (long)jsonEndpoints["properties"]["output"]["properties"]["diskSizeGB"];
                }
                else {
                    AzureLogger.error("The JSON response [{0}] doesn't contain the expected properties", strJSONOutput);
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


        /// <summary>
        /// Revokes SAS access and then tries to delete the snapshot up to 3 times, 30 seconds
        /// apart, so a failing delete takes about 60 seconds of sleep before it returns false. Each
        /// failed attempt stores its message in m_lastErrorString.
        /// </summary>
        public bool DeleteManagedDiskSnapshotByName(string strResourceGroup, string strSnapshotName)
        {
            try
            {
                // The revoke result is not checked; deletion is attempted whatever it returns.
                RevokeSASToken(strResourceGroup, strSnapshotName);

                // Sometimes the access revoke will take time so retry couple of times.
                int retryCount = 3;
                int retryAttempts = 1;
                int sleepSeconds = 30;
                while (retryAttempts <= retryCount)
                {
                    try
                    {
                        this.GetComputeClient().Snapshots.Delete(strResourceGroup, strSnapshotName);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        m_lastErrorString = ex.Message;
                        AzureLogger.error("DeleteManagedDiskSnapshotByName Exception [{0}]. ", ex.ToString());
                    }
                    if (retryAttempts < retryCount)
                    {
                        AzureLogger.debug("Attempt [{0}] to delete snapshot Failed. Will retry after [{1}] seconds...", retryAttempts, sleepSeconds);
                        Thread.Sleep(sleepSeconds * 1000);
                        retryAttempts++;
                    }
                    else
                    {
                        AzureLogger.error("Failed to delete Managed Disk snapshot [{0}] in Resource Group [{1}] after [{2}] attempts", strSnapshotName, strResourceGroup, retryCount);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("DeleteManagedDiskSnapshotByName Exception [{0}]", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves the snapshot's name and resource group from its Id through SnapshotCommon,
        /// copying that helper's error string when the lookup fails, and then deletes it by name.
        /// </summary>
        public bool DeleteManagedDiskSnapshot(string vmResourceGroup, string snapshotId, SDiskInfoLib snapshotDiskInfo)
        {
            string strSnapshotName;
            string strResourceGroup;
            if (!SnapshotCommon.GetManagedDiskSnapshotNameById(vmResourceGroup, snapshotId, snapshotDiskInfo, out strSnapshotName, out strResourceGroup)) {
                this.LastErrorString = this.SnapshotCommon.LastErrorString;
                return false;
            }

            if (this.DeleteManagedDiskSnapshotByName(strResourceGroup, strSnapshotName))
            {
                AzureLogger.debug("Successfully deleted managed disk Snapshot [{0}] in Resource Group [{1}]", strSnapshotName, strResourceGroup);
                return true;
            }
            AzureLogger.debug("Failed to Delete snapshot [{0}] in Resource Group [{1}]", strSnapshotName, strResourceGroup);
            return false;
        }
        /// <summary>
        /// Deletes a snapshot only if its Id contains the marker for bSnapBackup and its marker tag
        /// equals strSnapshotGUID, compared case-insensitively. This ties deletion to snapshots
        /// created by CreateManagedDiskSnapshot with the same GUID. An empty or null Id counts as
        /// nothing to delete and returns true.
        /// </summary>
        public bool DeleteManagedDiskSnapshotWithSnapshotID(string strManagedSnapshotID, string strSnapshotGUID, bool bSnapBackup)
        {
            AzureLogger.debug("Processing Snapshot [{0}] for deletion...", strManagedSnapshotID);
            try
            {
                if (!String.IsNullOrEmpty(strManagedSnapshotID))
                {
                    // Must match the marker choice used at creation, or the check below rejects
                    // the snapshot.
                    string appSnap_MetadataMarker = bSnapBackup ? "_PELVEVEL_GXMD_SNAP_" :
                                                                  "_GXMD_";
                    if (strManagedSnapshotID.Contains(appSnap_MetadataMarker))
                    {
                        SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(strManagedSnapshotID);
                        string resourceGroup = resourceInfo.resourceGroup;
                        string snapshotName = resourceInfo.resourcename;
                        // The Get call throws if the snapshot does not exist, and the catch
                        // returns false with the message stored.
                        var oldSnapshot = this.GetComputeClient().Snapshots.Get(resourceGroup, snapshotName);
                        if (oldSnapshot.Tags != null && 
                            oldSnapshot.Tags.ContainsKey(appSnap_MetadataMarker) && 
                            (String.Compare(oldSnapshot.Tags[appSnap_MetadataMarker], strSnapshotGUID, true) == 0))
                        {
                            if (this.DeleteManagedDiskSnapshotByName(resourceGroup, snapshotName))
                            {
                                AzureLogger.debug("Successfully deleted Managed Snapshot [{0}]", strManagedSnapshotID);
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            AzureLogger.error("The Snapshot [{0}] doesn't contain the expected tags. Skipping deletion...", strManagedSnapshotID);
                            return false;
                        }
                    }
                    else {
                        AzureLogger.error("The Snapshot [{0}] doesn't contain the expected prefix. Skipping deletion...", strManagedSnapshotID);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("Failed to delete Managed Disk snapshot [{0}] ", strManagedSnapshotID);
                AzureLogger.error("DeleteManagedDiskSnapshotWithSnapshotID Exception [{0}]", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Serializes the snapshot list to JSON: managed snapshots contribute their managed disk Id
        /// and the others their media link. DecodeSnapshotMetadata reverses this. A null list
        /// throws and is reported as false.
        /// </summary>
        public bool EncodeSnapshotMetadata(List<SDiskInfoLib> snapshots, ref string strSnapshotMetadata)
        {
            try
            {
                SSnapshotMetadata snapshotMetadata = new SSnapshotMetadata();
                foreach (SDiskInfoLib oneSnapInfo in snapshots)
                {
                    if (oneSnapInfo.isManagedDisk)
                    {
                        snapshotMetadata.listManagedSnapshotIDs.Add(oneSnapInfo.strManagedDiskID);
                    }
                    else
                    {
                        snapshotMetadata.listBlobSnapshotURIs.Add(oneSnapInfo.strMediaLink);
                    }
                }
                strSnapshotMetadata = JsonConvert.SerializeObject(snapshotMetadata);
                AzureLogger.debugLow("Snapshot Metadata [{0}]", strSnapshotMetadata);
                return true;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("EncodeSnapshotMetadata Exception [{0}]", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Deserializes metadata written by EncodeSnapshotMetadata and appends one entry per
        /// non-empty Id or URI to the caller's list, without clearing it first. Each decoded entry
        /// carries only the Id or only the media link. Input that deserializes to null returns
        /// false, and malformed JSON returns false through the catch.
        /// </summary>
        public bool DecodeSnapshotMetadata(string strSnapshotMetadata, ref List<SDiskInfoLib> snapshots)
        {
            try
            {
                SSnapshotMetadata snapshotMetadata = JsonConvert.DeserializeObject<SSnapshotMetadata>(strSnapshotMetadata);
                if (snapshotMetadata != null)
                {
                    if (snapshotMetadata.listManagedSnapshotIDs != null)
                    {
                        foreach (String managedSnapshotID in snapshotMetadata.listManagedSnapshotIDs)
                        {
                            if (!String.IsNullOrEmpty(managedSnapshotID))
                            {
                                SDiskInfoLib oneSnapInfo = new SDiskInfoLib();
                                oneSnapInfo.strManagedDiskID = managedSnapshotID;
                                snapshots.Add(oneSnapInfo);
                            }
                        }
                    }
                    if (snapshotMetadata.listBlobSnapshotURIs != null)
                    {
                        foreach (String blobSnapshotURI in snapshotMetadata.listBlobSnapshotURIs)
                        {
                            if (!String.IsNullOrEmpty(blobSnapshotURI))
                            {
                                SDiskInfoLib oneSnapInfo = new SDiskInfoLib();
                                oneSnapInfo.strMediaLink = blobSnapshotURI;
                                snapshots.Add(oneSnapInfo);
                            }
                        }
                    }
                    return true;
                }
                AzureLogger.error("Failed to decode snapshot metadata [{0}]", strSnapshotMetadata);
                return false;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("DecodeSnapshotMetadata Exception [{0}]", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Delegates to SASCommon; _RevokeSASToken below is not what this method calls.
        /// </summary>
        public Boolean RevokeSASToken(string strResourceGroup, string strSnapshotName)
        {
            return this.SASCommon.RevokeSASToken(strResourceGroup, strSnapshotName);
        }
        /// <summary>
        /// Looks up the snapshot's disk state and calls RevokeAccess only when it is ActiveSAS or
        /// ActiveUpload, compared ignoring case. An empty state or any other state returns true
        /// without a call. Exceptions set m_lastErrorString and return false.
        /// </summary>
        public Boolean _RevokeSASToken(string strResourceGroup, string strSnapshotName)
        {
            try
            {
                string snapshotState = GetSnapshotDiskState(strResourceGroup, strSnapshotName);
                if (String.IsNullOrEmpty(snapshotState))
                {
                    AzureLogger.debug("Could not find active SAS Token on snapshot [{0}]", strSnapshotName);
                    return true;
                }
                if (snapshotState.Equals("ActiveSAS", StringComparison.InvariantCultureIgnoreCase) ||
                    snapshotState.Equals("ActiveUpload", StringComparison.InvariantCultureIgnoreCase))
                {
                    AzureLogger.debug("Revoking access for snapshot [{0}] in Resource Group [{1}]", strSnapshotName, strResourceGroup);
                    this.GetComputeClient().Snapshots.RevokeAccess(strResourceGroup, strSnapshotName);
                    return true;
                }
                return true;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.debug("RevokeSASToken Exception when revoking SAS URL for [{0}], [{1}]", strSnapshotName, ex.ToString());
                return false;
            }
        }
        #endregion
    }
}
