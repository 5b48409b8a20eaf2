using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using System.Threading;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets;
using AzureSDKWrapper.AzureCommon.Compute.ProximityPlacementGroups;
using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions;
using System.Net;
using System.Net.Http.Headers;

namespace AzureSDKWrapper
{
    internal partial class AzureResourceCompute : AzureResourceBase, IAzureCompute, ILastErrorInfoCallback
    {
        /// <summary>
        /// Returns true without doing anything when there is no source configuration or no key
        /// backups, so an unencrypted VM passes straight through. It returns false only when a key
        /// backup fails to parse or a vault key cannot be set up, and m_lastErrorString holds the
        /// reason. Page-blob failures in the unmanaged path are only logged.
        /// </summary>
        private bool PrepareEncryptedVMRestore(AzureVMConfiguration vmConfig, string dekBkp, string kekBkp, bool bRestoreAsManagedVM, ref SVMInfoLib vmInfo)
        {
            // Missing configuration is treated as nothing to prepare rather than as an error,
            // hence true.
            if (vmConfig == null || vmConfig.VirtualMachine == null)
            {
                AzureLogger.Debug("PrepareEncryptedVMRestore", "VM Configuration JSON is NOT present. Cannot prepare key vault for restore without having source configuration.");
                return true;
            }

            // Either backup alone is enough to enter this block. Each one is a JSON object keyed
            // by source disk name, looked up per disk below.
            if (!string.IsNullOrEmpty(dekBkp) || !string.IsNullOrEmpty(kekBkp))
            {
                JObject dekJSON = null;
                JObject kekJSON = null;

                AzureLogger.Debug("PrepareEncryptedVMRestore", "Found Disk encryption settings. Verifying keyvault in selected region");

                if (!string.IsNullOrEmpty(dekBkp))
                {
                    // A JSON literal that is not an object throws on this cast instead of reaching
                    // the null check.
                    dekJSON = (JObject)JsonConvert.DeserializeObject(dekBkp);
                    if (dekJSON == null)
                    {
                        AzureLogger.Error("PrepareEncryptedVMRestore", "Failed to deserialize disk encryption details");
                        this.m_lastErrorString = "Failed to deserialize disk encryption details";
                        return false;
                    }
                }

                if (!string.IsNullOrEmpty(kekBkp))
                {
                    kekJSON = (JObject)JsonConvert.DeserializeObject(kekBkp);
                    if (kekJSON == null)
                    {
                        AzureLogger.Error("PrepareEncryptedVMRestore", "Failed to deserialize key encryption details");
                        this.m_lastErrorString = "Failed to deserialize key encryption details";
                        return false;
                    }
                }

                // These start empty and are overwritten by each encrypted disk in turn. The
                // extension built after the loop therefore carries the values from the last
                // encrypted disk processed.
                string kvId = "";
                string kvUrl = "";
                string kvEncryptionKeyUrl = "";

                // The copy is edited and later stored on vmInfo, so the EncryptionSettingsVersion
                // written below never touches vmConfig.DiskDetails.
                List<AzureDiskDetail> deepCopyDiskDetails = AzureUtils.DeepCopyObject<List<AzureDiskDetail>>(vmConfig.DiskDetails);

                //For singleton data, we will initialize global values and keep updating one by one
                //Later all them will be set with same value
                VirtualMachineExtension adeExtension = AzureVMConfigUtils.GetADEExtension(vmConfig, bCopy: true);
                // Disks whose collection is null or has IsEnabled false are skipped entirely and
                // keep their copied settings unchanged.
                foreach (AzureDiskDetail updateDiskDetail in deepCopyDiskDetails)
                {
                    AzureLogger.DebugLow("PrepareEncryptedVMRestore", "diskDetail: [{0}]", updateDiskDetail.ToString());
                    EncryptionSettingsCollection opEncryptionSettingsCollection = updateDiskDetail.EncryptionSettingsCollection;
                    if (opEncryptionSettingsCollection != null && opEncryptionSettingsCollection.IsEnabled == true)
                    {
                        Microsoft.Azure.Management.KeyVault.Models.Vault keyVault = null;
                        // The disk name is the key into the DEK backup. A disk with no entry
                        // yields a null key string, which is passed on unchanged.
                        string opDiskDEK = (string)dekJSON?[updateDiskDetail.DiskName];
                        AzureLogger.Debug("PrepareEncryptedVMRestore", "Found disk encryption details for disk [{0}]", updateDiskDetail.DiskName);
                        // The true argument marks the data-encryption key. keyVault and the
                        // settings collection are passed by ref, so the KEK call below receives
                        // the vault resolved here.
                        if (!InitEncryptionSettingsForKey(vmInfo.strHostedService, vmInfo.strLocation, vmInfo.strKeyvaultId, true, ref keyVault, opDiskDEK, ref opEncryptionSettingsCollection))
                        {
                            AzureLogger.Error("PrepareEncryptedVMRestore", "Failed to setup encryption settings for the VM. Failing restore...");
                            this.m_lastErrorString = "Failed to setup encryption settings for the VM";
                            return false;
                        }

                        // A KEK is optional per disk. Disks without an entry keep only the DEK
                        // settings, and kvEncryptionKeyUrl keeps whatever an earlier disk set.
                        if (kekJSON != null && kekJSON.HasValues)
                        {
                            string opKeyEncryptionKey = (string)kekJSON[updateDiskDetail.DiskName];
                            if (!string.IsNullOrEmpty(opKeyEncryptionKey))
                            {
                                AzureLogger.Debug("PrepareEncryptedVMRestore", "Found key encryption key details for disk [{0}]", updateDiskDetail.DiskName);
                                if (!InitEncryptionSettingsForKey(vmInfo.strHostedService, vmInfo.strLocation, vmInfo.strKeyvaultId, false, ref keyVault, opKeyEncryptionKey, ref opEncryptionSettingsCollection))
                                {
                                    AzureLogger.Error("PrepareEncryptedVMRestore", "Failed to setup encryption settings for the VM. Failing restore...");
                                    // Prefixes the message already in m_lastErrorString,
                                    // presumably set inside InitEncryptionSettingsForKey, rather
                                    // than replacing it.
                                    this.m_lastErrorString = String.Format("Failed to setup encryption settings for the VM.  {0}", this.m_lastErrorString);
                                    return false;
                                }
                                // Only the first encryption setting's KEK URL is taken. The
                                // null-conditional chain leaves the URL null if any step is
                                // missing.
                                kvEncryptionKeyUrl = opEncryptionSettingsCollection?.EncryptionSettings[0]?.KeyEncryptionKey?.KeyUrl;
                            }
                        }

                        // Read after both key calls so it reflects the vault they resolved. If no
                        // vault was resolved, both values become null.
                        kvId = keyVault?.Id;
                        kvUrl = keyVault?.Properties?.VaultUri;

                        // These two flags are only logged here and do not change the path taken.
                        bool bIsUnmanagedADE = updateDiskDetail.EncryptionSettingsCollection?.UnmanagedEnabled ?? false;
                        bool bIsManagedADE = updateDiskDetail.EncryptionSettingsCollection?.ManagedEnabled ?? false;

                        AzureLogger.DebugLow("PrepareEncryptedVMRestore", "Unmanaged ADE Settings Enabled = [{0}], Managed ADE Settings Enabled = [{1}], Restore as managed VM = [{2}]"
                            , bIsUnmanagedADE, bIsManagedADE, bRestoreAsManagedVM);

                        // If adde extension is present and encryption settings version is not found, add ade extension version
                        if (bRestoreAsManagedVM && adeExtension != null && 
                            updateDiskDetail.EncryptionSettingsCollection != null &&
                            string.IsNullOrEmpty(updateDiskDetail.EncryptionSettingsCollection.EncryptionSettingsVersion))
                        {
                            // A version is filled in only for a managed restore with an extension
                            // present and no captured version. ADE with AAD gets "1.0" and ADE
                            // without AAD gets "1.1". For example, if
                            // IsKeyVaultEncryptionWithoutAAD returns true, isAdeWithAAD is false
                            // and the version becomes "1.1".
                            bool isAdeWithAAD = !IsKeyVaultEncryptionWithoutAAD(adeExtension);
                            updateDiskDetail.EncryptionSettingsCollection.EncryptionSettingsVersion = isAdeWithAAD ? "1.0" : "1.1";
                            AzureLogger.Debug("PrepareEncryptedVMRestore", "ADE encryption settings version not captured for source disk [{0}].  Is ADE with AAD is [{1}]. Setting version to [{2}]", updateDiskDetail.DiskName, isAdeWithAAD, updateDiskDetail.EncryptionSettingsCollection.EncryptionSettingsVersion);
                        }

                        // For an unmanaged restore the encryption settings also have to be written
                        // onto the restored page blob itself.
                        if (!bRestoreAsManagedVM)
                        {
                            // Matches the restore disk by source disk name, ignoring case. A disk
                            // that is not on the restore list is skipped silently.
                            SDiskInfoLib encryptedDisk = vmInfo.diskList.Find(disk => string.Compare(disk.strSourceDiskName, updateDiskDetail.DiskName, ignoreCase: true) == 0);

                            // A failure here is only logged and the loop continues, so the restore
                            // goes ahead without those blob settings.
                            if (encryptedDisk != null && !PrepareEncryptedSourceBlob(encryptedDisk, opEncryptionSettingsCollection))
                            {
                                AzureLogger.Error("PrepareEncryptedVMRestore", "Error setting encryption settings on page blob [{0}]", encryptedDisk.strDiskLabel);
                            }
                        }
                    }
                }

                // Assigned even if no disk was encrypted, so vmInfo always receives the copied
                // list once this block runs.
                vmInfo.diskEncryptions = deepCopyDiskDetails;
                // Without parsable extension settings the method still succeeds. The restored VM
                // then gets the per-disk settings but no extension entry.
                if(adeExtension == null || adeExtension.Properties?.Settings == null)
                {
                    AzureLogger.Error("PrepareEncryptedVMRestore", "Failed to parse ADE extension.VM could be using ADE with AAD, continuing without extension...");
                }
                else
                {
                    if (vmInfo.extensions == null)
                    {
                        vmInfo.extensions = new List<VirtualMachineExtension>();
                    }

                    // Starts from the source VM's extension settings and replaces only the vault
                    // fields, so the other settings carry over as captured.
                    ADEExtensionSettings adeSettingsFromVmConfig = ADEExtensionSettings.FromJSON(adeExtension.Properties.Settings.ToString());
                    // Both the KEK vault id and the key vault id receive the same kvId, because
                    // one vault holds both keys here.
                    adeSettingsFromVmConfig.KekVaultResourceId = kvId;
                    adeSettingsFromVmConfig.KeyEncryptionKeyURL = kvEncryptionKeyUrl;
                    adeSettingsFromVmConfig.KeyVaultURL = kvUrl;
                    adeSettingsFromVmConfig.KeyVaultResourceId = kvId;

                    // The extension object from vmConfig is itself modified and appended. It is
                    // not copied first.
                    adeExtension.Location = vmInfo.strLocation;
                    adeExtension.Properties.Settings = adeSettingsFromVmConfig;

                    vmInfo.extensions.Add(adeExtension);
                }
            }

            // Also reached when neither key backup was given, which leaves vmInfo unchanged.
            return true;
        }

        /// <summary>
        /// Returns true both when nothing was changed and when the list was rebuilt. It also
        /// returns false for the skip cases, so false alone does not mean an error. Only an
        /// exception sets m_lastErrorString.
        /// </summary>
        private bool UpdateDiskConfigForEmptyDataDisks(AzureVMConfiguration vmConfig, bool bRestoreAsManagedVM, 
            ref SVMInfoLib vmInfo)
        {
            try
            {
                bool bSkipCreationOfEmptyDataDisks = false;
                this.PIWrapper.getRegistryValue("bCreateEmptyDataDisksForRestore", ref bSkipCreationOfEmptyDataDisks);

                if (bSkipCreationOfEmptyDataDisks)
                {
                    AzureLogger.Debug("UpdateDiskConfigForEmptyDataDisks", "Additional setting [bCreateEmptyDataDisksForRestore] is set.");

                    List<DataDisk> vmConfigDataDisks = vmConfig.VirtualMachine?.Properties?.StorageProfile?.DataDisks;
                    if ((vmConfigDataDisks == null) || (vmConfigDataDisks.Count == 0))
                    {
                        AzureLogger.Debug("UpdateDiskConfigForEmptyDataDisks", "No data disks found for original VM [{0}]. Skipping creation of empty disks",
                            vmInfo.strDisplayName);
                        return false;
                    }

                    if (vmConfigDataDisks.Count == (vmInfo.diskList.Count - 1))
                    {
                        AzureLogger.Debug("UpdateDiskConfigForEmptyDataDisks", "There are no filtered data disks to create.  Skipping creation of empty disks");
                        return false;
                    }

                    // The OS disk is required because it goes first in the new list and, for
                    // unmanaged restores, supplies the storage account.
                    SDiskInfoLib osDisk = vmInfo.diskList.Find(disk => disk.isOSDisk);
                    if (osDisk == null)
                    {
                        AzureLogger.Error("UpdateDiskConfigForEmptyDataDisks", "Could not find os disk on disk list for VM [{0}].  Skipping creation of empty disks", vmInfo.strDisplayName);
                        return false;
                    }

                    // The rebuilt list is the OS disk followed by data disks in the order they
                    // appear in the source configuration.
                    List<SDiskInfoLib> updatedRestoreDiskList = new List<SDiskInfoLib>()
                    {
                        // Add os disk first
                        osDisk
                    };

                    AzureLogger.Debug("UpdateDiskConfigForEmptyDataDisks", "Updating VM Disk Configuration with empty disks for skipped data disks...");

                    foreach(DataDisk originalDataDisk in vmConfigDataDisks)
                    {
                        // Matching is by source disk name, ignoring case, so disks being restored
                        // keep their existing SDiskInfoLib objects.
                        SDiskInfoLib existingRestoreDisk = vmInfo.diskList.Find(disk => string.Compare(disk.strSourceDiskName, originalDataDisk.Name, true) == 0);
                        if (existingRestoreDisk != null)
                        {
                            AzureLogger.Debug("UpdateDiskConfigForEmptyDataDisks", "Found existing data disk [{0}], Lun [{1}] on restore list.",
                                existingRestoreDisk.strName, existingRestoreDisk.nUnitNumber);

                            // If disk is present and Lun for source disk if present use that value
                            if ((originalDataDisk?.Lun != null) && (existingRestoreDisk.nUnitNumber != originalDataDisk.Lun))
                            {
                                AzureLogger.Debug("UpdateDiskConfigForEmptyDataDisks", "Existing disk Lun [{0}] does not match original config Lun [{1}].  Changing to original config lun",
                                    existingRestoreDisk.nUnitNumber, originalDataDisk.Lun);
                                // The source LUN takes priority, so a restored disk lands at the
                                // same LUN it had on the source VM.
                                existingRestoreDisk.nUnitNumber = originalDataDisk.Lun ?? existingRestoreDisk.nUnitNumber;
                            }

                            updatedRestoreDiskList.Add(existingRestoreDisk);
                        }
                        else
                        {
                            // Find the origianl disk details from protected item details
                            AzureDiskDetail originalDisk = vmConfig.DiskDetails.Find(detail => string.Compare(detail.DiskName, originalDataDisk.Name, true) == 0);
                            // A source data disk with no matching disk detail is dropped from the
                            // rebuilt list rather than failing the restore.
                            if (string.IsNullOrEmpty(originalDisk?.DiskName))
                            {
                                AzureLogger.Debug("UpdateDiskConfigForEmptyDataDisks", "Could not find disk detail for disk [{0}]", originalDataDisk.Name);
                                continue;
                            }

                            SDiskInfoLib emptyDiskFromDetails = (originalDisk.IsManagedDisk)
                                ? new SDiskInfoLib(originalDisk.ManagedDisk, originalDisk.IsOsDisk, originalDataDisk.Lun ?? 0)
                                : new SDiskInfoLib(originalDisk.UnmanagedDisk, originalDisk.IsOsDisk, originalDataDisk.Lun ?? 0);

                            if (bRestoreAsManagedVM)
                            {
                                // Set managed disk Id to empty.  As we are NOT unmanaging the disk when restoring as managed VM, name of the disk is unique
                                emptyDiskFromDetails.strManagedDiskID = null;
                            }
                            else
                            {
                                // Update empty datadisk storage account to be same as OS disk as the storage account that was used in source VM
                                // for this data disk may not be available in restore.  Xplat only allows one storage account for the restore VM.
                                emptyDiskFromDetails.strStorageAccount = osDisk.strStorageAccount;
                                emptyDiskFromDetails.strName = null;
                                // Will be updated in UpdateVMDisks when creating page blob. If not set restore fails since media link points to storage account in original region.
                                // Updating media link to URI is updated in the page blob creation
                                emptyDiskFromDetails.strMediaLink = null;
                            }

                            AzureLogger.Debug("UpdateDiskConfigForEmptyDataDisks", "Adding empty data disk [{0}], Lun [{1}] to restore list",
                                emptyDiskFromDetails.strDiskLabel, emptyDiskFromDetails.nUnitNumber);

                            updatedRestoreDiskList.Add(emptyDiskFromDetails);
                        }
                    }

                    AzureLogger.Debug("UpdateDiskConfigForEmptyDataDisks", "Data disk details after adjustment");
                    _PrintDiskInfo(updatedRestoreDiskList);

                    // Replaces the whole list. Restore disks whose source name matches no source
                    // data disk are not carried over.
                    vmInfo.diskList = updatedRestoreDiskList;
                }
            }
            catch(Exception e)
            {
                // Any exception, including a null DiskDetails list, is caught here and turned into
                // a false return with the message recorded.
                AzureLogger.Error("UpdateDiskConfigForEmptyDataDisks", e.ToString());
                this.m_lastErrorString = e.Message.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Produces the lower-cased VM name, a dash and a local timestamp to the second. The
        /// one-second sleep comes first, so two back-to-back calls get different timestamps.
        /// </summary>
        private string _GenerateDataDiskNameForManagedVM(string strVMName)
        {
            // sleep 1 second to ensure datetime is different for subsequent disks
            Thread.Sleep(1000);
            return String.Format("{0}-{1}", strVMName.ToLower(), DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        }

        /// <summary>
        /// Logs each disk's fields between separator lines. A null list logs nothing, and the
        /// method always returns true.
        /// </summary>
        private bool _PrintDiskInfo(List<SDiskInfoLib> disks)
        {
            string strLocationString = "_PrintDiskInfo";
            if (disks != null)
            {
                AzureLogger.Debug(strLocationString, "================================================");
                foreach (var disk in disks)
                {
                    AzureLogger.Debug(strLocationString, "Display Name [{0}]", disk.strDiskLabel);
                    AzureLogger.Debug(strLocationString, "Name [{0}]", disk.strName);
                    AzureLogger.Debug(strLocationString, "diskSizeInGB [{0}]", disk.diskSizeInGB);
                    AzureLogger.Debug(strLocationString, "Controller Type [{0}]", disk.strControllerType);
                    AzureLogger.Debug(strLocationString, "Lun Number [{0}]", disk.nUnitNumber);
                    AzureLogger.Debug(strLocationString, "Resource Group [{0}]", disk.strResourceGroup);
                    AzureLogger.Debug(strLocationString, "Managed Diks ID [{0}]", disk.strManagedDiskID);
                    AzureLogger.Debug(strLocationString, "Storage Type [{0}]", disk.strStorageAccountType);
                    AzureLogger.Debug(strLocationString, "IsOSDisk [{0}]", disk.isOSDisk);
                    AzureLogger.Debug(strLocationString, "IsManagedDisk [{0}]", disk.isManagedDisk);
                    AzureLogger.Debug(strLocationString, "IsEncrypted [{0}]", disk.isEncrypted);
                    AzureLogger.Debug(strLocationString, "URI [{0}]", disk.strMediaLink);
                    AzureLogger.Debug(strLocationString, "Storage Account [{0}]", disk.strStorageAccount);
                    AzureLogger.Debug(strLocationString, "Container [{0}]", disk.strContainer);

                    AzureLogger.Debug(strLocationString, "-----");
                }
                AzureLogger.Debug(strLocationString, "================================================");
            }
            return true;
        }

        /// <summary>
        /// Sets vm.strAvailabilitySetId only when an existing set is found or a new one is created.
        /// A failed creation is logged but still returns true, so the restore goes ahead without a
        /// set. Only exceptions return false.
        /// </summary>
        private bool UpdateAvailabilitySetConfig(AzureVMConfiguration vmConfig, ref SVMInfoLib vm)
        {
            try
            {
                AzureLogger.debug("Updating Availability Set Configuration ...");
                // Nothing is done when the source VM had no availability set or its set has no id.
                AvailabilitySet restoreAvSet = vmConfig.AvailabilitySet;
                if (restoreAvSet?.Properties != null)
                {
                    // Availability set is present in original VM
                    // Reuse the same availability set if it is present under source VM's resource group
                    // With same name else create
                    if (!string.IsNullOrEmpty(restoreAvSet?.Id))
                    {
                        // The restore VM's resource group and region are where the set is looked
                        // up and where a new one is created.
                        string strDestResourceGroup = vm.strHostedService;
                        string strDestRegion = vm.strLocation;

                        SAvailabilitySetInfoLib restoreAvSetDetails = new SAvailabilitySetInfoLib();
                        // restoreAvSetDetails is filled even when false is returned. A non-empty
                        // Location then means a set of that name exists in the group but in
                        // another region.
                        if (IsAvailabilitySetPresent(restoreAvSet.Id, strDestResourceGroup, strDestRegion, ref restoreAvSetDetails))
                        {
                            AzureLogger.debug("Reusing existing Availability Set [{0}]", restoreAvSetDetails.Id);
                            vm.strAvailabilitySetId = restoreAvSetDetails.Id;
                        }
                        else
                        {
                            // Creation is on by default and turned off only when the setting is
                            // present and false.
                            bool bCreateAvSetIfMissing = true;
                            this.PIWrapper.getRegistryValue("bAzureCreateAvailabilitySet", ref bCreateAvSetIfMissing);
                            if (bCreateAvSetIfMissing) //create it if it doesn't exist
                            {
                                // The create body comes from the source set's configuration, with
                                // only its location changed to the restore region.
                                var newAvSet = vmConfig.AvailabilitySet.GetCreateBody();
                                if (newAvSet != null)
                                {
                                    newAvSet.Location = strDestRegion;

                                    // Update the availability set configuration
                                    string createdAvailabilitySetName = restoreAvSet.Name;
                                    // Avoids a name clash within the resource group by appending
                                    // the region with spaces removed. For example, "avset1"
                                    // restored to "East US" becomes "avset1_EastUS".
                                    if ((restoreAvSetDetails != null) && !string.IsNullOrEmpty(restoreAvSetDetails.Location))
                                    {
                                        // Already availability set with the same name exists under the same resource group but different location
                                        // Update the name to be unique within the same resource group
                                        createdAvailabilitySetName = String.Format("{0}_{1}", restoreAvSet.Name, strDestRegion.Replace(" ", ""));
                                        AzureLogger.debug("Availability set with same name [{0}] is already present in the resource group [{1}] at a different location [{2}]. Trying with name [{3}] ..."
                                            , restoreAvSet.Name, strDestResourceGroup, restoreAvSetDetails.Location, createdAvailabilitySetName);
                                    }

                                    // The last argument is passed as null.
                                    AvailabilitySetRESTOps availabilitySetRESTOps = new AvailabilitySetRESTOps(this.AzureConnection, this.AzureLogger, this, null);
                                    AvailabilitySet createdAvailabilitySet;
                                    // The id is assigned only when creation succeeds and returns a
                                    // non-empty id. Otherwise the VM keeps whatever availability
                                    // set id it had before.
                                    if (!availabilitySetRESTOps.CreateAvailabilitySet(strDestResourceGroup, createdAvailabilitySetName, newAvSet, out createdAvailabilitySet))
                                    {
                                        AzureLogger.error("Failed to create Availability set [{0}] in resource group [{1}] in location [{2}]"
                                            , createdAvailabilitySetName, strDestResourceGroup, strDestRegion);
                                    }
                                    else if (!string.IsNullOrEmpty(createdAvailabilitySet?.Id))
                                    {
                                        AzureLogger.debug("Associating Availability Set [{0}] with VM [{1}]", createdAvailabilitySet.Id, vm.strName);
                                        vm.strAvailabilitySetId = createdAvailabilitySet.Id;
                                    }

                                }
                            }
                            else
                            {
                                AzureLogger.debug("Availability set creation is disabled");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error(e.ToString());
                this.m_lastErrorString = e.Message.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike the availability-set step, a failed creation returns false here. The group is
        /// looked up and created in the resource group and name taken from the source group's id,
        /// not in the restore VM's resource group.
        /// </summary>
        private bool UpdateProximityPlacementGroupConfig(AzureVMConfiguration vmConfig, bool createIfMissing, ref SVMInfoLib vm)
        {
            var functionName = "UpdateProximityPlacementGroupConfig";
            try
            {
                AzureLogger.Debug(functionName, "Updating Proximity Placement Group Configuration...");
                ProximityPlacementGroup restoreProximityPlacementGroup = vmConfig.ProximityPlacementGroup;
                if (restoreProximityPlacementGroup?.Properties != null)
                {
                    // Proximity Placement Group present in original VM
                    // Check if the same proximity placement group with same name is present under the source VM's resource group
                    // If present reuse, else create [If Proximity Placement Group config is enabled] 
                    if (!string.IsNullOrEmpty(restoreProximityPlacementGroup?.Id))
                    {
                        var proximityPlacementGroupRESTOps = new ProximityPlacementGroupRESTOps(this.AzureConnection, this.AzureLogger, this, null);
                        // The source id is split into resource group and name, and both are used
                        // unchanged for lookup and creation.
                        var proximityPlacementGroupResourceInfoLib = AzureResourceManagement.parseResourceID(restoreProximityPlacementGroup.Id); // ID will be same for source and dest in same subscription
                        ProximityPlacementGroup proximityPlacementGroupDetails;
                        // A group that exists is reused only when its location matches the restore
                        // region, ignoring case. Otherwise the VM's group id is set to empty so
                        // the VM is placed outside any group.
                        if (proximityPlacementGroupRESTOps.Get(proximityPlacementGroupResourceInfoLib.resourceGroup, proximityPlacementGroupResourceInfoLib.resourcename,
                                out proximityPlacementGroupDetails))
                        {
                            if (String.Compare(proximityPlacementGroupDetails.Location, vm.strLocation, ignoreCase: true) == 0)
                            {
                                AzureLogger.Debug(functionName, "Reusing existing Proximity Placement Group [{0}]", proximityPlacementGroupDetails.Id);
                                vm.strProximityPlacementGroupId = proximityPlacementGroupDetails.Id;
                            }
                            else
                            {
                                // Skip reusing proximity placement group due to location mismatch
                                vm.strProximityPlacementGroupId = "";
                                AzureLogger.Debug(functionName, "Skipping assignment of Proximity Placement Group due to location mismatch. Source [{0}] Destination [{1}] Group ID [{2}]",
                                                                proximityPlacementGroupDetails.Location, vm.strLocation, proximityPlacementGroupDetails.Id);
                            }
                        }
                        else if (createIfMissing)
                        {
                            AzureLogger.Debug(functionName, "Creating Proximity Placement Group [{0}] in resource group [{1}] location [{2}]",
                                                            proximityPlacementGroupResourceInfoLib.resourcename, proximityPlacementGroupResourceInfoLib.resourceGroup, vm.strLocation);

                            // Creation happens only when the caller allows it. The body comes from
                            // the source group, with the location switched to the restore region
                            // and the source name kept.
                            ProximityPlacementGroup createProximityPlacementGroup = restoreProximityPlacementGroup.GetCreateBody();
                            if (createProximityPlacementGroup != null)
                            {
                                createProximityPlacementGroup.Location = vm.strLocation;
                                createProximityPlacementGroup.Name = restoreProximityPlacementGroup.Name;
                                ProximityPlacementGroup createdProximityPlacementGroup;
                                // Creates in the source group's resource group. The failure log
                                // below reports the VM's resource group instead.
                                if (!proximityPlacementGroupRESTOps.Create(proximityPlacementGroupResourceInfoLib.resourceGroup, proximityPlacementGroupResourceInfoLib.resourcename, 
                                    createProximityPlacementGroup, out createdProximityPlacementGroup))
                                {
                                    AzureLogger.Error(functionName, "Failed to create Proximity Placement Group [{0}] in resource group [{1}] in location [{2}]", restoreProximityPlacementGroup.Name, vm.strHostedService, vm.strLocation);
                                    return false;
                                }
                                else if (!string.IsNullOrEmpty(createdProximityPlacementGroup?.Id))
                                {
                                    AzureLogger.Debug(functionName, "Associating Proximity Placement Group [{0}] with VM [{1}]", createdProximityPlacementGroup.Id, vm.strName);
                                    vm.strProximityPlacementGroupId = createdProximityPlacementGroup.Id;
                                }
                            }
                        }
                        else
                        {
                            // The source group was not found and creation was not allowed, so the
                            // VM gets no proximity placement group. The method still returns true.
                            AzureLogger.Error(functionName, "Ignoring Proximity Placement Group configuration from source VM...");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error(functionName, e.ToString());
                this.m_lastErrorString = e.Message.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the setting into the ref flag. The return value reports only whether the read
        /// threw, not the flag's value.
        /// </summary>
        private bool IsAvailabilityZoneSkippedForRestore(ref bool bSkipAvailabilityZoneForRestore)
        {
            try
            {
                // The caller's initial value is kept if the setting is absent.
                this.PIWrapper.getRegistryValue("bAzureSkipAvailabilityZoneForRestore", ref bSkipAvailabilityZoneForRestore);
                if (bSkipAvailabilityZoneForRestore)
                {
                    AzureLogger.debug("Additional setting [bAzureSkipAvailabilityZoneForRestore] is set. Skipping Availability zone processing.");
                }
            }
            catch (Exception e)
            {
                AzureLogger.error(e.ToString());
                this.m_lastErrorString = e.Message.ToString();
                return false;
            }
            return true;
        }

        // Get the availability zones from source VM Config
        private bool _GetVMAvailabilityZonesFromConfig(string strDestLocation, string strVMConfigJSON, ref List<string> listRestoreVMAvailabilityZones)
        {
            string strMethodLocation = "_GetVMAvailabilityZones";
            try
            {
                AzureLogger.debug("Fetching VM Availability Zones for location [{0}]...", strDestLocation);
                bool bSkipAvailabilityZoneForRestore = false;
                // A failed read is ignored and zone processing goes on as if the skip setting were
                // off.
                if (IsAvailabilityZoneSkippedForRestore(ref bSkipAvailabilityZoneForRestore))
                {
                    if (bSkipAvailabilityZoneForRestore)
                    {
                        //Additional setting to skip availability zone processing is enabled.
                        // Hence return true with Zones as empty
                        // Restore VM will be outside availability zone
                        return true; 
                    }
                }

                // From here on every early false means no zones were chosen. The caller's list is
                // left as it was passed in.
                if (string.IsNullOrEmpty(strVMConfigJSON))
                {
                    AzureLogger.error("Source VM Configuration JSON is empty. Skipping availability zone computation...");
                    return false;
                }

                // Initialiaze parser
                CAzureLegacyConfigurationParser configParserVMConfig = new CAzureLegacyConfigurationParser(false);
                // Initialiaze properties
                if (!configParserVMConfig.LoadVMConfiguration(strVMConfigJSON))
                {
                    AzureLogger.debug("Failed to parse VM Configuration JSON [{0}]", strVMConfigJSON);
                    return false;
                }

                // Get the availability zone of backed up VM.
                List<string> listSourceVMAvailabilityZones = null;
                // The source VM's zones and location are both read from the parsed configuration.
                // A VM with no zones ends the computation with false.
                if (!configParserVMConfig.GetAvailabilityZones(ref listSourceVMAvailabilityZones))
                {
                    AzureLogger.error("No Availability Zones in source VM config file. Skipping availability zone computation...");
                    return false;
                }

                if (listSourceVMAvailabilityZones == null || listSourceVMAvailabilityZones.Count == 0)
                {
                    AzureLogger.error("No Availability Zones in source VM config file. Skipping availability zone computation...");
                    return false;
                }
                AzureLogger.debug("Availability Zones from source VM [{0}]", string.Join(",", listSourceVMAvailabilityZones));

                // Same-region restores take the source zones unchanged without querying the
                // region.
                if (string.Compare(configParserVMConfig.GetVMLocation(), strDestLocation, ignoreCase: true) == 0)
                {
                    AzureLogger.debug("VM is restored in the same region [{0}]. Using Availability zones [{1}] from source VM"
                        , strDestLocation, string.Join(",", listSourceVMAvailabilityZones));
                    // This replaces the caller's list reference with the source list instead of
                    // adding to it.
                    listRestoreVMAvailabilityZones = listSourceVMAvailabilityZones;
                }
                else
                {
                    // Check if passed location has the same availability zones
                    List<string> destLocationSupportedAvailabilityZones = new List<string>();
                    // Cross-region restores query which zones the destination region offers for VM
                    // SKUs.
                    if (!GetVMAvailabilityZonesInLocation(strDestLocation, ref destLocationSupportedAvailabilityZones))
                    {
                        AzureLogger.error("No Availability Zones in destination location [{0}]. Skipping availability zone computation...", strDestLocation);
                        return false;
                    }

                    if (destLocationSupportedAvailabilityZones.Count == 0)
                    {
                        AzureLogger.error("No Availability Zones in destination location [{0}]. Skipping availability zone computation...", strDestLocation);
                        return false;
                    }

                    AzureLogger.Debug(strMethodLocation, "Availability Zones in destination location[{0}] [{1}]", strDestLocation, string.Join(",", destLocationSupportedAvailabilityZones));
                    // Keeps the source zones the destination also offers, ignoring case and in
                    // source order. For example, source zones 1 and 3 with destination zones 1 and
                    // 2 give a list holding only 1. If no zones are shared, the list stays empty
                    // and true is still returned.
                    foreach (var destRegionSupportedAZ in listSourceVMAvailabilityZones)
                    {
                        // Already verified that AZ list is non-empty. Hence no need of additional null checks
                        if (destLocationSupportedAvailabilityZones.Contains(destRegionSupportedAZ, StringComparer.OrdinalIgnoreCase))
                        {
                            // Common availability zone in both source and destination server
                            listRestoreVMAvailabilityZones.Add(destRegionSupportedAZ);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("_GetVMAvailabilityZones Exception [{0}]", e.ToString());
                this.m_lastErrorString = e.Message.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lists the zones offered in a region by any VM SKU. Zones are appended without duplicates
        /// to the list the caller passes in, and that list is not cleared first. An exception
        /// returns false without setting m_lastErrorString.
        /// </summary>
        private bool GetVMAvailabilityZonesInLocation(string strLocation, ref List<string> listAvailabilityZones)
        {
            string methodTraceLocation = "GetVMAvailabilityZonesInLocation";
            try
            {
                // The OData filter is URL-encoded because it contains spaces and quotes, and it is
                // appended after the api-version value.
                string strOdataFilter = String.Format("location eq '{0}'", strLocation);
                strOdataFilter = WebUtility.UrlEncode(strOdataFilter);
                // With an empty location no filter is added, and the SKU list covers all
                // locations.
                string urlParameters = string.IsNullOrEmpty(strLocation) ? "2019-04-01" : String.Format("{0}&$filter={1}", "2019-04-01", strOdataFilter);
                string sUrlRequest = "providers/Microsoft.Compute/skus"; // List all resource skus in all locations
                string getResponse = "";

                AzureLogger.DebugLow(methodTraceLocation, "Calling REST API {0}?api-version={1}", sUrlRequest, urlParameters);
                // The final argument is passed as true. On failure the error output is logged from
                // getResponse.
                if (!InvokeRESTAPI(sUrlRequest, urlParameters, ref getResponse, true))
                {
                    AzureLogger.Error(methodTraceLocation, "REST API returned an error, Error output [{0}]", getResponse);
                    return false;
                }

                if (!string.IsNullOrEmpty(getResponse))
                {
                    // The SKU list contains several resource types, so only entries whose
                    // resourceType is virtualMachines are kept.
                    var vmSkus = JObject.Parse(getResponse)["value"].Where(vmSku => vmSku["resourceType"].ToString() == "virtualMachines");
                    AzureLogger.DebugLow(methodTraceLocation, "Found [{0}] VM Resource skus", vmSkus.Count());
                    foreach (var vmSku in vmSkus)
                    {
                        VmSkuResourceType sku = vmSku.ToObject<VmSkuResourceType>();
                        if (sku.locationInfo != null && sku.locationInfo.Count > 0)
                        {
                            // Only the first locationInfo entry of each SKU is read. With the
                            // location filter that entry is the requested region.
                            var availabilityZones = sku.locationInfo[0].zones;
                            if (availabilityZones != null && availabilityZones.Count > 0)
                            {
                                foreach (var availabilityZone in availabilityZones)
                                {
                                    // create a distinct list of availability zone
                                    if (!listAvailabilityZones.Contains(availabilityZone, StringComparer.OrdinalIgnoreCase))
                                    {
                                        AzureLogger.Debug(methodTraceLocation, "Adding distinct Availability Zone [{0}] in Location [{1}]", availabilityZone, strLocation);
                                        // Deduplication ignores case, so zones that differ only in
                                        // case are added once.
                                        listAvailabilityZones.Add(availabilityZone);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parsing or request exception ends the lookup with false. Zones already added
                // stay in the caller's list.
                AzureLogger.error("{0} Exception- {1}", methodTraceLocation, ex.ToString());
                return false;
            }

            return true;
        }
    }
}
