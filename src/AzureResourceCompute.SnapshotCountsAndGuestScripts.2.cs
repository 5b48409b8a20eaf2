using Microsoft.Azure;
using Microsoft.Azure.Management.Resources;
using Microsoft.Azure.Management.Resources.Models;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure.Management.Network;
using CVVSWrapperLib;
using Microsoft.Azure.Management.Network.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Microsoft.WindowsAzure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AzureSDKWrapper.AzureCommon;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Http;

namespace AzureSDKWrapper
{
    /// <summary>
    /// This class is used to manage all Azure resource APIs like VM/disk snapshots etc
    /// </summary>
    internal partial class AzureResourceCompute : AzureResourceBase, IAzureCompute
    {
        /// <summary>
        /// This method returns the streaming snapshots of a particular VM
        /// </summary>
        public bool GetManagedVMStreamingSnapshotCount(SVMInfoLib vmInfo, out int snapCount)
        {
            // The count is reset first so that every return path, including failure, leaves a
            // defined value of zero unless matching snapshots are found.
            snapCount = 0;
            if (!vmInfo.bManagedVM)
            {
                // Unmanaged VMs have no managed snapshots to count, so false here means the VM
                // type is not supported, not that the lookup threw.
                return false;
            }
            try
            {
                // Only the OS disk is used: the count is of snapshots taken from that one disk, so
                // data-disk snapshots are never included.
                SDiskInfoLib osDisk = vmInfo.diskList.Find(x => x.isOSDisk == true);
                if (osDisk != null)
                {
                    // Snapshots are kept when their name contains the streaming marker "_GXMD_"
                    // but not the longer "_PELVEVEL_GXMD_SNAP_" marker, which would otherwise also
                    // match "_GXMD_". Example: "vm1_GXMD_1" is kept and "vm1_PELVEVEL_GXMD_SNAP_1"
                    // is dropped.
                    var allSnapshots = GetAllManagedSnapshots(vmInfo.strHostedService)?.
                                                  Where(x => x.Name.Contains("_GXMD_") && !x.Name.Contains("_PELVEVEL_GXMD_SNAP_"))?.ToList();
                    if (allSnapshots != null)
                    {
                        // filter out non-streaming snapshots also
                        var vmAssociatedStreamingSnapshots = allSnapshots?.FindAll(x => x.CreationData?.SourceResourceId == osDisk.strManagedDiskID);
                        // A snapshot counts only when its source resource ID equals the OS disk's
                        // managed ID exactly, so snapshots of other VMs in the same resource group
                        // are excluded.
                        snapCount = vmAssociatedStreamingSnapshots?.Count ?? 0;
                    }

                }

                // True is returned with a count of zero both when there is no OS disk and when the
                // snapshot listing came back null, so callers cannot tell those cases from "no
                // snapshots".
                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.error("GetManagedVMStreamingSnapshotCount: Exception {0}", ex.ToString());
                m_lastErrorString = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// This method marks the source blob as encrypted by adding metadata to the blob.
        /// 
        /// Currently we are assuming this would be called only for encrypted disks. Since we don't have a mechanism to identify it using API.
        /// If this is called for a non encrypted blob, then -
        ///  1. If ADE is installed on the VM then, attach won't work on any other disks apart from frompoint, since we added extensionSettingsVersion as 1.0 in the metadata.
        ///  2. If ADE is not installed, it seems to work fine.
        /// </summary>
        public bool PrepareEncryptedSourceBlob(SDiskInfoLib sourceBlob, SEncryptionSettings encryptionDetails)
        {
            // Noting to do if encryption is not enabled
            if ((encryptionDetails == null) || (!encryptionDetails.bEnabled))
            {
                // With no settings or encryption disabled the blob is left untouched and the call
                // counts as a success.
                return true;
            }

            try
            {
                // Build the structure of the payload
                JObject payLoad = new JObject();

                // The finished payload has the form
                // {"encryptionEnabled":true,"encryptionSettings":[{...}]}, with one settings
                // object that the key blocks below fill in.
                payLoad["encryptionEnabled"] = true;
                payLoad["encryptionSettings"] = new JArray() { new JObject() };
                // This holds a reference to the object inside the array, so keys added to it later
                // appear in payLoad without reassigning the array.
                JObject encryptionSettings = (payLoad["encryptionSettings"][0] as JObject);

                // Disk encryption details
                if ((encryptionDetails.diskEncryptionKey != null) &&
                    (!string.IsNullOrEmpty(encryptionDetails.diskEncryptionKey.strVaultId)) &&
                    (!string.IsNullOrEmpty(encryptionDetails.diskEncryptionKey.strId)))
                {
                    // The disk key is written only when both its vault ID and its secret URL are
                    // non-empty; otherwise the settings object stays without a diskEncryptionKey
                    // entry.
                    JObject diskEncryptionKey = new JObject()
                    {
                        ["sourceVault"] = new JObject()
                        {
                            ["id"] = encryptionDetails.diskEncryptionKey.strVaultId
                        },
                        ["secretUrl"] = encryptionDetails.diskEncryptionKey.strId
                    };
                    encryptionSettings["diskEncryptionKey"] = diskEncryptionKey;
                }

                // Key encryption details
                if ((encryptionDetails.keyEncryptionKey != null) &&
                    (!string.IsNullOrEmpty(encryptionDetails.keyEncryptionKey.strVaultId)) &&
                    (!string.IsNullOrEmpty(encryptionDetails.keyEncryptionKey.strId)))
                {
                    // The key-encryption key uses "keyUrl" where the disk key uses "secretUrl". It
                    // is also added only when both its values are non-empty, so the payload can
                    // carry either key, both, or neither.
                    JObject keyEncryptionKey = new JObject()
                    {
                        ["sourceVault"] = new JObject()
                        {
                            ["id"] = encryptionDetails.keyEncryptionKey.strVaultId
                        },
                        ["keyUrl"] = encryptionDetails.keyEncryptionKey.strId
                    };
                    encryptionSettings["keyEncryptionKey"] = keyEncryptionKey;
                }

                // Serialize into a string
                string strMetaData = JsonConvert.SerializeObject(payLoad);

                // Need to attach metadata to the blob used as disk source
                CloudPageBlob cpBlob = m_storage.GetCloudPageBlob(sourceBlob.strStorageAccount,
                                                                  sourceBlob.strContainer,
                                                                  sourceBlob.strName);
                // Check for NULL
                if (cpBlob == null)
                {
                    // A null blob reference is reported in the log only; m_lastErrorString is not
                    // updated on this path.
                    AzureLogger.error("PrepareEncryptedSourceBlob: Failed to get reference of source VHD [{0}]", sourceBlob.strName);
                    return false;
                }

                // Existing properties and metadata are loaded first. SetMetadata writes the whole
                // Metadata collection, so without this step any metadata already on the blob would
                // be replaced by the single new entry.
                cpBlob.FetchAttributes();

                // Add new metadata
                cpBlob.Metadata["DiskEncryptionSettings"] = strMetaData;
                // The serialized JSON is stored under the "DiskEncryptionSettings" key,
                // overwriting any earlier value under that key, and is sent to the storage service
                // in this call.
                cpBlob.SetMetadata();
                AzureLogger.debugLow("Successfully updated blob [{0}] with the encryption details..", sourceBlob.strName);

                return true;
            }
            catch (Exception ex)
            {
                AzureLogger.error("PrepareEncryptedSourceBlob: Exception - [{0}]", ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// This method checks whether an encrypted VM is of type KeyVault encryption, but without AAD info.
        ///  VM will be KeyVault encrypted. It won't be AAD encrypted. SinceBEK/KEK will not be available
        /// in such a customer VM, we cannot restore a disk completely. We need to do a kirn restore to
        /// restore the entire VM
        /// </summary>
        public bool IsKeyVaultEncryptionWithoutAAD(SVMInfoLib vmInfo)
        {
            // Returns on the first extension whose name matches either encryption extension. It
            // returns false when no such extension is installed or when any exception occurs, for
            // example a missing version string.
            try
            {
                // Check if encryption extension is installed OR not
                if (vmInfo.extensions != null)
                {
                    foreach (SExtensionInfoLib extension in vmInfo.extensions)
                    {
                        // The Linux check must run first because "AzureDiskEncryptionForLinux"
                        // also contains "AzureDiskEncryption" and would otherwise fall into the
                        // Windows branch with the wrong version rule.
                        if (extension.name.Contains("AzureDiskEncryptionForLinux"))
                        {
                            // For Linux a handler version beginning with "0" gives false and any
                            // other version gives true. Example: " 0.1 " trims to "0.1" and gives
                            // false, while "1.1" gives true.
                            if (extension.typeHandlerVersion.Trim().StartsWith("0"))
                            {
                                return false;
                            }
                            else
                            {
                                return true;
                            }
                        }

                        if (extension.name.Contains("AzureDiskEncryption"))
                        {
                            // For the Windows extension the rule differs: a version beginning with
                            // "1" gives false and any other gives true. Example: "1.1" gives
                            // false, while "2.2" gives true.
                            if (extension.typeHandlerVersion.Trim().StartsWith("1"))
                            {
                                return false;
                            }
                            else
                            {
                                return true;
                            }
                        }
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
        /// This method to get the list of Disk snapshot with supplied snapshotGUID
        /// </summary>
        public List<SDiskInfoLib> GetSnapshotListForGuid(string snapshotGuid)
        {
            try
            {
                // A null listing is passed back as null so callers can tell a failed query from an
                // empty result, which returns an empty list just below.
                var allSnapshots = GetAllManagedSnapshots("");
                if (allSnapshots == null)
                    return null;

                List<SDiskInfoLib> snapshotList = new List<SDiskInfoLib>();

                if (allSnapshots.Count == 0)
                {
                    return snapshotList;
                }
                //filter out the snapshot with snapshotGuid
                if (!String.IsNullOrEmpty(snapshotGuid))
                {
                    // The GUID is read from the snapshot's tag of this name and compared without
                    // regard to case. Snapshots without tags or without this tag are dropped. When
                    // snapshotGuid is null or empty no filter is applied, and every snapshot from
                    // the listing is returned.
                    string strSnapshotKey = "_PELVEVEL_GXMD_SNAP_";
                    allSnapshots = allSnapshots.Where(s => s.Tags != null && s.Tags.ContainsKey(strSnapshotKey) && string.Compare(s.Tags[strSnapshotKey], snapshotGuid, true) == 0).ToList();
                }

                // Iterate through each snapshot, create a snapshot info
                foreach (Snapshot snapshot in allSnapshots)
                {
                    // Each snapshot becomes an SDiskInfoLib marked as managed. Its name, resource
                    // ID and SKU name are copied, and its resource group and size are left unset.
                    AzureLogger.debugLow("Adding Snapshot [{0}] matching to snapshot Guid [{1}]", snapshot.Name, snapshotGuid);
                    // Create SDiskInfoLib
                    SDiskInfoLib diskInfo = new SDiskInfoLib();
                    diskInfo.isManagedDisk = true;
                    diskInfo.strName = snapshot.Name;
                    // Set Id
                    diskInfo.strManagedDiskID = snapshot.Id;
                    // Set storage account type
                    diskInfo.strStorageAccountType = snapshot.Sku.Name.ToString();
                    //Type of snapshot
                    if (snapshot.Tags != null && snapshot.Tags.ContainsKey("Type") && string.Compare(snapshot.Tags["Type"], "IncrementalSnapshot", true) == 0)
                    {
                        // A snapshot is flagged incremental only when its "Type" tag equals
                        // "IncrementalSnapshot", ignoring case; every other snapshot keeps the
                        // default value of isIncrementalSnapshot.
                        diskInfo.isIncrementalSnapshot = true;
                    }

                    snapshotList.Add(diskInfo);
                }

                return snapshotList;
            }
            catch (Exception ex)
            {
                // Failures return null, the same result as a failed listing, with the exception
                // message left in m_lastErrorString.
                AzureLogger.error("GetSourceUriForManagedDisk: Exception {0}", ex.ToString());
                m_lastErrorString = ex.Message;
            }

            return null;
        }

        /// <summary>
        /// This method installs ADE/ADE for linux based on OS type in VM
        /// </summary>
        public bool InstallAzureDiskEncryptionExtension(string strResourceGroup, 
                                                        VirtualMachine vm, 
                                                        SExtensionInfoLib extension)
        {
            // Sequence: build the extension body, PUT it to the VM's extension resource, then poll
            // the returned async-operation location until Azure reports a final result. Success
            // needs both the PUT and the final operation state to succeed.
            try
            {
                // Generate the payload
                JObject payload = GenerateSettingsForADEExtension(vm, extension);
                // A missing or wrongly typed settings object makes payload generation throw rather
                // than return null; that case is handled by the catch below and also returns
                // false.
                if (payload == null)
                {
                    string strException= string.Format("Failed to generate request payload to install extension [{0}] on VM [{1}]", extension.name, vm.Name);
                    AzureLogger.error(strException);
                    m_lastErrorString = strException;
                    return false;
                }

                // Build the REST API to install ADE extension on this VM
                string strAPIEndPoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management, 
                                                                       m_connection.GetEndPointRegion(), 
                                                                       EAzureDeploymentModel.ARM);
                // The extension name from the caller is used as the resource name in the path.
                // Example: resource group "rg1", VM "vm1" and extension "AzureDiskEncryption" give
                // "resourceGroups/rg1/providers/Microsoft.Compute/virtualMachines/vm1/extensions/AzureDiskEncryption".
                string strExtensionUrl = string.Format("resourceGroups/{0}/providers/Microsoft.Compute/virtualMachines/{1}/extensions/{2}",
                                                         strResourceGroup, vm.Name,extension.name);
                // The endpoint is joined to "subscriptions" with no separator added, so the
                // endpoint string has to end with a slash for the URL to be well formed.
                string strAPI = string.Format("{0}subscriptions/{1}/{2}?api-version={3}", 
                                                strAPIEndPoint, 
                                                m_connection.GetSubscriptionId(), 
                                                strExtensionUrl,
                                                REST_API_VERSION_2019);
                string strPayLoad = JsonConvert.SerializeObject(payload);
                string strRetContent = "";
                string strLocation = "";
                bool bResponseIsContent = true;
                bool bIsNotRetryAttempted = true;
                // Marking the call asynchronous makes InvokeRESTAPI_V2 return the operation's
                // location URL in strLocation, which WaitForAsyncOperation below needs.
                bool bIsAsyncOperation = true;
                Dictionary<string, string> reRunAction = null;
                HttpStatusCode expectedStatus = HttpStatusCode.OK;
                AzureLogger.debug("Extension ContentString - [{0}]", strPayLoad);
                // Execute API here: HTTP Response will be validated in invokeRESTAPI
                if (!InvokeRESTAPI_V2(strAPI,
                                     "PUT",
                                     strPayLoad,
                                     reRunAction,
                                     out strRetContent,
                                     out strLocation,
                                     out expectedStatus,
                                     bResponseIsContent, bIsNotRetryAttempted, bIsAsyncOperation))
                {
                    string strException = string.Format("Failed to install extension [{0}] on VM [{1}]",extension.name,
                        vm.Name);
                    m_lastErrorString = strException;
                    return false;
                }

                // WAIT for Async operation
                bool bIsOperationSucceeded = false;
                // A false return here means the polling itself failed; a completed operation that
                // ended in failure is reported separately through bIsOperationSucceeded.
                if (!WaitForAsyncOperation(strLocation, out bIsOperationSucceeded, out strRetContent, bIsAsyncOperation))
                {
                    m_lastErrorString = string.Format("The Azure Async operation with URL [{0}] failed.", strLocation);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }

                if (!bIsOperationSucceeded)
                {
                    m_lastErrorString = string.Format("Failed to install extension [{0}] on VM [{1}]", extension.name,
                        vm.Name);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }

                AzureLogger.debug("Installed the extension [{0}] successfully on VM [{1}]", extension.name ,vm.Name);

                return true;
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("InstallAzureDiskEncryptionExtension Exception - {0}", ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Generate payload of ADE/ADE for linux based on OS type in VM
        /// version: will be coming from customer settings
        /// 
        /// sample payload created by following method
        /// {
        ///  "location": "koreacentral",
        ///  "properties" : {
        ///  "autoUpgradeMinorVersion":"true",
        ///  "forceUpdateTag":"1.1.3.65",
        ///  "publisher":"Microsoft.Azure.Security",
        ///  "type": "AzureDiskEncryptionForLinux",
        ///  "typeHandlerVersion":"0.1",
        ///  "settings": { }
        ///  }
        /// }
        /// </summary>
        public JObject GenerateSettingsForADEExtension(VirtualMachine vm, 
                                                               SExtensionInfoLib extension)
        {
            // The settings must be an SEncryptionExtensionSettings. Any other type, or null,
            // leaves adeSettings null, and building the settings object then throws
            // NullReferenceException instead of returning a payload.
            SEncryptionExtensionSettings adeSettings = extension.settings as SEncryptionExtensionSettings;
            // Build the request payload
            JObject updateVMPayload = new JObject()
            {
                ["location"] = vm.Location,
                ["properties"] = new JObject()
                {
                    ["autoUpgradeMinorVersion"] = extension.autoUpgradeMinorVersion,
                    ["forceUpdateTag"] = extension.forceUpdateTag,
                    ["publisher"] = extension.publisher,
                    ["type"] = extension.type,
                    ["typeHandlerVersion"] = extension.typeHandlerVersion,
                    ["settings"] = new JObject() {
                                                ["EncryptionOperation"]= adeSettings.operation,
                                                ["KeyVaultURL"]= adeSettings.keyVaultUrl,
                                                ["KeyVaultResourceId"]= adeSettings.keyVaultResourceId,
                                                ["KeyEncryptionAlgorithm"] = adeSettings.keyEncryptionAlgorithm,
                                                ["VolumeType"] = adeSettings.volumeType,
                                                ["KeyEncryptionKeyURL"]= adeSettings.kekUrl,
                                                ["KekVaultResourceId"] = adeSettings.kekVaultResourceId
                                            }
                }
            };

            // The location is copied from the VM because the extension resource is written in the
            // VM's region. Every settings field is copied as given, including null values, which
            // JObject stores as JSON nulls.
            return updateVMPayload;
        }

        /// <summary>
        /// This method gets the installed ADE extension from Azure VM and returns it as JSON.
        /// </summary>
        public bool GetAzureDiskEncryptionExtension(VirtualMachine vm,
                                                    string resourceGroup,
                                                    out string vmExtension)
        {
            // The output starts as an empty string, so a caller that ignores the return value
            // still gets a non-null string on failure.
            vmExtension = "";

            try
            {
                // Get VM Extension name based on OS type
                string extensionName = ((vm != null) && (vm.StorageProfile?.OsDisk?.OsType == OperatingSystemTypes.Linux)) ? 
                                            "AzureDiskEncryptionForLinux" : "AzureDiskEncryption";
                // Get the extension
                var extensionDetails = GetComputeClient().VirtualMachineExtensions.Get(resourceGroup,
                                                        vm.Name,
                                                        extensionName);
                                                       
                if (extensionDetails == null)
                {
                    AzureLogger.error("Failed to get ADE extension [{0}] details for vm [{1}]] in resource group [{2}]",
                                        extensionName, vm.Name, resourceGroup);
                    m_lastErrorString = string.Format("Failed to get ADE extension [{0}] details for vm [{1}]] in resource group [{2}]",
                                        extensionName, vm.Name, resourceGroup);
                    return false;
                }

                // Serialize the object and return
                vmExtension = JsonConvert.SerializeObject(extensionDetails);
                return true;
            }
            catch(Exception ex)
            {
                AzureLogger.error("GetAzureDiskEncryptionExtension: Exception [{0}]", ex.ToString());
                m_lastErrorString = ex.ToString();
            }

            return false;
        }

        /// <summary>
        /// This method tells if cross subscription restore is enabled OR not.
        /// </summary>
        /// <param name="vmConfig"></param>
        /// <returns></returns>
        public bool IsCrossSubscriptionRestore(string vmConfig)
        {
            string restoreSubKey = "";
            try
            {
                // The VM configuration must be JSON with a top-level "id" holding an ARM resource
                // ID. Invalid JSON or a missing or non-string id leads to false, which treats the
                // restore as same-subscription.
                JObject jConfig = JObject.Parse(vmConfig);
                if (jConfig != null)
                {
                    var jID = jConfig.SelectToken("id") as JValue;
                    if (jID != null)
                    {
                        restoreSubKey = AzureResourceManagement.parseResourceID((string)jID)?.subscription;
                        // The comparison is case-sensitive. Example: an id starting
                        // "/subscriptions/abc/..." with connection subscription "abc" gives false,
                        // while "ABC" would give true. A null subscription from the parser never
                        // equals a non-empty connection subscription, so it also gives true.
                        if (String.Compare(m_connection.GetSubscriptionId(), restoreSubKey) == 0)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                AzureLogger.error("IsCrossSubscriptionRestore Exception [{0}]",ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Runs a script inside the guest through the VM runCommand REST endpoint and waits for the
        /// async operation to finish. It returns true only when Azure reports the operation as
        /// succeeded, and false on any lookup, argument, REST or polling failure.
        /// </summary>
        public bool RunScriptInGuest(string resourceGroupName,string vmName,string vmGuid ,string script, string parameters)
        {
            try
            {
                string strResourceGroup = resourceGroupName;
                // When no resource group is given, the VM is first looked up by name and GUID only
                // to learn its resource group, stored in strHostedService.
                if (string.IsNullOrEmpty(strResourceGroup))
                {
                    // We'll need to find Resource Group Name, Which needs VM GUID
                    SVMInfoLib vmInfo = GetVMInfoForVMByID(vmName, vmGuid);
                    if ((vmInfo == null) || (string.IsNullOrEmpty(vmInfo.strName)))
                    {
                        string strException = string.Format("Could not find VM [{0}][{1}]", vmName, vmGuid);
                        AzureLogger.error(strException);
                        m_lastErrorString = strException;
                        return false;
                    }

                    strResourceGroup = vmInfo.strHostedService;
                }

                // A second lookup inside the resolved resource group is always made, because its
                // guest OS name decides which run command is used below.
                SVMInfoLib vmInfoForGuestOS = GetVMInfoForVM(vmName, strResourceGroup);
                if ((vmInfoForGuestOS == null) || (string.IsNullOrEmpty(vmInfoForGuestOS.strName)))
                {
                    string strException = string.Format("Could not find VM [{0}][{1}] in resourceGroup [{2}]", 
                        vmName, vmGuid, strResourceGroup);
                    AzureLogger.error(strException);
                    m_lastErrorString = strException;
                    return false;
                }

                //Create API Endpoint
                string strAPIEndPoint = AzureUtils.GetAzureEndpointURI(EAzureEndpointType.Management,
                                                                       m_connection.GetEndPointRegion(),
                                                                       EAzureDeploymentModel.ARM);
                
                // The call is a POST to the VM's runCommand action. As with other ARM URLs here,
                // the endpoint is joined to "subscriptions" without a separator.
                string strExtensionUrl = string.Format("{0}subscriptions/{1}/resourceGroups/{2}/providers/Microsoft.Compute/virtualMachines/{3}/runCommand?api-version={4}",
                                                        strAPIEndPoint, m_connection.GetSubscriptionId(),
                                                        strResourceGroup, vmName,
                                                        REST_API_VERSION_2019);
                AzureLogger.debug("REST API URL : [{0}]",strExtensionUrl);
                string strPayLoad = ""; 
                string strRetContent = "";
                Dictionary<string, string> reRunAction = null;
                bool bResponseIsContent = true;
                bool bIsNotRetryAttempted = true;
                string strLocation = "";

                string strRunShellCommand;
                // The match is exact and case-sensitive: only a guest OS name equal to "Windows"
                // selects RunPowerShellScript, and every other value, including null or "windows",
                // selects RunShellScript.
                if (string.Compare(vmInfoForGuestOS.strGuestOSName, "Windows") == 0)
                {
                    strRunShellCommand = "RunPowerShellScript";
                }
                else
                {
                    strRunShellCommand = "RunShellScript";
                }
                // Parse parameters
                //Value is given "is actual value" i.e. "hello world" would be value("hello world").
                //Ex: Invoke-Command -FilePath "C:/Hello.ps1"  -ArgumentList "hello world"
                // Parameter --------------------> Value

                if (!string.IsNullOrEmpty(parameters))
                {
                    // NOTE: Spec from scriptExecuteAction::GetPrePostScriptParamsForAppList 
                    // would always give Name-Value pair space separated strings."
                    List<string> paramList = Regex.Matches(parameters, @"[\""].+?[\""]|[^ ]+")
                        .Cast<Match>()
                        .Select(m => m.Value)
                        .ToList<string>();

                    // Number of parameters should be even, which are in "name-value" pair
                    int lstCount = paramList.Count;
                    // Tokens are taken as name/value pairs, so an odd count means a name without a
                    // value. Example: "-a 1 -b" gives three tokens and fails before any REST call
                    // is made.
                    if((lstCount % 2) != 0)
                    {
                        m_lastErrorString = "Failed to execute script in VM, some of the arguments passed are not in correct name and value pair.";
                        AzureLogger.error(m_lastErrorString);
                        return false;
                    }

                    // For provided parameters in list, create a paramInput
                    List<RunCommandInputParameter> lstParameterInput = new List<RunCommandInputParameter>();

                    // The loop steps by two: the even token is the name with leading dashes
                    // removed, and the next token is the value, kept as is with any quotes.
                    // Example: -Name "hello world" becomes Name with the value "hello world" in
                    // quotes.
                    for (int i = 0; i < lstCount; i = i + 2)
                    {
                        RunCommandInputParameter paramInput = new RunCommandInputParameter();
                        // for every even numbered element in list, create paramInput
                        paramInput.Name = paramList[i].TrimStart(new[] { '-' });
                        // Value has to be checked for default quotes "value"
                        paramInput.Value = paramList[i + 1];
                        lstParameterInput.Add(paramInput);
                    }

                    // The parameter list is serialized to a JSON array of name/value objects that
                    // is inserted as-is into the payload template.
                    string paramInputJson = JsonConvert.SerializeObject(lstParameterInput);
                    string script1 = @"{{
                                    'commandId': '{2}',
                                    'parameters' : {1},
                                    'script': [{0}]
                                    
                                }}";
                    // Doubled braces in the template give literal braces. JsonConvert.ToString
                    // makes the script a quoted, escaped JSON string, so 'script' becomes an array
                    // holding one string.
                    strPayLoad = string.Format(script1, JsonConvert.ToString(script), paramInputJson, strRunShellCommand);

                }
                else
                {
                    // Without parameters the body carries only the command ID and the one-element
                    // script array.
                    string strScript = @"{{
                                    'commandId': '{1}',
                                    'script': [{0}]
                                }}";
                    strPayLoad = string.Format(strScript, JsonConvert.ToString(script), strRunShellCommand);
                }

                // Execute API
                HttpStatusCode expectedStatus = HttpStatusCode.OK;
                if (!InvokeRESTAPI_V2(strExtensionUrl,
                                     "POST",
                                     strPayLoad,
                                     reRunAction,
                                     out strRetContent,
                                     out strLocation,
                                     out expectedStatus,
                                     bResponseIsContent, bIsNotRetryAttempted, true))
                {
                    m_lastErrorString = string.Format("Failed to run script on VM {0} using REST API", vmName);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }

                // WAIT for Async operation
                bool bIsOperationSucceeded = false;
                // runCommand is asynchronous, so the POST only starts the run. Polling the
                // location decides the result, and strRetContent is then replaced with the
                // operation's final content.
                if (!WaitForAsyncOperation(strLocation, out bIsOperationSucceeded, out strRetContent, true))
                {
                    m_lastErrorString = string.Format("The Azure Async operation with URL [{0}] failed.", strLocation);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }

                if (!bIsOperationSucceeded)
                {
                    // The final operation content is put into the error text so the caller can see
                    // what Azure returned for the failed run.
                    m_lastErrorString = string.Format("Failed to run api [{0}]", strRetContent);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, and m_lastErrorString keeps whatever
                // value it had before.
                AzureLogger.error("Exception [{0}]",ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Finds the snapshot of a managed disk that carries a given snapshot GUID. The disk's
        /// resource ID supplies both the disk name and the resource group that is searched.
        /// </summary>
        public bool GetDiskSnapshotWithGUID(string strSourceDiskID, string strSnapshotGUID, out SDiskInfoLib snapshotInfo)
        {
            // snapshotInfo always comes back non-null: an empty object on failure, or the matched
            // snapshot with its resource group filled in on success.
            snapshotInfo = new SDiskInfoLib();
            string strSnapshotName = "";
            SDiskInfoLib disk = new SDiskInfoLib();
            // The source disk ID has to be a parsable ARM resource ID, because its resource name
            // and resource group are read on the next lines without a null check, outside any try
            // block.
            SResourceInfoLib diskResourceInfo = AzureResourceManagement.parseResourceID(strSourceDiskID);

            disk.strName = diskResourceInfo.resourcename;
            disk.strManagedDiskID = strSourceDiskID;
            // Get all managed snapshots and sort by timestamp in reverse order
            List<SDiskInfoLib> snapshotList = GetManagedDiskSnapshots(disk, strSnapshotGUID,
                                                                      true,
                                                                      diskResourceInfo.resourceGroup,
                                                                      true);
            if (snapshotList != null && snapshotList.Count > 0)
            {
                //One snapshot is expected here, there can be only one snapshot per Streaming Snapshot Job
                // Return first as OutParam
                snapshotInfo = snapshotList.First();
                // The resource group comes from the source disk's ID, so the snapshot is taken to
                // live in the same resource group as its disk.
                snapshotInfo.strResourceGroup = diskResourceInfo.resourceGroup;
                AzureLogger.debug("Found Snapshot [{0}] with snapshot GUID [{1}] in Resource Group [{2}]",
                                    strSnapshotName, strSnapshotGUID, diskResourceInfo.resourceGroup);
            }
            else
            {
                // We didn't find any snapshot with this Guid
                m_lastErrorString = string.Format("No snapshots for disk [{0}] with snapshot GUID [{1}] in Resource Group [{2}]",
                                            diskResourceInfo.resourcename, strSnapshotGUID,
                                            diskResourceInfo.resourceGroup);
                AzureLogger.error(m_lastErrorString);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Checks that a Premium disk tier large enough for diskSizeInGB lists every requested zone
        /// in the location. It returns false on bad input, REST failure, no fitting tier, no zone
        /// data or any unsupported zone.
        /// </summary>
        public bool IsPremiumStorageSupportedZones(string location, long diskSizeInGB, List<string> zones)
        {
            // A missing location or a size below 1 GB fails at once, before any REST call.
            if (string.IsNullOrEmpty(location) || diskSizeInGB < 1) return false;

            // The zone list must be non-null. An empty list means no zone constraint, so it
            // succeeds without asking Azure.
            if (!zones.Any()) return true;

            try
            {
                // initialize API version
                string strAPIVersion = "2019-04-01";

                // build API filter
                if (!string.IsNullOrEmpty(location))
                {
                    // The location is normalized to match SKU location names. Example: "Korea
                    // Central" becomes "koreacentral" and the filter is location eq
                    // 'koreacentral', URL-encoded.
                    string strFilter = WebUtility.UrlEncode($"location eq '{location.Replace(" ", "").ToLower()}'");
                    // The filter rides on the version string, which InvokeRESTAPI places after
                    // api-version= as the logged URL shows, so it reaches the query as
                    // "&$filter=...".
                    strAPIVersion += $"&$filter={strFilter}";
                }

                string strAPI = "providers/Microsoft.Compute/skus";
                string strAPIResponse = "";
                AzureLogger.DebugLow("IsPremiumStorageSupportedZones", "Calling REST API {0}?api-version={1}", strAPI, strAPIVersion);
                // The SKU list is read for the whole subscription, scoped only by the location
                // filter above.
                if (!InvokeRESTAPI(strAPI, strAPIVersion, out strAPIResponse, true))
                {
                    AzureLogger.Error("IsPremiumStorageSupportedZones", "REST API returned an error");
                    return false;
                }

                if (!string.IsNullOrEmpty(strAPIResponse))
                {
                    // get a list of skus sorted by disk size and matching tier and resourcetype
                    var skus = JObject.Parse(strAPIResponse)["value"].Where(sku => sku["resourceType"].ToString() == "disks" && sku["tier"].ToString() == "Premium").ToList();
                    // Premium disk SKUs are sorted by the number after "P" in their size name,
                    // largest first. Example: P80, P70, ..., P1.
                    skus.Sort((oneSku, anotherSku) => (int)(long.Parse(anotherSku["size"].ToString().TrimStart('P')) - long.Parse(oneSku["size"].ToString().TrimStart('P'))));

                    // find the first sku where MaxSizeGiB >= disk size
                    JToken currentSku = null;
                    // Walking from the largest tier down, each tier whose MaxSizeGiB still holds
                    // the disk replaces currentSku, and the first tier too small stops the loop.
                    // Example: a 600 GB disk keeps P30 (1024) and stops at P20 (512). If even the
                    // first tier is too small, currentSku stays null.
                    foreach (var sku in skus)
                    {
                        var capabilities = (JArray)sku["capabilities"];
                        // Tiers without a MaxSizeGiB capability are skipped and neither replace
                        // currentSku nor stop the loop.
                        JToken diskSize = capabilities?.ToList().Find(c => c["name"].ToString() == "MaxSizeGiB");

                        if (diskSize != null)
                        {
                            if (int.Parse(diskSize["value"].ToString()) < diskSizeInGB) break;

                            currentSku = sku;
                        }
                    }

                    // Zones are read from the first locationInfo entry only. With no fitting tier
                    // or no zone list the method ends up returning false.
                    var supportedZones = (currentSku?.SelectToken("locationInfo[0].zones")) as JArray;
                    if (supportedZones != null && supportedZones.Any())
                    {
                        // find out if any of the zones is not supported by the current sku
                        var unsupportedZones = zones.Except(supportedZones.ToList().Select(z => z.ToString()).ToList());
                        // The check passes only when every requested zone appears in the tier's
                        // zone list. Example: requested {"1","3"} against supported ["1","2"]
                        // leaves "3" unsupported and gives false.
                        return !unsupportedZones.Any();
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
