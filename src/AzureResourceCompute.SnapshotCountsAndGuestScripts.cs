/*
 * Counts backup snapshots of managed disks, lists snapshots by set GUID, writes disk-encryption
 * metadata onto page blobs, classifies the disk-encryption extension, runs scripts inside VMs, and
 * checks restore subscription and premium-disk zone support. Snapshot lookups take one of two
 * routes, chosen by m_UseResourceGraphClient: listing managed snapshots directly, or querying the
 * resource graph client through the _V2 methods. Snapshot kind is told apart by name or tag. Names
 * holding "_GXMD_" but not "_PELVEVEL_GXMD_SNAP_" count as streaming, and those holding
 * "_PELVEVEL_GXMD_SNAP_" count as snapshot backups. Most methods return false or an empty result
 * on failure and leave the message in m_lastErrorString for the caller to read.
 */
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using AzureSDKWrapper.AzureCommon.Compute.Snapshots;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions;
using CVVSWrapperLibManaged;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace AzureSDKWrapper
{
    internal partial class AzureResourceCompute : AzureResourceBase, AzureCommon.IAzureCompute, AzureCommon.ILastErrorInfoCallback
    {
        /// <summary>
        /// Counts streaming snapshots taken of the VM's OS disk only; data disks are never counted
        /// here. Returns false for unmanaged VMs or on an exception, and true otherwise, even when
        /// no OS disk is found and the count stays 0.
        /// </summary>
        public bool GetManagedVMStreamingSnapshotCount(SVMInfoLib vmInfo, out int snapCount)
        {
            string funcname = "GetManagedVMStreamingSnapshotCount";
            // When the resource graph client is enabled, the whole count is delegated to the _V2
            // method, which queries snapshots by disk directly instead of listing every snapshot
            // in the resource group.
            if (m_UseResourceGraphClient)
            {
                AzureLogger.debugLow(funcname, "Using Resource Graph Client to fetch the streaming snapshot count...");
                return GetManagedVMStreamingSnapshotCount_V2(vmInfo, out snapCount);
            }

            snapCount = 0;
            if (vmInfo.bManagedVM == false)
            {
                return false;
            }

            try
            {
                SDiskInfoLib osDisk = vmInfo.diskList.Find(x => x.isOSDisk);
                if (osDisk != null)
                {
                    // The exclusion is needed because "_PELVEVEL_GXMD_SNAP_" itself contains
                    // "_GXMD_". For example, "vm_GXMD_1" is counted, but "vm_PELVEVEL_GXMD_SNAP_1"
                    // is dropped even though it also matches the first test. A null listing
                    // propagates as null through the ?. chain.
                    List<AzureCommon.Compute.Snapshots.Snapshot> snapList = GetAllManagedSnapshots(vmInfo.strHostedService)?.Where(x => x.Name.Contains("_GXMD_") && !x.Name.Contains("_PELVEVEL_GXMD_SNAP_")).ToList();

                    // Keeps only snapshots whose creation source is exactly the OS disk's managed
                    // disk ID, using an ordinal, case-sensitive comparison; snapshots with no
                    // creation data are dropped.
                    snapList = snapList?.FindAll(x => x.Properties?.CreationData?.SourceResourceId == osDisk.strManagedDiskID);

                    // A null list, from a failed listing or missing snapshots, yields a count of 0
                    // rather than an error.
                    snapCount = snapList?.Count ?? 0;
                }
                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.Error(funcname, "Exception {0}", ex.ToString());
                m_lastErrorString = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Same contract as the non-graph count, but the graph query already returns only snapshots
        /// of the given disk, so only the name filter is applied afterwards.
        /// </summary>
        public bool GetManagedVMStreamingSnapshotCount_V2(SVMInfoLib vmInfo, out int snapCount)
        {
            snapCount = 0;
            if (vmInfo.bManagedVM == false)
            {
                return false;
            }

            try
            {
                SDiskInfoLib osDisk = vmInfo.diskList.Find(x => x.isOSDisk);
                if (osDisk != null)
                {
                    List<SDiskInfoLib> snapList = GetResourceGraphClient().Snapshots.ListForDisk(osDisk.strManagedDiskID)?.Where(x => x.strName.Contains("_GXMD_") && !x.strName.Contains("_PELVEVEL_GXMD_SNAP_")).ToList();

                    snapCount = snapList?.Count ?? 0;
                }

                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.Error("GetManagedVMStreamingSnapshotCount_V2", "Exception - [{0}]", ex.ToString());
                m_lastErrorString = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Counts snapshots of any single disk, choosing the kind by flag: snapshot backups when
        /// bCountSnapBackups is true, streaming snapshots otherwise. A null graph result is treated
        /// as an error, while an empty result gives a count of 0 and returns true.
        /// </summary>
        public bool GetManagedDiskSnapshotCountFromGraph(string diskResourceId, bool bCountSnapBackups, out int snapCount)
        {
            snapCount = 0;
            try
            {
                if (string.IsNullOrEmpty(diskResourceId))
                {
                    AzureLogger.Error("GetManagedDiskSnapshotCountFromGraph", "Error: Missing or Empty disk resource id");
                    return false;
                }

                var result = GetResourceGraphClient().Snapshots.ListForDisk(diskResourceId);

                if (result == null)
                {
                    AzureLogger.Error("GetManagedDiskSnapshotCountFromGraph", "Error:  Resource Graph Error");
                    return false;
                }

                if (bCountSnapBackups)
                {
                    // Snapshot backups are recognised only by the "_PELVEVEL_GXMD_SNAP_" marker in
                    // the name.
                    result = result?.Where(x => x.strName.Contains("_PELVEVEL_GXMD_SNAP_")).ToList();
                }
                else
                {
                    // Streaming snapshots need "_GXMD_" without the longer marker, since the
                    // longer marker contains "_GXMD_" as a substring.
                    result = result?.Where(x => x.strName.Contains("_GXMD_") && !x.strName.Contains("_PELVEVEL_GXMD_SNAP_")).ToList();
                }

                snapCount = result?.Count ?? 0;

                AzureLogger.Debug("GetManagedDiskSnapshotCountFromGraph", "Found [{0}] [{1}] backup snapshots for managed disk ID [{2}]", snapCount, bCountSnapBackups ? "snap" : "streaming", diskResourceId);
                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.Error("GetManagedVMStreamingSnapshotCount_V2", "Exception - [{0}]", ex.ToString());
                m_lastErrorString = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Writes the encryption settings as JSON into the source page blob's
        /// "DiskEncryptionSettings" metadata entry so that a restore can read them from the blob.
        /// The collection itself is read before the try block, so it must be non-null; a null
        /// EncryptionSettings list counts as empty and returns true without touching the blob.
        /// </summary>
        public bool PrepareEncryptedSourceBlob(SDiskInfoLib sourceBlob, EncryptionSettingsCollection encryptionSettingsCollection)
        {
            // nothing to do when there are no encryption settings or encryption is not enabled
            if ((encryptionSettingsCollection.EncryptionSettings?.Count ?? 0) == 0 || encryptionSettingsCollection.IsEnabled == false)
            {
                return true;
            }

            try
            {
                // Create the settings
                JObject json = new JObject
                {
                    ["encryptionEnabled"] = true,
                    ["encryptionSettings"] = JArray.FromObject(encryptionSettingsCollection.EncryptionSettings)
                };

                // The metadata value is compact single-line JSON with encryptionEnabled set to
                // true and the settings array under encryptionSettings.
                string blob_metadata = JsonConvert.SerializeObject(json, Formatting.None
                                          , new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                CloudPageBlob cloudPageBlob = m_storage.GetCloudPageBlob(sourceBlob.strStorageAccount, sourceBlob.strContainer, sourceBlob.strName);
                if (cloudPageBlob == null)
                {

                    AzureLogger.Error("PrepareEncryptedSourceBlob", "Failed to get reference of source VHD [{0}]", sourceBlob.strName);
                    return false;
                }

                AzureLogger.DebugDetailed("PrepareEncryptedSourceBlob", "Setting DiskEncryptionSettings metadata [{0}] on page blob [{1}]", blob_metadata, sourceBlob.strName);
                // Attributes are fetched first so that the blob's existing metadata entries are
                // loaded into Metadata; SetMetadata writes the whole collection, so skipping the
                // fetch would drop entries already on the blob.
                cloudPageBlob.FetchAttributes();

                cloudPageBlob.Metadata["DiskEncryptionSettings"] = blob_metadata;
                cloudPageBlob.SetMetadata();

                AzureLogger.Debug("PrepareEncryptedSourceBlob", "Successfully updated blob [{0}] with the encryption details..", sourceBlob.strName);
                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.Error("PrepareEncryptedSourceBlob", "Exception - [{0}]", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Picks the first VM extension whose type starts with "AzureDiskEncryption" and classifies
        /// it with the overload below. A VM with no extensions list, or no such extension, yields
        /// false.
        /// </summary>
        public bool IsKeyVaultEncryptionWithoutAAD(SVMInfoLib vmInfo)
        {
            try
            {
                if (vmInfo.extensions != null)
                {
                    return IsKeyVaultEncryptionWithoutAAD(vmInfo.extensions.FirstOrDefault(extension => extension.Properties?.Type?.StartsWith("AzureDiskEncryption") == true));
                }
            }
            catch (Exception ex)
            {
                AzureLogger.Error("IsKeyVaultEncryptionWithoutAAD", "Exception - [{0}]", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Decides from the extension type and its handler version. Linux extensions with a version
        /// starting "0" give false, and any other Linux version gives true. Other disk-encryption
        /// extensions with a version starting "1" give false, and any other version gives true. For
        /// example, Linux "1.1" gives true, Windows "1.1" gives false and Windows "2.2" gives true.
        /// A null TypeHandlerVersion throws inside the try and ends in false.
        /// </summary>
        public bool IsKeyVaultEncryptionWithoutAAD(VirtualMachineExtension extension)
        {
            try
            {
                if (extension != null)
                {
                    // The Linux test must come first, because "AzureDiskEncryptionForLinux" also
                    // contains "AzureDiskEncryption" and would otherwise fall into the other
                    // branch with the other version rule.
                    if (extension.Properties?.Type?.Contains("AzureDiskEncryptionForLinux") == true)
                    {
                        if (extension.Properties.TypeHandlerVersion.Trim().StartsWith("0"))
                        {
                            return false;   // not an encrypted VM
                        }

                        return true;    // indicate this is the extension installed for Key vault encryption without AAD
                    }
                    else if ( extension.Properties?.Type?.Contains("AzureDiskEncryption") == true)
                    {
                        if (extension.Properties.TypeHandlerVersion.Trim().StartsWith("1"))
                        {
                            return false;   // not an encrypted VM
                        }

                        return true;    // indicate this is the extension installed for Key vault encryption without AAD
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.Error("IsKeyVaultEncryptionWithoutAAD", "Exception - [{0}]", ex.ToString());

            }
            return false;
        }

        /// <summary>
        /// Returns the snapshots whose "_PELVEVEL_GXMD_SNAP_" tag equals the given GUID, compared
        /// case-insensitively. Returns null when the listing fails or throws, and an empty list
        /// when no snapshots exist. An empty GUID skips filtering, so every listed snapshot is
        /// returned.
        /// </summary>
        public List<SDiskInfoLib> GetSnapshotListForGuid(string snapshotGuid)
        {
            if (m_UseResourceGraphClient)
            {
                AzureLogger.debugLow("Using resource graph to fetch snapshots with GUID [{0}]...", snapshotGuid);
                return GetSnapshotListForGuid_V2(snapshotGuid);
            }

            try
            {
                List<AzureCommon.Compute.Snapshots.Snapshot> snapList = GetAllManagedSnapshots("");
                if(snapList == null)
                {
                    return null;
                }

                List<SDiskInfoLib> infoList = new List<SDiskInfoLib>();

                if (snapList.Count == 0)
                {
                    return infoList;
                }

                if (!string.IsNullOrEmpty(snapshotGuid))
                {
                    string strSnapshotKey = "_PELVEVEL_GXMD_SNAP_";
                    // A snapshot qualifies only when it has tags, holds the marker key, and the
                    // tag value matches the GUID ignoring case, so "ABC" matches "abc".
                    snapList = snapList.Where(s =>
                        s.Tags != null &&
                        s.Tags.ContainsKey(strSnapshotKey) &&
                        string.Compare(s.Tags[strSnapshotKey], snapshotGuid, true) == 0).ToList();
                }

                foreach (AzureCommon.Compute.Snapshots.Snapshot snap in snapList)
                {
                    AzureLogger.debugLow("Adding Snapshot [{0}] matching to snapshot Guid [{1}]", snap.Name, snapshotGuid);
                    // Each matching snapshot is converted into an SDiskInfoLib, the form the
                    // graph-based overload returns as well.
                    SDiskInfoLib info = new SDiskInfoLib(snap);
                    infoList.Add(info);
                }
                return infoList;
            }
            catch (Exception ex)
            {
                AzureLogger.error("GetSnapshotListForGuid: Exception {0}", ex.ToString());
                m_lastErrorString = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Fetches snapshots carrying the tag for the requested kind, then keeps those whose tag
        /// value equals the GUID ignoring case. Unlike the non-graph version, an empty GUID returns
        /// an empty list, and an exception also returns an empty list, leaving only
        /// m_lastErrorString to tell a failure apart from "no matches".
        /// </summary>
        public List<SDiskInfoLib> GetSnapshotListForGuid_V2(string snapshotGuid, bool isSnapBackup = true)
        {
            const string funcname = "GetSnapshotListForGuid_V2";
            var infoList = new List<SDiskInfoLib>();

            if(string.IsNullOrEmpty(snapshotGuid))
            {
                return infoList;
            }

            try
            {
                if (!isSnapBackup)
                {
                    // This is a Streaming Protection job, so only return snapshots with tag _GXMD_
                    var streamingSnapshots = GetResourceGraphClient().Snapshots.ListByTag("_GXMD_", null);
                    if (streamingSnapshots?.Count > 0)
                    {
                        infoList.AddRange(streamingSnapshots);
                    }
                }
                else
                {
                    // This is a snapshot backup, so only return snapshots with tag _PELVEVEL_GXMD_SNAP_
                    var snapBackupSnapshots = GetResourceGraphClient().Snapshots.ListByTag("_PELVEVEL_GXMD_SNAP_", null);
                    if (snapBackupSnapshots?.Count > 0)
                    {
                        infoList.AddRange(snapBackupSnapshots);
                    }
                }

                var filteredInfoList = new List<SDiskInfoLib>();

                foreach (var snapshotInfo in infoList)
                {
                    // A snapshot is added at most once: the break after a match stops scanning its
                    // remaining tags, so duplicate tags with the same value cannot add it twice.
                    foreach (STagInfoLib tagInfo in snapshotInfo.diskTagList)
                    {
                        // If this is not a snapshot backup, then this is a streaming protection, so the tag should be _GXMD_
                        if (!isSnapBackup && string.Compare(tagInfo.strTagName, "_GXMD_", ignoreCase: true) == 0)
                        {
                            // Match the tag value with the passed in value - it should be a guid
                            if (string.Compare(tagInfo.strTagValue, snapshotGuid, ignoreCase: true) == 0)
                            {
                                AzureLogger.debugLow(funcname, "Adding Snapshot [{0}] matching to snapshot Guid [{1}]", snapshotInfo.strName, snapshotGuid);

                                filteredInfoList.Add(snapshotInfo);
                                break;
                            }
                        }
                        // This is a snapshot backup, the tag should be _PELVEVEL_GXMD_SNAP_
                        else if(isSnapBackup && string.Compare(tagInfo.strTagName, "_PELVEVEL_GXMD_SNAP_", ignoreCase: true) == 0)
                        {
                            if (string.Compare(tagInfo.strTagValue, snapshotGuid, ignoreCase: true) == 0)
                            {
                                AzureLogger.debugLow(funcname, "Adding Snapshot [{0}] matching to snapshot Guid [{1}]", snapshotInfo.strName, snapshotGuid);

                                filteredInfoList.Add(snapshotInfo);
                                break;
                            }
                        }
                    }
                }

                return filteredInfoList;
            }
            catch (Exception ex)
            {
                AzureLogger.error(funcname, "Exception - [{0}]", ex.ToString());
                m_lastErrorString = ex.Message;
                // The partly filled list is cleared so that callers never receive an unfiltered
                // set after an exception.
                infoList.Clear();
                return infoList;
            }
        }

        /// <summary>
        /// Creates the supplied extension on the VM through the REST helper, using the extension's
        /// own name and create body; the call's out result is discarded. On failure, the message
        /// includes LastErrorString as it stands after the failed call.
        /// </summary>
        public bool InstallAzureDiskEncryptionExtension(string strResourceGroup, string parentVMName, VirtualMachineExtension extension)
        {
            try
            {
                if (!VMOps.VMExtRESTOps.CreateVirtualMachineExtension(strResourceGroup, parentVMName, extension.Name, extension.GetCreateBody(), null, out _))
                {
                    m_lastErrorString = string.Format("Failed to install extension [{0}] on VM [{1}].  Error [{2}]", extension.Name, parentVMName, LastErrorString);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }

                AzureLogger.debug("Installed the extension [{0}] successfully on VM [{1}]", extension.Name, parentVMName);
                return true;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("InstallAzureDiskEncryptionExtension Exception - [{0}]", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Parses the serialized VM configuration and delegates. A parse failure is logged and
        /// treated as a same-subscription restore by returning false.
        /// </summary>
        public bool IsCrossSubscriptionRestore(string vmConfig)
        {
            try
            {
                AzureVMConfiguration azureVMConfig = AzureVMConfiguration.FromJSON(vmConfig);
                return IsCrossSubscriptionRestore(azureVMConfig);
            }
            catch (Exception ex)
            {
                AzureLogger.error("IsCrossSubscriptionRestore Exception [{0}]", ex.ToString());
            }

            AzureLogger.error("Cross subscription check failed! Assuming this restore is to the same subscription as source...");
            return false;
        }

        /// <summary>
        /// Compares the subscription parsed from the source VM's resource ID with the connection's
        /// subscription, ignoring case; any difference means a cross-subscription restore. A
        /// configuration without a VM ID returns false.
        /// </summary>
        public bool IsCrossSubscriptionRestore(AzureVMConfiguration vmConfig)
        {
            try
            {
                if (!string.IsNullOrEmpty(vmConfig?.VirtualMachine?.Id ?? ""))
                {
                    string src_subscriptionId = AzureResourceManagement.parseResourceID(vmConfig.VirtualMachine.Id)?.subscription;

                    if (string.Compare(m_connection.GetSubscriptionId(), src_subscriptionId, ignoreCase: true) == 0)
                    {
                        // the source and the destinations subscription IDs are the same - not a cross subscription restore
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("IsCrossSubscriptionRestore Exception [{0}]", ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Runs a script in the VM through the runCommand REST operation and waits for the
        /// long-running operation to finish. The resource group is resolved from the VM GUID when
        /// not supplied. Returns true only if the request is accepted, the asynchronous operation
        /// can be followed to completion, and it reports success.
        /// </summary>
        public bool RunScriptInGuest(string resourceGroupName, string vmName, string vmGuid, string script, string parameters)
        {
            // Since this script is valid for Linux as well as Windows VM check the PowerState and then execute the script
            // based on OS type  commandId": "RunPowerShellScript"
            try
            {
                string strResourceGroup = resourceGroupName;

                if (string.IsNullOrEmpty(strResourceGroup))
                {
                    // The GUID lookup is used only to find the hosting resource group. The VM is
                    // then looked up again by name in that group.
                    var vmInfo = GetVMInfoForVMByID(vmGuid, 0, 0, out var lastError);
                    if (vmInfo == null || string.IsNullOrEmpty(vmInfo.strName))
                    {
                        string errmsg = string.Format("Could not find VM [{0}][{1}]", vmName, vmGuid);
                        AzureLogger.error(errmsg);
                        m_lastErrorString = errmsg;
                        return false;
                    }

                    strResourceGroup = vmInfo.strHostedService;
                }

                // m_lastErrorCode receives the lookup's error code, so the message below can tell
                // "not found" apart from other lookup errors.
                var vmInfo2 = GetVMInfoForVM(strResourceGroup, vmName, 0, 0, out m_lastErrorCode);
                if (string.IsNullOrEmpty(vmInfo2?.strName))
                {
                    string errmsg = null;
                    if (m_lastErrorCode == WrapperErrorCode.ERR_RESOURCE_NOT_FOUND)
                    {
                        errmsg = string.Format("Could not find VM [{0}][{1}] in resourceGroup [{2}]", vmName, vmGuid, strResourceGroup);
                    }
                    else
                    {
                        errmsg = string.Format("Error getting info for VM [{0}][{1}] in resourceGroup [{2}]", vmName, vmGuid, strResourceGroup);
                    }
                    AzureLogger.error(errmsg);
                    m_lastErrorString = errmsg;
                    return false;
                }

                string endpoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, m_connection.GetEndPointRegion(), EAzureDeploymentModel.ARM);

                string strUrl = string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/virtualMachines/{3}/runCommand?api-version={4}",
                     endpoint,
                     m_connection.GetSubscriptionId(),
                     strResourceGroup,
                     vmName,
                     REST_API_VERSION_2019);

                AzureLogger.debug("REST API URL : [{0}]", strUrl);

                string strResult = "";
                string strScriptArgs = "";
                string strJsonText = "";
                Dictionary<string, string> rhdr = null;
                bool isAynchronous = true;
                bool isAutoResponse = true;
                string strHeaderValue = "";
                string commandId;

                // The comparison is exact and case-sensitive, so any guest OS name other than
                // "Windows", including an empty name, gets the shell command.
                if (string.Compare(vmInfo2.strGuestOSName, "Windows") == 0)
                {
                    commandId = "RunPowerShellScript";
                }
                else
                {
                    commandId = "RunShellScript";
                }

                if (!string.IsNullOrEmpty(parameters))
                {
                    // Splits parameters on spaces but keeps double-quoted runs whole, quotes
                    // included. For example, -Name "a b" -Count 3 yields -Name, "a b", -Count and
                    // 3.
                    List<string> paramList = Regex.Matches(parameters, @"[\""].+?[\""]|[^ ]+").Cast<Match>().Select(m => m.Value).ToList();
                    int count = paramList.Count;

                    /// if there are N arguments, then there will be 2N strings
                    if (count % 2 != 0)
                    {
                        m_lastErrorString = "Failed to execute script in VM, some of the arguments passed are not in correct name and value pair.";
                        AzureLogger.error(m_lastErrorString);
                        return false;
                    }

                    List<RunCommandInputParameter> listCommandParam = new List<RunCommandInputParameter>();

                    // Tokens are paired in order as name then value, with leading dashes stripped
                    // from names. Tracing the example gives Name = "a b" with its quotes kept, and
                    // Count = 3.
                    for (int i = 0; i < count; i = i + 2)
                    {
                        RunCommandInputParameter commandParam = new RunCommandInputParameter();
                        commandParam.Name = (paramList[i]).TrimStart('-');
                        commandParam.Value = paramList[i + 1];
                        listCommandParam.Add(commandParam);
                    }

                    string listParameters = JsonConvert.SerializeObject(listCommandParam);

                    // The script text is placed as the single element of the script array, and the
                    // serialized parameter list is embedded as a JSON array.
                    strScriptArgs = "\"commandId\": \"{2}\", \"parameters\": {1},\"script\": [{0}]";

                    strJsonText = "{" + string.Format(strScriptArgs, JsonConvert.ToString(script), listParameters, commandId) + "}";
                }
                else
                {
                    strScriptArgs = "\"commandId\": \"{1}\", \"script\": [{0}]";
                    strJsonText = "{" + string.Format(strScriptArgs, JsonConvert.ToString(script), commandId) + "}";
                }

                HttpStatusCode status_code = HttpStatusCode.OK;
                // This call returns the operation-tracking header in strHeaderValue, which the
                // wait below polls. The request runs as asynchronous and long-running.
                if (!InvokeRESTAPI_V2(strUrl, "POST", strJsonText, rhdr, ref strResult, ref strHeaderValue, ref status_code, isAynchronous, isAutoResponse))
                {
                    m_lastErrorString = string.Format("Failed to run script on VM {0} using REST API", vmName);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }


                bool status = false;
                // A false return means the operation could not be followed; status then reports
                // whether the finished operation itself succeeded, which is checked separately
                // below.
                if (!WaitForAsyncOperation(strHeaderValue, ref status, ref strResult, true))
                {
                    m_lastErrorString = string.Format("The Azure Async operation with URL [{0}] failed.", strHeaderValue);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }

                if (!status)
                {
                    m_lastErrorString = string.Format("Failed to run api [{0}]", strResult);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }


                return true;
            }
            catch (Exception ex)
            {
                m_lastErrorString = $"Exception [{ex.Message}]";
                AzureLogger.error(m_lastErrorString);
            }
            return false;
        }

        /// <summary>
        /// Finds the snapshot of one source disk within a snapshot set. Canonical set IDs are
        /// resolved directly; any other set ID is treated as a snapshot GUID and searched in the
        /// source disk's resource group. On a canonical miss the out value stays null, whereas a
        /// non-canonical miss leaves an empty SDiskInfoLib.
        /// </summary>
        public bool GetDiskSnapshotBySourceId
        (
            string strSourceDiskID,
            string snapshotSetId,
            out SDiskInfoLib snapshotInfo
        )
        {
            snapshotInfo = null;

            // Find the snapshot in snapshotSetId
            if (CanonicalSnapshotSet.IsCanonicalSnapshotSetId(snapshotSetId))
            {
                AzureLogger.Debug("GetDiskSnapshotBySourceId", "Snapshot set id is a canonical snapshot set");
                var snapshot = GetSnapshotBySourceDiskIdFromCanonicalSnapshotSetId(strSourceDiskID, snapshotSetId);

                if (snapshot != null)
                {
                    snapshotInfo = new SDiskInfoLib(snapshot);
                    return true;
                }
                return false;
            }


            // Get all snapshots in the resource group matching snapshot_guid
            // Filter the DiskList by the source disk id
            string snap_guid = snapshotSetId;
            string strDestSnap_name = "";
            snapshotInfo = new SDiskInfoLib();

            SDiskInfoLib sourceDisk = new SDiskInfoLib();
            // The source disk's name and resource group are taken from its resource ID, so the ID
            // must parse into a resource name and group.
            SResourceInfoLib resInfo = AzureResourceManagement.parseResourceID(strSourceDiskID);
            sourceDisk.strName = resInfo.resourcename;
            sourceDisk.strManagedDiskID = strSourceDiskID;
            List<SDiskInfoLib> diskList = GetManagedDiskSnapshots(sourceDisk, snap_guid, bSnapBackup: true, resInfo.resourceGroup, bValidateSnapshotGUID: true);
            if (diskList != null && diskList.Count > 0)
            {
                // Only the first match is returned; any further snapshots matching the same GUID
                // are ignored.
                snapshotInfo = diskList.First<SDiskInfoLib>();
                snapshotInfo.strResourceGroup = resInfo.resourceGroup;    // the returned snapshot will be in the same resource Group, since we are copying within the same ResourceGroup
                AzureLogger.debug("Found Snapshot [{0}] with snapshot GUID [{1}] in Resource Group [{2}]", strDestSnap_name, snap_guid, resInfo.resourceGroup);
            }
            else
            {
                m_lastErrorString = string.Format("No snapshots for disk [{0}] with snapshot GUID [{1}] in Resource Group [{2}]", resInfo.resourcename, snap_guid, resInfo.resourceGroup);
                AzureLogger.error(m_lastErrorString);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks whether premium LRS disks of the given size can be placed in all of the requested
        /// zones in a location. An empty location or a size below 1 GiB gives false, and an empty
        /// zone list gives true without any query. The zone list itself is enumerated before the
        /// try block, so it must be non-null.
        /// </summary>
        public bool IsPremiumStorageSupportedZones(string location, long diskSizeInGB, List<string> zones)
        {
            if (string.IsNullOrEmpty(location) ||
                diskSizeInGB < 1L)
            {
                return false;
            }

            if (!zones.Any())
            {
                // we have individual disks only, not zonal disks, no need to validate any more
                return true;
            }

            // Ref - https://docs.microsoft.com/en-us/azure/virtual-machines/windows/disks-redundancy#premium-ssds-in-availability-zones
            // Premium LRS disks in Zone are valid for disk sizes up to 400GiB
            // Call Resource SKU API, and get Premium_LRS named Sku to see against which zone it is restricted
            // Ref - https://docs.microsoft.com/en-us/rest/api/compute/resourceskus/list

            try
            {
                string apiVersion = "2019-04-01";
                string strUrlPost = "";

                if (!string.IsNullOrEmpty(location))
                {
                    // The location is lower-cased with spaces removed before filtering, so "East
                    // US" becomes "eastus". The filter is URL-encoded and appended to the
                    // api-version value, since the helper puts that value after "api-version=".
                    string filterClause = WebUtility.UrlEncode(string.Format("location eq '{0}'", location.Replace(" ", "").ToLower()));
                    apiVersion += string.Format("&$filter={0}", filterClause);
                }

                string strUrl = "providers/Microsoft.Compute/skus";
                string strResult = "";

                AzureLogger.DebugLow("IsPremiumStorageSupportedZones", "Calling REST API {0}?api-version={1}", strUrl, apiVersion);
                if (!InvokeRESTAPI(strUrl, apiVersion, ref strResult))
                {
                    AzureLogger.Error("IsPremiumStorageSupportedZones", "REST API returned an error");
                    return false;
                }

                if (!string.IsNullOrEmpty(strResult))
                {
                    // Keeps only disk SKUs named Premium_LRS. A response without a "value" array
                    // throws and ends in false.
                    List<JToken> premiumSkus = JObject.Parse(strResult)["value"].Where(sku => ((string)sku["resourceType"]) == "disks" && ((string)sku["name"]) == "Premium_LRS").ToList();

                    // sort premiumSkus based on asc order of size
                    premiumSkus.Sort((oneSku, anotherSku) =>
                    {
                        // The comparer subtracts the first SKU's tier number from the second's.
                        // For P30 against P10 it returns 10 - 30 = -20, so P30 sorts first and the
                        // list runs from the largest tier to the smallest.
                        long aSizeFirst = Int64.Parse(((string)oneSku["size"]).TrimStart('P'));
                        return (int)(Int64.Parse(((string)anotherSku["size"]).TrimStart('P')) - aSizeFirst);
                    });

                    JToken suitableSku = null;
                    // Walking from the largest tier down, suitableSku keeps moving to smaller
                    // tiers while their MaxSizeGiB still holds the disk, and stops at the first
                    // that does not. For example, with P30 at 1024, P20 at 512 and P10 at 128, a
                    // 200 GiB disk ends on P20. SKUs without MaxSizeGiB are skipped without
                    // stopping the walk.
                    foreach (var sku in premiumSkus)
                    {
                        var capabilities = (JArray)sku["capabilities"];
                        var capabilityoWithMaxSize = capabilities?.ToList()?.Find(c => (string)c["name"] == "MaxSizeGiB");
                        if (capabilityoWithMaxSize != null)
                        {
                            if (Int32.Parse((string)capabilityoWithMaxSize["value"] ?? "0") < diskSizeInGB)
                            {
                                break;
                            }

                            suitableSku = sku;
                        }
                    }

                    // Only the zones of the chosen SKU's first locationInfo entry are used. No
                    // suitable SKU, or an empty zone list, falls through to false.
                    if (suitableSku?.SelectToken("locationInfo[0].zones") is JArray availabilityZones && availabilityZones.Any())
                    {
                        // check if the disk zone exist in availabilityZones
                        // If all the zone count is not same, then atleast one disk is in a different zone comapared to others
                        return !zones.Except(availabilityZones.ToList().Select(z => z.ToString())).ToList().Any(); ;
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.error("IsPremiumStorageSupportedZones Exception- {0}", ex.ToString());
            }
            return false;
        }

    }
}
