/*
 * Builds and carries out restore deployments of virtual machines, and manages the managed disks
 * they use. InitDeploymentParams assembles a create configurator from the backed-up machine
 * record: it picks disks by image type and by managed or blob-backed mode, then adds the
 * marketplace plan, OS disk encryption keys, network profile, placement and tags.
 * DelayVMDeployment serializes the full set of restore arguments into a blob so that
 * DeployVMFromConfig can later deserialize them and pass them to RestoreVM. The remaining methods
 * create, tag and delete managed disks, clean up staging blobs and snapshots, hand out and revoke
 * upload access tokens, and keep a per-location cache of restricted machine sizes. Most failures
 * come back as a false or null return, often with text left in m_lastErrorString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AzureSDKWrapper
{
    internal partial class AzureResourceCompute : AzureResourceBase
        , AzureCommon.IAzureCompute, AzureCommon.ILastErrorInfoCallback
    {
        #region Members

        /// <summary>
        /// Fills vmCreateSpec step by step from vmInfo and vmConfig. It returns false only when
        /// virtual network setup or the network profile fails; exceptions from the helpers are not
        /// caught here. vmCreateSpec is assigned before any return, so on a false result the caller
        /// still holds a partly built spec. vmInfo is taken by ref because the disk and network
        /// helpers receive it by ref.
        /// </summary>
        public bool InitDeploymentParams(AzureVMConfiguration vmConfig, ref SVMInfoLib vmInfo, string templateId, bool useExistingOSDisk, bool bCreatePublicIP, bool bReuseNICs, bool bRestoreAsManagedVM, out AzureSDKWrapper.VirtualMachineCreateConfigurator vmCreateSpec)
        {
            // With no captured source JSON (including a null vmConfig), the spec is built from
            // vmInfo alone. Otherwise the constructor receives the machine name and the captured
            // JSON.
            if (string.IsNullOrEmpty(vmConfig?.ConfigJson))
            {
                vmCreateSpec = new AzureSDKWrapper.VirtualMachineCreateConfigurator(vmInfo);
            }
            else
            {
                vmCreateSpec = new AzureSDKWrapper.VirtualMachineCreateConfigurator(vmInfo.strName, vmConfig?.ConfigJson);
            }

            // The subscription is always taken from the current connection, whichever constructor
            // path was used.
            vmCreateSpec.SubscriptionId = m_connection.GetSubscriptionId();

            // this member is used for deletion during restore error handling
            bool bPublicIP = false;

            // Give location in lower case to support network resources provisioning with SDK version [16.4.0-preview] 
            vmCreateSpec.Location = vmInfo.strLocation.ToLower();
            vmCreateSpec.VMSize = vmInfo.strSize;

            // A new storage profile replaces any profile the constructor set, so every OS and data
            // disk assignment below starts from an empty profile.
            vmCreateSpec.StorageProfile = new AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.StorageProfile();

            // Created for every call but used only on the public image path, to look up plan
            // details.
            AzureCommon.Compute.VirtualMachineImages.VirtualMachineImageRESTOps restOps = new AzureCommon.Compute.VirtualMachineImages.VirtualMachineImageRESTOps(this);
            // Image-based provisioning needs guest credentials and a host name. The existing-disk
            // branch sets no OsProfile at all.
            if (!useExistingOSDisk)
            {
                // Supply the user name and password for OS access within the cloned instance
                vmCreateSpec.OsProfile = new AzureSDKWrapper.AzureCommon.Compute.VirtualMachines.OsProfile()
                {
                    AdminUsername = vmInfo.strGuestUserName,
                    AdminPassword = vmInfo.strGuestUserPassword,
                    ComputerName = vmInfo.strDNSHostName
                };
                // The image reference is filled for both private and public templates. On the
                // public path its publisher, offer, SKU and version also drive the plan lookup
                // below.
                vmCreateSpec.StorageProfile.ImageReference = InitImageReference(templateId);

                // Figure out if image is a public or private one
                if (AzureUtils.IsPrivateImageTemplate(templateId))
                {
                    AzureLogger.Debug("InitDeploymentParams", "Template [{0}] is a private image.  Setting image details in storage profile", templateId);

                    // Private templates get both OS and data disks from the template helpers.
                    // bRestoreAsManagedVM is not consulted on this path.
                    vmCreateSpec.StorageProfile.OsDisk = InitOSDiskFromPrivateImageTemplate(vmInfo.strName);
                    vmCreateSpec.StorageProfile.DataDisks = InitDataDisksFromPrivateImageTemplate(vmInfo, templateId);
                }
                else
                {
                    AzureLogger.Debug("InitDeploymentParams", "Template [{0}] is a public image.  Setting image details in storage profile", templateId);

                    // bRestoreAsManagedVM is passed through to pick the OS disk layout, and it
                    // also decides which data disk helper runs next.
                    vmCreateSpec.StorageProfile.OsDisk = InitOSDiskFromImage(vmInfo.strName, vmInfo.strHostedService, vmInfo.strStorageAccount, bRestoreAsManagedVM);

                    if (!bRestoreAsManagedVM)
                    {
                        vmCreateSpec.StorageProfile.DataDisks = InitDataDisks(ref vmInfo);
                    }
                    else
                    {
                        // The true argument is the only difference from the matching call in the
                        // existing-disk branch, which passes false.
                        vmCreateSpec.StorageProfile.DataDisks = InitDataDisksForManagedVM(ref vmInfo, true);
                    }

                    // Add Plan info for public and marketplace images. https://azure.microsoft.com/en-us/documentation/articles/virtual-machines-linux-cli-deploy-templates/#deploy-a-template-with-marketplace-image
                    // REST API does not return a raw Plan JSON that we can simply copy and recreate a plan object in the new VM. Hence, to construct plan, we require a litte more details in raw format
                    AzureCommon.Compute.VirtualMachineImages.VirtualMachineImage imageInfo;
                    // The boolean result of the lookup is not checked. Plan comes only from
                    // whatever imageInfo holds, and a null image or null properties leave Plan
                    // null.
                    restOps.GetVirtualMachineImage(vmInfo.strLocation, vmCreateSpec.StorageProfile.ImageReference.Publisher, vmCreateSpec.StorageProfile.ImageReference.Offer, vmCreateSpec.StorageProfile.ImageReference.Sku, vmCreateSpec.StorageProfile.ImageReference.Version, out imageInfo);
                    vmCreateSpec.Plan = imageInfo?.Properties?.Plan;

                    if (vmCreateSpec.Plan != null)
                    {
                        AzureLogger.Debug("InitDeploymentParams", "Setting Plan [{0}], Publisher [{1}], Product [{2}] for template [{3}]",
                            vmCreateSpec.Plan.Name, vmCreateSpec.Plan.Publisher, vmCreateSpec.Plan.Product, templateId);
                    }
                    else
                    {
                        AzureLogger.Debug("InitDeploymentParams", "No plan found for template [{0}]", templateId);
                    }
                }
            }
            else
            {
                // When an existing OS disk is reused, blob-backed restores attach the disk
                // identified through templateId. Managed restores build the OS disk from vmConfig
                // and vmInfo instead.
                if (!bRestoreAsManagedVM)
                {
                    vmCreateSpec.StorageProfile.OsDisk = InitOSDiskFromExistingdisk(vmInfo, templateId);
                    vmCreateSpec.StorageProfile.DataDisks = InitDataDisks(ref vmInfo);
                }
                else
                {
                    vmCreateSpec.StorageProfile.OsDisk = InitOSDiskForManagedVM(vmConfig, ref vmInfo);
                    vmCreateSpec.StorageProfile.DataDisks = InitDataDisksForManagedVM(ref vmInfo, false);
                }

                // Plan handling applies only when the captured source machine had a named plan.
                // The bAzureRemovePlanInfoFromDeploy registry switch then decides whether the
                // spec's Plan is cleared; the local default of false keeps it.
                if (!string.IsNullOrEmpty(vmConfig?.VirtualMachine?.Plan?.Name))
                {
                    bool bAzureRemovePlanInfoFromDeploy = false;
                    PIWrapper.getRegistryValue("bAzureRemovePlanInfoFromDeploy", ref bAzureRemovePlanInfoFromDeploy);
                    if (bAzureRemovePlanInfoFromDeploy)
                    {
                        AzureLogger.Debug("InitDeploymentParams", "bAzureRemovePlanInfoFromDeploy [Enabled].  Removing plan info from VM [{0}] create config", vmInfo.strName);
                        vmCreateSpec.Plan = null;
                    }
                    else
                    {
                        AzureLogger.DebugLow("InitDeploymentParams", "bAzureRemovePlanInfoFromDeploy [Disabled].  Keeping original VM [{0}] Plan property in create config", vmInfo.strName);
                    }
                }
            }

            // Encrypt OS disk if it was encrypted previously
            // In case of restore as managed VM, one cannot copy the secrets from source to destination VM since there is no direct kv:/secrets interface for managed disks
            AzureCommon.Compute.ManagedDisks.EncryptionSettingsElement osDiskEncryptionSetting = null;
            // Scans the backed-up encryption details for the first OS disk entry whose first
            // encryption setting is non-null. OS entries without a setting are passed over, and
            // the scan stops at the first match.
            if (vmInfo.diskEncryptions != null)
            {
                foreach (AzureCommon.AzureDiskDetail diskDetail in vmInfo.diskEncryptions)
                {
                    if (diskDetail.IsOsDisk)
                    {
                        if (diskDetail.EncryptionSettingsCollection?.EncryptionSettings?[0] != null)
                        {
                            osDiskEncryptionSetting = diskDetail.EncryptionSettingsCollection.EncryptionSettings[0];
                            break;
                        }
                    }
                }
            }

            // The key vault references are copied to the new OS disk only under these conditions:
            // a blob-backed restore that reuses the existing OS disk, encryption that is not the
            // key-vault-without-AAD kind, and a recorded disk encryption key. Image-based and
            // managed restores never get them here.
            if (!bRestoreAsManagedVM && !IsKeyVaultEncryptionWithoutAAD(vmInfo) && useExistingOSDisk && osDiskEncryptionSetting != null && osDiskEncryptionSetting.DiskEncryptionKey != null)
            {
                // The secret URL and vault id are reused verbatim, so the new machine references
                // the same key vault secret as the source.
                vmCreateSpec.StorageProfile.OsDisk.EncryptionSettings = new AzureSDKWrapper.AzureCommon.Compute.Models.DiskEncryptionSettings()
                {
                    DiskEncryptionKey = new AzureSDKWrapper.AzureCommon.Compute.Models.KeyVaultSecretReference()
                    {
                        SecretUrl = osDiskEncryptionSetting.DiskEncryptionKey.SecretUrl,
                        SourceVault = new AzureSDKWrapper.AzureCommon.Compute.Models.SubResource()
                        {
                            Id = osDiskEncryptionSetting.DiskEncryptionKey.SourceVault.Id
                        }
                    },
                    Enabled = true
                };

                // The key encryption key reference is added only when both its vault id and its
                // key URL are non-empty. Otherwise only the disk encryption key reference is set.
                if (osDiskEncryptionSetting.KeyEncryptionKey != null && !string.IsNullOrEmpty(osDiskEncryptionSetting.KeyEncryptionKey.SourceVault.Id) && !string.IsNullOrEmpty(osDiskEncryptionSetting.KeyEncryptionKey.KeyUrl))
                {
                    vmCreateSpec.StorageProfile.OsDisk.EncryptionSettings.KeyEncryptionKey = new AzureSDKWrapper.AzureCommon.Compute.Models.KeyVaultKeyReference()
                    {
                        KeyUrl = osDiskEncryptionSetting.KeyEncryptionKey.KeyUrl,
                        SourceVault = new AzureSDKWrapper.AzureCommon.Compute.Models.SubResource()
                        {
                            Id = osDiskEncryptionSetting.KeyEncryptionKey.SourceVault.Id
                        }
                    };
                }
            }

            // fetch network resources reuse configuration
            bool bAzureRestoreNetworkConfig = false;
            // The bAzureRestoreNetworkConfig switch gates virtual network creation, which also
            // requires bReuseNICs. The same value is passed into InitNetworkProfile.
            PIWrapper.getRegistryValue("bAzureRestoreNetworkConfig", ref bAzureRestoreNetworkConfig);
            AzureLogger.Debug("InitDeploymentParams", "bAzureRestoreNetworkConfig is [{0}] ", bAzureRestoreNetworkConfig ? "true" : "false");
            // initialize virtual network
            if (bAzureRestoreNetworkConfig && bReuseNICs)
                if (false == InitVirtualNetwork(vmConfig))
                {
                    AzureLogger.error("Failed to create Virtual Network resources. {0}", GetLastErrorString());
                    return false;
                }

            // get the highest NIC
            vmCreateSpec.NetworkProfile = InitNetworkProfile(vmConfig, ref vmInfo, bCreatePublicIP, bReuseNICs, bPublicIP, bAzureRestoreNetworkConfig);
            // A null profile is InitNetworkProfile's failure signal. The logged text is whatever
            // that call left in m_lastErrorString.
            if (vmCreateSpec.NetworkProfile == null)
            {
                AzureLogger.error("Failed to create network interface card, {0}", m_lastErrorString);
                return false;
            }
            // Availability set and zones are assigned only when present, so absent values leave
            // whatever the constructor put in the spec.
            if (!string.IsNullOrEmpty(vmInfo.strAvailabilitySetId))
                vmCreateSpec.AvailabilitySetId = vmInfo.strAvailabilitySetId;

            if (vmInfo.availabilityZones?.Count > 0)
                vmCreateSpec.Zones = vmInfo.availabilityZones;// Array type

            // Always assigned; a null or empty group id is normalized to an empty string.
            vmCreateSpec.ProximityPlacementGroupId = string.IsNullOrEmpty(vmInfo.strProximityPlacementGroupId) ? "" : vmInfo.strProximityPlacementGroupId;

            vmCreateSpec.RestoreOriginalVMTags = vmInfo.bRestoreConfigVMTags;

            // User-defined tags are added only when tagList is non-empty and converts to a
            // non-empty dictionary. IncludeTagsInCreateRequests then controls whether the create
            // body carries them.
            if (vmInfo.tagList?.Count > 0)
            {
                vmCreateSpec.GenerateCreateBodyWithAdditionalTags = this.IncludeTagsInCreateRequests;
                AzureLogger.DebugLow("InitDeploymentParams", "Adding [{0}] user defined tags to VM [{1}] create config", vmInfo.tagList.Count, vmInfo.strDisplayName);

                AzureUtils.TagInfoLibListToDictionary(vmInfo.tagList, out var dictTags);
                if (dictTags?.Count > 0)
                {
                    vmCreateSpec.AdditionalTags = dictTags;
                }
            }

            // Whenever the last-backup custom field name is set, it is added to TagsToSkip for the
            // create configuration.
            if (!string.IsNullOrEmpty(m_LastBackupCustomField))
            {
                vmCreateSpec.TagsToSkip.Add(m_LastBackupCustomField);
            }

            // Boot diagnostics are cleared only when disabled. When enabled, the spec keeps
            // whatever the constructor produced.
            if (!vmInfo.bEnableBootDiagnostics)
            {
                AzureLogger.DebugLow("InitDeploymentParams", "Boot diagnostics are disabled.  Removing original boot diagnostics for VM [{0}] from create config", vmInfo.strDisplayName);
                vmCreateSpec.BootDiagnostics = null;
            }

            return true;
        }


        /// <summary>
        /// Given a configuration JSON as generated by CreateRestoreVMConfig to backup an existing virtual machine, delay the deployment until the EndRestoreVM API is called
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="osDisk"></param>
        /// <param name="vmConfiguration"></param>
        /// <param name="bCreatePublicIP"></param>
        /// <param name="bIsInPlaceRestore"></param>
        /// <param name="bRestoreAsManagedVM"></param>
        /// <param name="dekBkp"></param>
        /// <param name="kekBkp"></param>
        /// <returns></returns>
        public bool DelayVMDeployment(ref SVMInfoLib vm, string osDisk, string vmConfiguration, bool bCreatePublicIP, bool bIsInPlaceRestore, bool bRestoreAsManagedVM, string dekBkp, string kekBkp, string configFileName)
        {
            try
            {
                // Bundles every argument that DeployVMFromConfig later hands to RestoreVM. The
                // fields set here and the arguments read there must stay in step, or a deferred
                // deployment will lose settings.
                SVirtualMachineConfiguration requestConfig = new SVirtualMachineConfiguration();

                requestConfig.virtualMachine = vm;
                requestConfig.osDisk = osDisk;
                requestConfig.sourceVMConfiguration = vmConfiguration;
                requestConfig.bCreatePublicIP = bCreatePublicIP;
                requestConfig.bIsInPlaceRestore = bIsInPlaceRestore;
                requestConfig.bRestoreAsManagedVM = bRestoreAsManagedVM;
                requestConfig.strDekBkp = dekBkp;
                requestConfig.strKekBkp = kekBkp;

                string strConfig = Newtonsoft.Json.JsonConvert.SerializeObject(requestConfig);

                AzureLogger.debug("Uploading final configuration : [{0}]", configFileName);

                // Encoding.Unicode writes UTF-16 little-endian, two bytes per character for
                // ordinary text (a 10-character JSON becomes 20 bytes). Whoever reads the blob
                // back must decode it the same way before passing the text to DeployVMFromConfig.
                byte[] configByteArr = System.Text.Encoding.Unicode.GetBytes(strConfig);

                // Make blob name lower case
                configFileName = configFileName.ToLower();

                // The config goes into the vhds container of the machine's own storage account,
                // written as one block blob from offset 0 across the whole buffer.
                if (!m_storage.UploadBlockBlobFromBuffer(vm.strStorageAccount, vhdsContainerName,
                                                        configFileName,
                                                        configByteArr, 0, configByteArr.Length))
                {
                    m_lastErrorString = m_storage.GetLastErrorString();
                    AzureLogger.error("Failed to upload config file. Error [{0}]", m_lastErrorString);
                    return false;
                }

                AzureLogger.debug("Successfully uploaded config file [{0}] to Azure", configFileName);

                return true;
            }
            catch (Exception e)
            {
                // Any exception ends here with a false result, including a null configFileName
                // failing at ToLower.
                AzureLogger.debug("Exception while delaying deployment of VM [{0}] - {1}", vm.strName, e.ToString());
                m_lastErrorString = e.Message;
            }
            return false;
        }

        /// <summary>
        ///  Given a configuration JSON as generated by CreateRestoreVMConfig and sent over as req body, 
        /// restore the virtual machine using the given request body.
        /// </summary>
        /// <param name="vmConfiguration"></param>
        /// <param name="bCleanupStagingBlobs"></param>
        /// <returns></returns>
        public bool DeployVMFromConfig(string vmConfiguration, ref SVMInfoLib vm, bool bCleanupStagingBlobs = false)
        {
            try
            {
                // Malformed JSON throws and reaches the outer catch, and so does a null string
                // passed to DeserializeObject. Both return false without setting
                // m_lastErrorString.
                SVirtualMachineConfiguration requestConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<SVirtualMachineConfiguration>(vmConfiguration);
                try
                {
                    // Replays the stored arguments. The two literal false values and
                    // bRestoreConfigVMTags are fixed for config-driven deployments, while
                    // bCleanupStagingBlobs comes from this method's caller.
                    if (!RestoreVM(ref requestConfig.virtualMachine,
                                        requestConfig.osDisk,
                                        requestConfig.sourceVMConfiguration,
                                        requestConfig.bCreatePublicIP,
                                        requestConfig.bIsInPlaceRestore,
                                        requestConfig.bRestoreAsManagedVM,
                                        false,
                                        requestConfig.strDekBkp,
                                        requestConfig.strKekBkp,
                                        bCleanupStagingBlobs,
                                        false, bRestoreConfigVMTags: true))
                    {
                        return false;
                    }
                    // vm is overwritten only after RestoreVM succeeds. On failure, the caller's
                    // record stays exactly as passed in.
                    vm = requestConfig.virtualMachine;
                }
                catch (Exception)
                {
                    // Any exception thrown while restoring, such as one caused by a config missing
                    // virtualMachine, is logged here and returns false.
                    AzureLogger.debug("Exception while fetching required parameters. Missing parameters or Configuration sent is insufficient.");
                    return false;
                }
            }
            catch (Exception)
            {
                AzureLogger.debug("Exception while parsing the configuration string.");
                return false;
            }

            return true;

        }


        /// <summary>
        /// Guarantees both out values start as null and turns any exception into a false return.
        /// Otherwise the REST call's own result is passed straight through.
        /// </summary>
        protected bool GetVMByName(string resourceGroup, string vmName, bool isInstanceView, out AzureCommon.Compute.VirtualMachines.VirtualMachine virtualMachine, out AzureCommon.AzureRESTAPIErrorResponse errorResponse)
        {
            virtualMachine = null;
            errorResponse = null;

            try
            {
                // retrieve specific VM
                return VMOps.VMRESTOps.GetVirtualMachine(resourceGroup, vmName, isInstanceView, out virtualMachine, out errorResponse);

            }
            catch (Exception e)
            {
                AzureLogger.Error("GetVMByName", "Exception - [{0}]", e.ToString());
            }

            return false;
        }


        /// <summary>
        /// Returns either a non-empty dictionary or null. Empty results, failures and swallowed
        /// exceptions all come back as null, and nothing is recorded in m_lastErrorString.
        /// </summary>
        public IDictionary<string, string> GetVMTags(string resourceGroup, string vmName, List<string> includeTags)
        {
            IDictionary<string, string> vmTags = null;
            try
            {
                vmTags = VMOps.GetVMTags(resourceGroup, vmName, includeTags);
                if (null != vmTags && vmTags.Count > 0)
                {
                    // Joining the dictionary writes each entry as "[key, value]", so three matches
                    // log as three bracketed pairs separated by commas.
                    AzureLogger.DebugLow("GetVMTags", "Found [{0}] matching tags on VM [{1}]", String.Join(",", vmTags), vmName);
                    return vmTags;
                }
            }
            catch (Exception)
            {
            }

            AzureLogger.DebugLow("GetVMTags", "Found no matching tags on VM [{0}]", vmName);
            return null;
        }

        /// <summary>
        /// Walks every disk in vm.diskList and branches on vm.bManagedVM. A null diskList throws,
        /// and the catch turns that into false.
        /// </summary>
        public bool CleanupStagingResources(string resourceGroup, ref SVMInfoLib vm)
        {
            try
            {
                // For each disk, cleanup blobs created by user 
                foreach (SDiskInfoLib disk in vm.diskList)
                {
                    // For managed disks, ensure image was deleted from storage account if image was created as part of the restore process
                    if (vm.bManagedVM)
                    {
                        AzureCommon.Compute.ManagedDisks.ManagedDisk managedDisk = null;
                        // A managed disk that cannot be fetched is skipped without error. Only
                        // disks whose creation data names a source blob are cleaned.
                        bool bLocal = ManagedDiskOps.ManagedDiskRESTOps.GetManagedDisk(resourceGroup, disk.strName, out managedDisk);
                        if (bLocal)
                        {
                            // ensure disk was created from an image
                            if (!string.IsNullOrEmpty(managedDisk?.Properties?.CreationData?.SourceUri))
                            {
                                // A missing source blob is treated as already cleaned up. A failed
                                // delete returns false at once, so later disks in the list are not
                                // processed.
                                if (!m_storage.CheckIfBlobExists(managedDisk.Properties.CreationData.SourceUri))
                                {
                                    AzureLogger.Debug("CleanupStagingResources", "Source blob with URI [{0}] of disk [{1}] doesn't exist",
                                                    managedDisk.Properties.CreationData.SourceUri, managedDisk.Name);
                                }
                                else
                                {
                                    if (!m_storage.DeleteBlob(managedDisk.Properties.CreationData.SourceUri))
                                    {
                                        m_lastErrorString = m_storage.GetLastErrorString();
                                        return false;
                                    }
                                    AzureLogger.Debug("CleanupStagingResources", "Deleted the source blob with URI [{0}] of disk [{1}]",
                                                    managedDisk.Properties.CreationData.SourceUri, managedDisk.Name);
                                }
                            }
                        }
                    }
                    else  // Un-managed disks
                    {
                        // If media link wasn't saved during backup, can't determine if user blobs are cleaned up
                        if (String.IsNullOrEmpty(disk.strMediaLink))
                        {
                            // An empty media link is only logged. The loop moves on and the
                            // cleanup can still return true.
                            AzureLogger.Error("CleanupStagingResources", "Media Link is empty for disk [{0}]", disk.strName);
                        }
                        else
                        {
                            // Each snapshot delete's result is ignored, and the "Deleted" log line
                            // is written regardless of the outcome.
                            List<SBlobInfoLib> blobSnapshotList = m_storage.GetBlobSnapshots(disk.strMediaLink);
                            if (blobSnapshotList?.Count > 0)
                            {
                                foreach (SBlobInfoLib blob in blobSnapshotList)
                                {
                                    // Delete blob snapshot. Failure to delete shouldn't cause restore to fail.
                                    m_storage.DeleteBlobSnapshot(blob.uri);
                                    AzureLogger.Debug("CleanupStagingResources", "Deleted blob snapshot [{0}]", blob.uri);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error("CleanupStagingResources", "Exception - [{0}]", e.ToString());
                m_lastErrorString = e.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds all managed disks whose source Uri is the same as specificed and deletes them 
        /// </summary>
        /// <param name="resourceGroup"></param>
        /// <param name="blobMediaLink"></param>
        /// <returns> True if all disks matching criteria are deleted or if there are no disks that match. False if deletion fails even for one managed disk    </returns>
        public bool DeleteDisksOriginatingFromBlob(string resourceGroup, string blobMediaLink)
        {
            try
            {
                // An empty link is rejected up front, because otherwise it would match every disk
                // that has no creation source.
                if (string.IsNullOrEmpty(blobMediaLink))
                {
                    AzureLogger.Error("DeleteDisksOriginatingFromBlob", $"Blob media link cannot be null or empty");
                    return false;
                }

                List<AzureCommon.Compute.ManagedDisks.ManagedDisk> diskList;
                // If the listing fails, the method returns false. A successful listing that yields
                // no list returns true, since nothing can match.
                bool bSuccess = ManagedDiskOps.GetAllManagedDisks(resourceGroup, out diskList);
                if (!bSuccess || diskList == null)
                {
                    return bSuccess;
                }

                // Matching is an exact, case-sensitive string comparison against each disk's
                // creation source URI. Disks without creation data compare as null and never
                // match.
                var matchingOrginatingDisks = diskList.FindAll(disk => disk?.Properties?.CreationData?.SourceUri == blobMediaLink);
                if (matchingOrginatingDisks == null || matchingOrginatingDisks.Count == 0)
                {
                    AzureLogger.Debug("DeleteDisksOriginatingFromBlob", $"No matching managed disks found with SourceUri [{blobMediaLink}]");
                    return true;
                }

                bSuccess = true;
                // At most four deletions run at once. Workers only ever set the shared flag to
                // false, so any single failure makes the overall result false, while the remaining
                // deletions still run.
                Parallel.ForEach(matchingOrginatingDisks, new ParallelOptions() { MaxDegreeOfParallelism = 4 },
                    (oneDisk) =>
                    {
                        AzureLogger.Debug("DeleteDisksOriginatingFromBlob", $"Deleting Managed Disk [{oneDisk.Name}] with ID [{oneDisk.Id}]");
                        if (!ManagedDiskOps.RevokeAndDeleteManagedDisk(oneDisk))
                        {
                            AzureLogger.Error("DeleteDisksOriginatingFromBlob", $"Unable to delete Managed Disk [{oneDisk.Name}] with ID [{oneDisk.Id}]");
                            bSuccess = false;
                        }
                    }
                );

                return bSuccess;
            }
            catch (Exception e)
            {
                AzureLogger.Error("DeleteDisksOriginatingFromBlob", "Exception - {0}", e.ToString());
                m_lastErrorString = e.ToString();
                return false;
            }
        }

        public List<string> GetVMSizesNotAvailableForSubscription(string location)
        {
            try
            {
                // Cache keys are lower-cased, so "EastUS" and "eastus" share one entry. A hit
                // returns the cached list object itself.
                if (m_unavailableSizesInLocationCache.ContainsKey(location.ToLower()))
                {
                    return m_unavailableSizesInLocationCache[location.ToLower()];
                }

                var resourceSkusOp = new AzureCommon.ResourceSkuOps(this);
                List<AzureCommon.Compute.ResourceSkus.ResourceSkuEx> resourceSkus;
                // The returned flag is ignored; a null list is the only failure signal checked.
                resourceSkusOp.GetAllResourceSkus(location, false, out resourceSkus);
                if (resourceSkus != null)
                {
                    resourceSkus = resourceSkus.Where(resourceSku => (resourceSku.ResourceType == "virtualMachines")).ToList();
                    resourceSkus = resourceSkus.Where(resourceSku => (resourceSku.Restrictions != null && resourceSku.Restrictions.Count > 0)).ToList();
                    // On every miss the whole cache is cleared and rebuilt from this single
                    // listing, which can fill entries for other locations too.
                    m_unavailableSizesInLocationCache.Clear();
                    foreach (var resourceSku in resourceSkus)
                    {
                        foreach (var restriction in resourceSku.Restrictions)
                        {
                            // Only NotAvailableForSubscription restrictions are recorded; other
                            // reason codes are ignored.
                            if (restriction.ReasonCode
                                == AzureCommon.Compute.Models.ResourceSkuRestrictionsReasonCode.NotAvailableForSubscription)
                            {
                                // Each restricted location gets the size name appended. For
                                // example, a size restricted in "WestUS" and "eastus" is added to
                                // both the "westus" and "eastus" lists.
                                foreach (var unavailableLocation in restriction.RestrictionInfo.Locations)
                                {
                                    if (m_unavailableSizesInLocationCache.ContainsKey(unavailableLocation.ToLower()))
                                    {
                                        m_unavailableSizesInLocationCache[unavailableLocation.ToLower()].Add(resourceSku.Name);
                                        continue;
                                    }
                                    m_unavailableSizesInLocationCache[unavailableLocation.ToLower()] = new List<string>() { resourceSku.Name };
                                }
                            }
                        }
                    }
                    // If the requested location ended up with no restricted sizes, the method
                    // returns null. Because no entry is cached, the next call queries again.
                    if (m_unavailableSizesInLocationCache.ContainsKey(location.ToLower()))
                    {
                        return m_unavailableSizesInLocationCache[location.ToLower()];
                    }
                }
                else
                {
                    AzureLogger.debug("Unable to fetch unavailability size list for VMs in [{0}]", location);
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error("GetVMSizesNotAvailableForSubscription", "Exception - {0}", e.ToString());
            }
            return null;
        }

        /// <summary>
        /// tags is always a non-null list, left empty on failure. Each disk tag's key becomes name
        /// and its value becomes Id.
        /// </summary>
        public bool GetManagedDiskTags(string resourceGroup, string diskName, out List<SInventoryInfoLib> tags)
        {
            tags = new List<SInventoryInfoLib>();

            try
            {
                bool bSuccess = ManagedDiskOps.ManagedDiskRESTOps.GetManagedDisk(resourceGroup, diskName, out AzureCommon.Compute.ManagedDisks.ManagedDisk managedDisk);
                if (bSuccess)
                {
                    if (managedDisk?.Tags?.Any() == true)
                    {
                        // Get Managed Disk tags
                        foreach (KeyValuePair<string, string> tag in managedDisk.Tags)
                        {
                            tags.Add(new SInventoryInfoLib()
                            {
                                name = tag.Key,
                                Id = tag.Value
                            });
                        }
                    }
                }
                // Returns the fetch result, so a disk with no tags still counts as success.
                return bSuccess;
            }
            catch (Exception e)
            {
                AzureLogger.Error("GetManagedDiskTags", "Exception - [{0}]", e.ToString());
                m_lastErrorString = e.Message;
            }
            return false;
        }

        public bool SetManagedDiskTags(string resourceGroup, string diskName, List<SInventoryInfoLib> tags)
        {
            //If there are no tags, return true
            if (tags.Count == 0)
                return true;

            // Tags are merged into the fetched disk object's dictionary (existing keys are
            // replaced, and a later entry with the same name overwrites an earlier one), then sent
            // back; the result is the update's success.
            bool bSuccess = false;
            try
            {
                //Get disk config from Azure
                bSuccess = ManagedDiskOps.ManagedDiskRESTOps.GetManagedDisk(resourceGroup, diskName, out AzureCommon.Compute.ManagedDisks.ManagedDisk managedDisk);
                // A null disk returns false even if the fetch flag was true.
                if (null == managedDisk)
                {
                    AzureLogger.Error("SetManagedDiskTags", "Failed to get managed disk [{0}] in resource group [{1}]", diskName, resourceGroup);
                    return false;
                }

                // Initialize dictionary if needed
                if (managedDisk.Tags == null)
                    managedDisk.Tags = new Dictionary<string, string>();

                // Add tags
                foreach (SInventoryInfoLib tag in tags)
                {
                    // set tags
                    managedDisk.Tags[tag.name] = tag.Id;
                }
                bSuccess = bSuccess && ManagedDiskOps.UpdateManagedDiskTags(resourceGroup, diskName, managedDisk.Tags, out managedDisk);
            }
            catch (Exception e)
            {
                AzureLogger.Error("SetManagedDiskTags", "Exception - [{0}]", e.ToString());
                m_lastErrorString = e.Message;
                return false;
            }
            return bSuccess;
        }

        public bool CreateManagedDisk(string resourceGroup, string managedDiskName, long sizeBytes, string strLocation, 
            bool isOSDisk, string vmSize, string firmware, List<string> availabilityZones, string diskEncryptionSetTypeId,
            string diskEncryptionSetResourceId, string creationDataType, string diskSku, bool bIsInPlaceRestore,
            ref string strManagedDiskID, ref string createdDiskName)
        {

            // In-place restores keep the requested name. Other restores ask
            // GetUniqueManagedDiskName for a unique one, and that name is used for creation and
            // returned through createdDiskName.
            bool bCreateUniqueName = (false == bIsInPlaceRestore);
            createdDiskName = GetUniqueManagedDiskName(managedDiskName, resourceGroup, isOSDisk, bCreateUniqueName);

            try
            {
                // Generation 2 is chosen only for an OS disk whose firmware is exactly the
                // lower-case "efi". Data disks and any other firmware value leave HyperVGeneration
                // null.
                string hyperVGeneration = (isOSDisk && firmware == "efi") ? "V2" : null;
                //If we are creating a premium managed disk Or special V2 sku is not provided
                bool bIsPremiumDisk = IsPremiumStorageCompatibleVMSize(strLocation, vmSize);
                // A missing or invalid SKU becomes Premium_LRS. Any SKU containing "premium" then
                // falls back to Standard_LRS if the VM size in that location cannot use premium
                // storage. For example, "Standard_GRS" fails validation, becomes Premium_LRS, and
                // ends as Standard_LRS on a non-premium size.
                if (string.IsNullOrEmpty(diskSku) || (false == IsValidDiskSKU(diskSku)))
                {
                    diskSku = "Premium_LRS";
                }
                if (diskSku.ToLower().Contains("premium") && false == bIsPremiumDisk)
                {
                    diskSku = "Standard_LRS";
                }
                AzureCommon.Compute.ManagedDisks.ManagedDisk disk;
                // Upload disks carry their exact byte count as the upload size, while Empty disks
                // are sized in whole GiB. Any other option returns false without creating
                // anything.
                if (creationDataType.Equals("Upload", StringComparison.OrdinalIgnoreCase))
                {
                    AzureLogger.Debug("CreateManagedDisk", "Creating direct upload managed disk with name [{0}] as a {1} Gen {2} disk of size [{3}] bytes",
                                        createdDiskName, bIsPremiumDisk ? "Premium" : "Standard", (hyperVGeneration != null) ? "2" : "1", sizeBytes);
                    disk = new AzureCommon.Compute.ManagedDisks.ManagedDisk()
                    {
                        Sku = new AzureCommon.Compute.ManagedDisks.DiskSku { Name = diskSku}, // Valid values are "Standard_LRS", "Premium_LRS", "StandardSSD_LRS", "StandardSSD_ZRS", "Standard_ZRS"
                        Location = strLocation,
                        Properties = new AzureSDKWrapper.AzureCommon.Compute.ManagedDisks.Properties()
                        {
                            CreationData = new AzureSDKWrapper.AzureCommon.Compute.ManagedDisks.CreationData()
                            {
                                CreateOption = "Upload",
                                UploadSizeBytes = sizeBytes
                            },
                            HyperVGeneration = hyperVGeneration
                        },
                        Zones = availabilityZones
                    };
                } else if (creationDataType.Equals("Empty", StringComparison.OrdinalIgnoreCase))
                {
                    AzureLogger.Debug("CreateManagedDisk", "Creating empty managed disk with name [{0}] as a {1} Gen {2} disk of size [{3}] bytes",
                                        createdDiskName, bIsPremiumDisk ? "Premium" : "Standard", (hyperVGeneration != null) ? "2" : "1", sizeBytes);
                    // sizeBytes >> 30 drops the remainder: 137438953472 bytes gives 128, while 1.5
                    // GiB worth of bytes gives 1. A value beyond Int32 range makes Convert throw,
                    // which the catch turns into false.
                    disk = new AzureCommon.Compute.ManagedDisks.ManagedDisk()
                    {
                        Sku = new AzureCommon.Compute.ManagedDisks.DiskSku { Name = diskSku}, // Valid values are "Standard_LRS", "Premium_LRS", "StandardSSD_LRS", "StandardSSD_ZRS", "Standard_ZRS"
                        Location = strLocation,
                        Properties = new AzureSDKWrapper.AzureCommon.Compute.ManagedDisks.Properties()
                        {
                            CreationData = new AzureSDKWrapper.AzureCommon.Compute.ManagedDisks.CreationData()
                            {
                                CreateOption = creationDataType
                            },
                            DiskSizeGB = Convert.ToInt32((sizeBytes + (1L << 30) - 1) >> 30),
                            HyperVGeneration = hyperVGeneration
                        },
                        Zones = availabilityZones
                    };
                }
                else
                {
                    AzureLogger.Debug("CreateManagedDisk", "DiskCreateOption [{0}] support is yet to be added. Cannot create managed disk [{1}] with this option.", creationDataType, createdDiskName);
                    return false;
                }

                // Both a false return and a null response count as failure.
                if (!ManagedDiskOps.ManagedDiskRESTOps.CreateManagedDisk(resourceGroup, createdDiskName, disk, out AzureCommon.Compute.ManagedDisks.ManagedDisk managedDiskResponse) || managedDiskResponse == null)
                {
                    AzureLogger.Error("CreateManagedDisk", "Failed to create managed disk [{0}] in resourceGroup [{1}]", createdDiskName, resourceGroup);
                    return false;
                }

                // The encryption set is applied after creation, and the update's outcome is not
                // checked here. m_bSuppressDESUpdateFailureWarning is handed to
                // UpdateManagedDiskEncryptionSetInfo.
                AzureCommon.Encryption encryptionSetInfo = AzureResourceManager.DiskEncryptionSets.GetDiskEncryptionSet(diskEncryptionSetTypeId, diskEncryptionSetResourceId);
                if (encryptionSetInfo != null)
                {
                    AzureLogger.Debug("CreateManagedDisk", "Adding DiskEncryptionSet [{0}], type [{1}] to disk [{2}].", encryptionSetInfo.DiskEncryptionSetId, encryptionSetInfo.Type, createdDiskName);
                    UpdateManagedDiskEncryptionSetInfo(resourceGroup, createdDiskName, encryptionSetInfo, ref managedDiskResponse, m_bSuppressDESUpdateFailureWarning);
                }
                // The id is read from the response, which UpdateManagedDiskEncryptionSetInfo
                // receives by ref and may replace.
                strManagedDiskID = managedDiskResponse.Id;

                return true;
            }
            catch (Exception e)
            {
                AzureLogger.Error("CreateManagedDisk", "Exception - [{0}].", e.ToString());
                m_lastErrorString = e.Message;
            }
            return false;
        }

        public bool GetWriteSASTokenURIForManagedDisk(string resourceGroup, string managedDiskName, int sasExpirySeconds, out string sasTokenUri)
        {
            AzureLogger.debug("Getting SASURI write access token for managed disk [{0}] in resource group [{1}]", managedDiskName, resourceGroup);
            // Passes everything through unchanged, including the expiry in seconds.
            return ManagedDiskOps.GetWriteSASTokenURI(resourceGroup, managedDiskName, sasExpirySeconds, out sasTokenUri);
        }

        public bool RevokeSAS(string managedDiskName, string resourceGroup, string SASUri)
        {
            try
            {
                // Revokes by resource group and disk name only. The method returns true unless
                // RevokeSASToken throws.
                this.ManagedDiskOps.RevokeSASToken(resourceGroup, managedDiskName);
                return true;
            }
            catch (Exception e)
            {
                AzureLogger.debug("Caught exception {0} in RevokeSAS()", e.ToString());
                m_lastErrorString = e.Message;
            }
            return false;
        }

        private bool IsValidDiskSKU(string diskSku)
        {
            // Case-insensitive: a SKU naming standard, premium or ultrassd is accepted unless it
            // ends in "grs". For example, "UltraSSD_LRS" passes, while "Standard_RAGRS" fails. The
            // caller screens out null and empty values first.
            if (diskSku.ToLower().Contains("standard") || diskSku.ToLower().Contains("premium") || diskSku.ToLower().Contains("ultrassd"))
            {
                if (diskSku.ToLower().EndsWith("grs"))
                    return false;
                return true;
            }
            return false;
        }

        public bool GetSourceUriForManagedDisk(string resourceGroup, string diskName, out string sourceBlobUri)
        {
            sourceBlobUri = "";
            try
            {
                // The fetch's own result is ignored. Success means only that a non-empty source
                // URI was found, so a disk created without a source blob returns false, and
                // sourceBlobUri may then be null rather than empty.
                this.ManagedDiskOps.ManagedDiskRESTOps.GetManagedDisk(resourceGroup, diskName, out AzureCommon.Compute.ManagedDisks.ManagedDisk managedDisk);
                sourceBlobUri = managedDisk?.Properties?.CreationData?.SourceUri;

                if (!string.IsNullOrEmpty(sourceBlobUri))
                {
                    return true;
                }

                AzureLogger.Error("GetSourceUriForManagedDisk", "Failed to fetch details about the source blob for managed disk [{0}]", diskName);
            }
            catch (Exception e)
            {
                AzureLogger.Error("GetSourceUriForManagedDisk", "Exception - [{0}[", e.ToString());
                m_lastErrorString = e.Message;
            }
            return false;
        }
        #endregion Methods
    }
}
