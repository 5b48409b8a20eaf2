/*
 * Reads a virtual machine's disk layout and disk-encryption state, and restores a VM from a
 * backed-up configuration. GetVMDiskDetails turns the VM model into one record per disk and
 * serializes the list to a JArray. GetDiskEncryptionsKeys collects encryption settings from the
 * disk-encryption extension, the disk model, managed-disk lookups or blob metadata. It then backs
 * up every referenced secret and key and returns them as JSON strings keyed by disk name.
 * RestoreVM adjusts the configuration, prepares encrypted and managed restores, then deploys. Most
 * failures record a message in m_lastErrorString and return false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Runtime.Serialization.Json;
using System.Web;
using System.Security;
using Microsoft.Azure;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Newtonsoft.Json.Linq;
using Microsoft.Azure.Management.Compute.Fluent;
using Newtonsoft.Json;
using Microsoft.Azure.Management.Storage.Fluent;
using Microsoft.Azure.Management.Storage.Version2016_01_01;

namespace AzureSDKWrapper
{
    partial class AzureResourceCompute : AzureResourceBase, AzureCommon.IAzureCompute
    {
        /// <summary>
        /// Builds encryption settings for an unmanaged disk from the JSON held in its blob's
        /// "DiskEncryptionSettings" metadata. It returns null unless "encryptionEnabled" reads
        /// "True" in any letter case; a missing key casts to null and fails that test. Only the
        /// first element of the "encryptionSettings" array is used. If an exception is raised after
        /// the object is created, that object is still returned with whatever fields had been set.
        /// </summary>
        private SEncryptionSettings GetUnManagedDiskEncryptions(JObject encrSettings)
        {
            SEncryptionSettings diskEncryptionSettings = null;
            try
            {
                if (String.Compare((string)encrSettings["encryptionEnabled"], "True", true) == 0)
                {
                    diskEncryptionSettings = new SEncryptionSettings();
                    diskEncryptionSettings.bEnabled = true;
                    if (encrSettings["encryptionSettings"] != null &&
                        ((JArray)encrSettings["encryptionSettings"]).Count > 0)
                    {
                        JObject enc = ((JArray)encrSettings["encryptionSettings"])[0] as JObject;
                        diskEncryptionSettings.diskEncryptionKey = new SKeySettings() { strId = (string)enc["diskEncryptionKey"]["secretUrl"], strVaultId = (string)enc["diskEncryptionKey"]["sourceVault"]["id"] };
                        // The KEK is recorded only when it has a non-empty keyUrl and a
                        // sourceVault. Otherwise keyEncryptionKey stays null, and
                        // GetDiskEncryptionsKeys may later fill it with the extension's default
                        // KEK.
                        if (enc["keyEncryptionKey"] != null && !String.IsNullOrEmpty((string)enc["keyEncryptionKey"]["keyUrl"]) && enc["keyEncryptionKey"]["sourceVault"] != null)
                        {
                            diskEncryptionSettings.keyEncryptionKey = new SKeySettings() { strId = (string)enc["keyEncryptionKey"]["keyUrl"], strVaultId = (string)enc["keyEncryptionKey"]["sourceVault"]["id"] };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = String.Format("Failed to add key vault configuration, {0}", ex.Message);
                AzureLogger.error("Exception- {0}", ex.ToString());
            }
            return diskEncryptionSettings;
        }

        /// <summary>
        /// Returns true with arrayDiskDetails untouched when vm is null. Returns false, with
        /// m_lastErrorString set, if any lookup or parse throws. The OS disk is listed first,
        /// followed by the data disks in the order the VM model gives them.
        /// </summary>
        private bool GetVMDiskDetails(ref VirtualMachine vm, ref JArray arrayDiskDetails)
        {
            if (vm == null)
            {
                return true;
            }
            string logTag = "GetVMDiskDetails";
            try
            {
                List<SDiskInfoLib> diskList = new List<SDiskInfoLib>();
                if (vm.StorageProfile != null && vm.StorageProfile.OsDisk != null)
                {
                    OSDisk disk = vm.StorageProfile.OsDisk;
                    SDiskInfoLib sDiskInfoLib = new SDiskInfoLib();
                    // ParseMediaLink also returns a snapshot time, but this method does not use
                    // it.
                    string blobTmpSnapshotTime = "";

                    if (disk.Vhd != null)
                    {                        
                        sDiskInfoLib.strMediaLink = GetUnescapedUri(disk.Vhd.Uri);                        
                        // Splits the unescaped VHD URI into storage account, container and blob
                        // name. Those three parts are what GetBlobSize needs to read the size.
                        m_storage.ParseMediaLink(sDiskInfoLib.strMediaLink, out sDiskInfoLib.strStorageAccount, out sDiskInfoLib.strContainer, out sDiskInfoLib.strName, out blobTmpSnapshotTime);
                        sDiskInfoLib.strDiskLabel = disk.Name;                        
                        sDiskInfoLib.diskSizeInGB = m_storage.GetBlobSize(sDiskInfoLib.strStorageAccount, sDiskInfoLib.strContainer, sDiskInfoLib.strName);
                    }
                    else
                    {
                        // A disk with no VHD is treated as managed, so disk.ManagedDisk must be
                        // set. The resource group comes from the managed disk's resource ID and
                        // falls back to "" when the ID has none.
                        sDiskInfoLib.isManagedDisk = true;
                        sDiskInfoLib.strName = disk.Name;
                        sDiskInfoLib.strManagedDiskID = disk.ManagedDisk.Id;
                        sDiskInfoLib.strDiskLabel = disk.Name;
                        SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(sDiskInfoLib.strManagedDiskID);
                        sDiskInfoLib.strResourceGroup = resourceInfo.resourceGroup != null ? resourceInfo.resourceGroup : "";
                        // Size and SKU are taken from the VM model only when both are present.
                        // Otherwise the disk is fetched through the compute client by resource
                        // group and disk name. If that lookup yields nothing, the size is 0 and
                        // the account type is "".
                        if (disk.DiskSizeGB != null && disk.ManagedDisk?.StorageAccountType != null)
                        {
                            sDiskInfoLib.diskSizeInGB = disk.DiskSizeGB.Value;
                            sDiskInfoLib.strStorageAccountType = disk.ManagedDisk.StorageAccountType;
                        }
                        else
                        {
                            var managedDisk = GetComputeClient().Disks.Get(sDiskInfoLib.strResourceGroup, disk.Name);
                            sDiskInfoLib.diskSizeInGB = managedDisk?.DiskSizeGB ?? 0;                            
                            sDiskInfoLib.strStorageAccountType = managedDisk?.Sku?.Name ?? "";
                        }
                    }
                    
                    // The OS disk is always recorded as controller "ide", unit 0. Data disks are
                    // recorded as "scsi", with their LUN as the unit number.
                    sDiskInfoLib.strControllerType = "ide";
                    sDiskInfoLib.nUnitNumber = 0;
                    sDiskInfoLib.isOSDisk = true;
                    sDiskInfoLib.caching = disk.Caching.ToString();
                    diskList.Add(sDiskInfoLib);

                    if (vm.StorageProfile.DataDisks != null)
                    {
                        foreach (DataDisk ddisk in vm.StorageProfile.DataDisks)
                        {
                            SDiskInfoLib sDiskInfo = new SDiskInfoLib();
                            if (ddisk.Vhd != null)
                            {
                                sDiskInfo.strMediaLink = GetUnescapedUri(ddisk.Vhd.Uri);
                                string blobTmpSnapshotTimeDataDisk = "";
                                m_storage.ParseMediaLink(sDiskInfo.strMediaLink, out sDiskInfo.strStorageAccount, out sDiskInfo.strContainer, out sDiskInfo.strName, out blobTmpSnapshotTimeDataDisk);
                                sDiskInfo.diskSizeInGB = m_storage.GetBlobSize(sDiskInfo.strStorageAccount, sDiskInfo.strContainer, sDiskInfo.strName);
                                sDiskInfo.strDiskLabel = ddisk.Name;
                                // For unmanaged data disks, the account type is read from the
                                // storage account info. The unmanaged OS disk branch above leaves
                                // strStorageAccountType unset.
                                SStorageAccountInfoLib stinfo = m_storage.GetStorageAccountInfo(sDiskInfo.strStorageAccount, 0, 0);
                                sDiskInfo.strStorageAccountType = stinfo.strAccountType;
                            }
                            else
                            {
                                sDiskInfo.isManagedDisk = true;
                                sDiskInfo.strName = ddisk.Name;
                                sDiskInfo.strManagedDiskID = ddisk.ManagedDisk.Id;
                                sDiskInfo.strDiskLabel = ddisk.Name;
                                SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(sDiskInfo.strManagedDiskID);
                                sDiskInfo.strResourceGroup = resourceInfo.resourceGroup != null ? resourceInfo.resourceGroup : "";
                                if (ddisk.DiskSizeGB != null && ddisk.ManagedDisk?.StorageAccountType != null)
                                {
                                    sDiskInfo.diskSizeInGB = ddisk.DiskSizeGB.Value;
                                    sDiskInfo.strStorageAccountType = ddisk.ManagedDisk.StorageAccountType;
                                }
                                else
                                {
                                    var managedDisk = GetComputeClient().Disks.Get(sDiskInfo.strResourceGroup, ddisk.Name);
                                    sDiskInfo.diskSizeInGB = managedDisk?.DiskSizeGB ?? 0;
                                    sDiskInfo.strStorageAccountType = managedDisk?.Sku?.Name ?? "";
                                }
                            }

                            sDiskInfo.strControllerType = "scsi";
                            sDiskInfo.nUnitNumber = (int)ddisk.Lun;
                            sDiskInfo.caching = ddisk.Caching.ToString();
                            diskList.Add(sDiskInfo);
                        }
                    }
                }
                // If the VM has no storage profile or OS disk, the list stays empty and
                // arrayDiskDetails keeps its incoming value, yet the method still returns true.
                if (diskList.Count > 0)
                {
                    arrayDiskDetails = JToken.FromObject(diskList) as JArray;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = String.Format("Failed to fetch VM disk details, {0}", e.Message);
                AzureLogger.Error(logTag, "Exception- {0}", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Produces three JSON strings: per-disk encryption settings, DEK backups and KEK backups,
        /// the last two keyed by disk name. All three start as "" and stay "" when nothing is
        /// encrypted. It returns false when the encryption extension is not in the succeeded state
        /// or when any backup fails. A null vm returns true with empty outputs.
        /// </summary>
        private bool GetDiskEncryptionsKeys(ref VirtualMachine vm, out string diskEncryptions, out string dek, out string kek)
        {
            dek = "";
            kek = "";
            diskEncryptions = "";
            if (vm == null)
            {
                return true;
            }
            SKeySettings defaultKeyEncryptionKeyDetails = null;
            string vdTypeStr = "";
            if (vm.Resources != null)
            {
                foreach (VirtualMachineExtension resource in vm.Resources)
                {
                    // Any extension whose type contains "AzureDiskEncryption" and has settings is
                    // read. If several match, VolumeType comes from the last one. The default KEK
                    // is replaced only by a later extension that has a non-empty KEK URL.
                    if (resource.VirtualMachineExtensionType.Contains("AzureDiskEncryption") && resource.Settings != null)
                    {
                        if (String.Compare(resource.ProvisioningState, "succeeded", true) != 0)
                        {
                            AzureLogger.error("Found AzureDiskEncryption extension in failed state.");
                            m_lastErrorString = "Found AzureDiskEncryption extension in failed state.";
                            m_lastErrorCode = WrapperErrorCode.ERR_ADE_EXTENSION_STATUS_FAILED;
                            return false;
                        }

                        JObject keyEncrSettings = JObject.Parse(resource.Settings.ToString());
                        string kekUri = (string)keyEncrSettings["KeyEncryptionKeyURL"];
                        string keyVaultId = (string)keyEncrSettings["KeyVaultResourceId"];
                        vdTypeStr = (string)keyEncrSettings["VolumeType"];
                        if (!String.IsNullOrEmpty(kekUri))
                        {
                            defaultKeyEncryptionKeyDetails = new SKeySettings() { strId = kekUri, strVaultId = keyVaultId };
                        }
                        // A Linux extension with VolumeType "OS" only sets the error code.
                        // Processing continues, and the method can still return true with that
                        // code left set.
                        if (String.Compare(resource.VirtualMachineExtensionType, "AzureDiskEncryptionForLinux", true) == 0 && String.Compare(vdTypeStr, "OS", true) == 0)
                        {
                            m_lastErrorCode = WrapperErrorCode.ERR_ENCRYPTED_LINUX_OS_DISK;                            
                        }
                    }
                }
            }

            List<SDiskInfoLib> disksEncryptionDetails = new List<SDiskInfoLib>();

            // From here the code assumes vm.StorageProfile and its OS disk are present.
            // isManagedDisk starts as true, and only the blob-metadata branch resets it to false.
            OSDisk osDisk = vm.StorageProfile.OsDisk;
            SDiskInfoLib osDiskInfo = new SDiskInfoLib();
            osDiskInfo.isOSDisk = true;
            osDiskInfo.isManagedDisk = true;
            osDiskInfo.strName = osDisk.Name;
            // The source of encryption data is chosen in this order: the OS disk's own
            // EncryptionSettings, then a managed-disk lookup, then blob metadata. In the first
            // case no data disks are examined.
            if (osDisk.EncryptionSettings != null && osDisk.EncryptionSettings.Enabled == true)
            {
                DiskEncryptionSettings OSDiskEncryptionSettings = osDisk.EncryptionSettings;
                osDiskInfo.encryptionSettings = new SEncryptionSettings() { bEnabled = (OSDiskEncryptionSettings.Enabled == true), diskEncryptionKey = new SKeySettings() { strId = OSDiskEncryptionSettings.DiskEncryptionKey.SecretUrl, strVaultId = OSDiskEncryptionSettings.DiskEncryptionKey.SourceVault.Id } };
                if (OSDiskEncryptionSettings.KeyEncryptionKey != null && !string.IsNullOrEmpty(OSDiskEncryptionSettings.KeyEncryptionKey.KeyUrl))
                {
                    osDiskInfo.encryptionSettings.keyEncryptionKey = new SKeySettings() { strId = OSDiskEncryptionSettings.KeyEncryptionKey.KeyUrl, strVaultId = OSDiskEncryptionSettings.KeyEncryptionKey.SourceVault.Id };
                }

                if (osDiskInfo.encryptionSettings != null)
                {
                    disksEncryptionDetails.Add(osDiskInfo);
                }
            }
            else if (osDisk.ManagedDisk != null)
            {
                osDiskInfo.isManagedDisk = true;
                SResourceInfoLib resourceInfo = AzureResourceManagement.parseResourceID(osDisk.ManagedDisk.Id);
                // Settings are looked up by the resource group and name parsed from the managed
                // disk ID. A disk whose lookup returns null is left out of the list.
                osDiskInfo.encryptionSettings = GetManagedDiskEncryptions(resourceInfo.resourceGroup, resourceInfo.resourcename);
                if (osDiskInfo.encryptionSettings != null)
                {
                    disksEncryptionDetails.Add(osDiskInfo);
                }

                // Check for data disks
                foreach (DataDisk dataDisk in vm.StorageProfile.DataDisks)
                {
                    SDiskInfoLib dataDiskInfo = new SDiskInfoLib() { isManagedDisk = true, strName = dataDisk.Name, nUnitNumber = (int)dataDisk.Lun };
                    resourceInfo = AzureResourceManagement.parseResourceID(dataDisk.ManagedDisk.Id);
                    dataDiskInfo.encryptionSettings = GetManagedDiskEncryptions(resourceInfo.resourceGroup, resourceInfo.resourcename);
                    if (dataDiskInfo.encryptionSettings != null)
                    {
                        disksEncryptionDetails.Add(dataDiskInfo);
                    }
                }
            }
            else  // un-managed disks
            {
                // For unmanaged disks, encryption details live in the page blob's
                // "DiskEncryptionSettings" metadata. A blob without that key, or with an empty
                // value, adds no entry.
                CloudPageBlob pageBlob = m_storage.GetCloudPageBlob(osDisk.Vhd.Uri, false, false);
                if (pageBlob != null && pageBlob.Metadata != null && pageBlob.Metadata.ContainsKey("DiskEncryptionSettings"))
                {
                    AzureLogger.debug("Found disk encryption details for unmanaged OS disk");
                    string dekDetails = pageBlob.Metadata["DiskEncryptionSettings"];
                    if (!String.IsNullOrEmpty(dekDetails))
                    {
                        JObject encrSettings = JObject.Parse(dekDetails);
                        osDiskInfo.isManagedDisk = false;
                        osDiskInfo.strMediaLink = osDisk.Vhd.Uri;
                        osDiskInfo.encryptionSettings = GetUnManagedDiskEncryptions(encrSettings);
                        if (osDiskInfo.encryptionSettings != null)
                        {
                            disksEncryptionDetails.Add(osDiskInfo);
                        }
                    }
                }

                // Each data disk here must have a VHD. A data disk is added only when its own blob
                // carries non-empty encryption metadata that parses to enabled settings.
                foreach (DataDisk dataDisk in vm.StorageProfile.DataDisks)
                {
                    CloudPageBlob pageBlobDataDisk = m_storage.GetCloudPageBlob(dataDisk.Vhd.Uri, false, false);
                    SDiskInfoLib dataDiskInfo = new SDiskInfoLib();
                    if (pageBlobDataDisk != null && pageBlobDataDisk.Metadata != null && pageBlobDataDisk.Metadata.ContainsKey("DiskEncryptionSettings"))
                    {
                        string dekDetails = pageBlobDataDisk.Metadata["DiskEncryptionSettings"];
                        if (!String.IsNullOrEmpty(dekDetails))
                        {
                            JObject encrSettings = JObject.Parse(dekDetails);
                            dataDiskInfo.strName = dataDisk.Name;
                            dataDiskInfo.isOSDisk = false;
                            dataDiskInfo.isManagedDisk = false;
                            dataDiskInfo.strMediaLink = dataDisk.Vhd.Uri;
                            dataDiskInfo.encryptionSettings = GetUnManagedDiskEncryptions(encrSettings);
                            if (dataDiskInfo.encryptionSettings != null)
                            {
                                disksEncryptionDetails.Add(dataDiskInfo);
                            }
                        }
                    }
                }
            }

            // Enabled disks that lack a KEK inherit the extension's default KEK, unless VolumeType
            // is "Data" and the disk is the OS disk. Example: with VolumeType "All" and a KEK URL
            // on the extension, an OS disk that has only a DEK receives that KEK. With "Data", the
            // OS disk stays without one. Every disk that inherits shares the same SKeySettings
            // instance.
            foreach (SDiskInfoLib diskDetails in disksEncryptionDetails)
            {
                if (diskDetails.encryptionSettings != null && diskDetails.encryptionSettings.bEnabled && (diskDetails.encryptionSettings.keyEncryptionKey == null || string.IsNullOrEmpty(diskDetails.encryptionSettings.keyEncryptionKey.strId)))
                {
                    if (!(String.Compare(vdTypeStr, "Data", true) == 0 && diskDetails.isOSDisk))
                    {
                        if (defaultKeyEncryptionKeyDetails != null)
                        {
                            diskDetails.encryptionSettings.keyEncryptionKey = defaultKeyEncryptionKeyDetails;
                        }
                    }
                }
            }

            // Backup encryption secrets and keys
            Dictionary<string, string> bekDetails = new Dictionary<string, string>();
			Dictionary<string, string> kekDetails = new Dictionary<string, string>();            
            // Backs up each enabled disk's DEK and KEK through BackupKeyOrSecretRestAPI. The first
            // failure aborts the whole call with the resource-management error text, and all three
            // outputs stay "". Entries are keyed by disk name, so two disks with the same name
            // keep only the later backup.
            foreach (SDiskInfoLib diskDetails in disksEncryptionDetails)
            {
                if (diskDetails.encryptionSettings != null && diskDetails.encryptionSettings.bEnabled)
                {
                    SEncryptionSettings encrSettings = diskDetails.encryptionSettings;
                    if (encrSettings.diskEncryptionKey != null && !String.IsNullOrEmpty(encrSettings.diskEncryptionKey.strId))
                    {
                        AzureLogger.debug("Disk encryption is enabled for [{0}]. Backing up disk encryption, URL [{1}]", diskDetails.strName, encrSettings.diskEncryptionKey.strId);
                        string strDEKBkp = "";
                        if (!m_resourceManagement.BackupKeyOrSecretRestAPI(encrSettings.diskEncryptionKey.strId, ref strDEKBkp))
                        {
                            AzureLogger.error("Failed to backup disk encryption key details for disk [{0}]", diskDetails.strName);
                            m_lastErrorString = m_resourceManagement.GetLastErrorString();
                            return false;
                        }
                        if (!string.IsNullOrEmpty(strDEKBkp))
                        {
                            bekDetails[diskDetails.strName] = strDEKBkp;
                        }
                    }
                    if (encrSettings.keyEncryptionKey != null && !String.IsNullOrEmpty(encrSettings.keyEncryptionKey.strId))
                    {
                        AzureLogger.debug("Key encryption is enabled for [{0}]. Backing up Key encryption, URL [{1}]", diskDetails.strName, encrSettings.keyEncryptionKey.strId);
                        string strKEKBkp = "";
                        if (!m_resourceManagement.BackupKeyOrSecretRestAPI(encrSettings.keyEncryptionKey.strId, ref strKEKBkp))
                        {
                            AzureLogger.error("Failed to backup key encryption details for disk [{0}]", diskDetails.strName);
                            m_lastErrorString = m_resourceManagement.GetLastErrorString();
                            return false;
                        }
                        if (!string.IsNullOrEmpty(strKEKBkp))
                        {
                            kekDetails[diskDetails.strName] = strKEKBkp;
                        }
                    }
                }
            }

            //diskEncryptions
            if (disksEncryptionDetails.Count > 0)
            {
                // The settings list is always serialized when non-empty. dek and kek are set only
                // when at least one backup returned a non-empty string.
                diskEncryptions = JsonConvert.SerializeObject(disksEncryptionDetails);
                if(bekDetails.Count >0)
                    dek = JsonConvert.SerializeObject(bekDetails);
                if (kekDetails.Count > 0)
                    kek = JsonConvert.SerializeObject(kekDetails);
            }
            return true;
        }

        /// <summary>
        /// The steps run in a fixed order: build the VM object and resources from the
        /// configuration, prepare encrypted restore when either backup string is non-empty, then
        /// create managed disks or drop the OS disk entry, then deploy from osDisk. Any step that
        /// returns false stops the restore. An exception becomes m_lastErrorString and a false
        /// result.
        /// </summary>
        public bool RestoreVM(ref SVMInfoLib vm, string osDisk, string vmConfiguration, bool bCreatePublicIP, bool bIsInPlaceRestore, bool bRestoreAsManagedVM, bool bCleanupOnFailure, string dekBkp, string kekBkp, bool bCleanupStagingBlobs=false, bool bConvertFullVM = false)
        {
            try
            {
                // azureVM is passed by reference through configuration adjustment and on into
                // DeployVMFromOSDisk, so both steps work on the same object.
                VirtualMachine azureVM = new VirtualMachine(vm.strLocation, name: vm.strName);
                if (!CreateResourcesAndAdjustVMConfiguration(ref vmConfiguration, ref vm, ref azureVM, bIsInPlaceRestore, bRestoreAsManagedVM, bConvertFullVM))
                    return false;

                if (!String.IsNullOrEmpty(dekBkp) || !String.IsNullOrEmpty(kekBkp))
                {
                    if (!PrepareEncryptedVMRestore(vmConfiguration, ref vm, dekBkp, kekBkp))
                        return false;
                }

                if (bRestoreAsManagedVM)
                {
                    // The generation label shows "2" only when hyperVGeneration is exactly "V2";
                    // any other value, including null, is logged as "1".
                    AzureLogger.debug("Restoring VM [{0}] as a managed Gen {1} VM in Resource Group [{2}]", vm.strName, (vm.hyperVGeneration == "V2")? "2": "1", vm.strHostedService);

                    if (!PrepareManagedVMRestore(ref vm, bIsInPlaceRestore)) {
                        return false;
                    }
                }
                else
                {
                    // For an unmanaged restore, the first OS disk entry is removed from diskList.
                    // The break is required because changing a List during foreach makes the next
                    // iteration throw InvalidOperationException.
                    foreach (SDiskInfoLib diskinfo in vm.diskList)
                    {
                        if (diskinfo.isOSDisk)
                        {
                            vm.diskList.Remove(diskinfo);
                            break;
                        }
                    }
                }   
                
                // The OS disk is passed separately as osDisk, so diskList at this point holds what
                // the deploy step should attach besides it.
                if (!DeployVMFromOSDisk(ref vm, osDisk, bCreatePublicIP, bIsInPlaceRestore, ref azureVM, bRestoreAsManagedVM, bCleanupOnFailure, bCleanupStagingBlobs))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Converts every disk in vmInfo.diskList that has no managed disk ID into a managed disk
        /// with CreateManagedDiskFromBlob. Disks that already have an ID are only logged. The first
        /// failed conversion returns false, and disks converted before it are kept. An empty
        /// location is filled from the resource group's location before any disk is created.
        /// </summary>
        public bool PrepareManagedVMRestore(ref SVMInfoLib vmInfo, bool isInPlaceRestore = false)
        {
            try
            {
                // Premium storage compatibility depends only on the VM size, so it is computed
                // once and applied to every disk.
                bool bIsSizePremiumStV2Compatible = IsPremiumStorageCompatibleVMSize(vmInfo.strSize);
                if (String.IsNullOrEmpty(vmInfo.strLocation))
                {
                    vmInfo.strLocation = m_resourceManagement.GetResourceGroupLocation(vmInfo.strHostedService);
                }
                foreach (SDiskInfoLib diskInfo in vmInfo.diskList)
                {
                    if (String.IsNullOrEmpty(diskInfo.strManagedDiskID))
                    {
                        List<SDiskInfoLib> encrList = vmInfo.diskEncryptions;

                        // When IsKeyVaultEncryptionWithoutAAD is true, no encryption list is
                        // passed, so the managed disks are created without it.
                        if (IsKeyVaultEncryptionWithoutAAD(vmInfo))
                            encrList = null;

                        // For in-place restore use the disk's own resource group when it is known
                        string resourceGroupName = vmInfo.strHostedService;
                        if (isInPlaceRestore == true && !(String.IsNullOrEmpty(diskInfo.strResourceGroup)))
                        {
                            resourceGroupName = diskInfo.strResourceGroup;
                        }                        
                        // Each new disk receives the VM's Hyper-V generation and availability
                        // zones along with the chosen resource group and location.
                        if (!CreateManagedDiskFromBlob(diskInfo, vmInfo.strLocation, resourceGroupName, bIsSizePremiumStV2Compatible, isInPlaceRestore, hyperVGeneration: vmInfo.hyperVGeneration, encryptionInfo: encrList, availabilityZones: vmInfo.availabilityZones))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        AzureLogger.debug("Disk [{0}] is already a managed disk with ID [{1}]", diskInfo.strName, diskInfo.strManagedDiskID);
                    }
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.error("PrepareManagedVMRestore Exception- {0}", e.ToString());
                return false;
            }
            return true;
        }
    }
}
