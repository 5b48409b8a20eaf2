/*
 * Prepares the description of a VM being restored in Azure and fills in its placement. For
 * encrypted VMs, PrepareEncryptedVMRestore walks every encrypted disk and calls
 * InitEncryptionSettingsForKey. That method finds or creates a key vault in the destination
 * region, then reuses or restores the disk encryption secret and key encryption key from backup.
 * It rewrites the disk's key settings in place and adds an encryption extension entry to the VM.
 * UpdateDiskConfig, UpdateAvailabilitySetConfig and UpdateVMAvailabilityZoneConfig adjust data
 * disks, the availability set and availability zones on the same SVMInfoLib, which is passed by
 * ref. Failures set m_lastErrorString, and switches are read through TalleVik.getRegistryValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Configuration;


using Microsoft.Azure;
using Microsoft.Azure.KeyVault.Models;
using Microsoft.Azure.Management.Compute;
using Microsoft.Azure.Management.Compute.Models;
using Microsoft.Azure.Management.Network.Models;
using Microsoft.Azure.Management.Resources;
using Microsoft.Azure.Management.Resources.Models;
using Microsoft.Azure.Management.Storage;
using Microsoft.Azure.Management.Storage.Models;
using Microsoft.Azure.Management.KeyVault;

using Microsoft.Rest.Azure;
using Microsoft.Rest;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Management.Storage;
using Microsoft.WindowsAzure.Management.Storage.Models;
using Microsoft.WindowsAzure.Management.Compute;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Microsoft.WindowsAzure.Management.Network;
using Microsoft.WindowsAzure.Management.Network.Models;

using AzureSDKWrapper.AzureCommon;
using CVVSWrapperLibManaged;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;

namespace AzureSDKWrapper
{
    partial class AzureResourceCompute : AzureResourceBase, IAzureCompute
    {
        /// <summary>
        /// dekBkp and kekBkp are JSON objects keyed by disk name (strName), each value being that
        /// disk's backup string. On success vm.diskEncryptions and vm.extensions point at the
        /// destination vault and restored keys. Returns false on any parse, vault or restore
        /// failure, setting m_lastErrorString on most of those paths.
        /// </summary>
        bool PrepareEncryptedVMRestore(string configurationJson, ref SVMInfoLib vm, string dekBkp, string kekBkp)
        {
            // An absent configuration counts as success, so the restore goes on without any key
            // vault preparation.
            if (String.IsNullOrEmpty(configurationJson))
            {
                AzureLogger.debug("VM Configuration JSON is NOT present. Cannot prepare key vault for restore without having source configuration.");
                return true;
            }

            CAzureConfigurationParser parser = new CAzureConfigurationParser();
            // The parser's encryption settings, ADE extension and disk list all come from this
            // loaded configuration, so nothing below can run without it.
            if (!parser.LoadVMConfiguration(configurationJson))
                return false;

            // Encryption work runs only when at least one backup string is supplied; otherwise vm
            // is returned unchanged.
            if (!String.IsNullOrEmpty(dekBkp) || !String.IsNullOrEmpty(kekBkp))
            {
                AzureLogger.debug("Found Disk encryption settings. Verifying keyvault in selected region");
                JObject dekJObj = null;
                if (!String.IsNullOrEmpty(dekBkp))
                {
                    // DeserializeObject gives null for input such as the JSON literal null, and
                    // the cast expects a top-level JSON object keyed by disk name.
                    dekJObj = (JObject)JsonConvert.DeserializeObject(dekBkp);
                    if (dekJObj == null)
                    {
                        AzureLogger.error("Failed to deserialize disk encryption details");
                        m_lastErrorString = "Failed to deserialize disk encryption details";
                        return false;
                    }
                }

                JObject kekJObj = null;
                if (!String.IsNullOrEmpty(kekBkp))
                {
                    kekJObj = (JObject)JsonConvert.DeserializeObject(kekBkp);
                    if (kekJObj == null)
                    {
                        AzureLogger.error("Failed to deserialize key encryption details");
                        m_lastErrorString = "Failed to deserialize key encryption details";
                        return false;
                    }
                }

                // These values carry over between loop iterations, so the extension built after
                // the loop reflects the vault and KEK of the last encrypted disk processed. They
                // stay empty if no disk is encrypted.
                string createdKVId = string.Empty, createdKVURL = string.Empty, createdKEKURL = string.Empty;
                var diskEncryptionSettings = parser.GetEncryptionSettings();
                foreach (SDiskInfoLib oneDiskDetails in diskEncryptionSettings)
                {
                    if (oneDiskDetails.encryptionSettings != null && oneDiskDetails.encryptionSettings.bEnabled)
                    {
                        Vault createdKV = null; //kv can be same

                        // A disk name missing from the DEK backup object gives null here, and that
                        // null is passed on as the backup.
                        string dekBackup = dekJObj != null ? (string)dekJObj[oneDiskDetails.strName] : null;
                        AzureLogger.debug("Found disk encryption details for disk [{0}]", oneDiskDetails.strName);
                        // With bisDiskEncrKey true this rewrites diskEncryptionKey.strId and
                        // strVaultId through ref to the destination vault and secret. It also sets
                        // createdKV to that vault.
                        if (!InitEncryptionSettingsForKey(ref oneDiskDetails.encryptionSettings, vm.strHostedService, vm.strLocation, true, ref createdKV, dekBackup))
                        {
                            AzureLogger.error("Failed to setup encryption settings for the VM. Failing restore...");
                            m_lastErrorString = "Failed to setup encryption settings for the VM";
                            return false;
                        }

                        // createdKV is set at this point because InitEncryptionSettingsForKey
                        // leaves it unset only when bEnabled is false, and the loop guard already
                        // required bEnabled.
                        createdKVId = createdKV.Id;
                        createdKVURL = createdKV.Properties.VaultUri;

                        // A KEK is optional per disk: only disks with a non-empty entry in the KEK
                        // backup object get one. The first call has already rewritten
                        // diskEncryptionKey.strVaultId to the destination vault, so the KEK lookup
                        // finds that same vault and restores the key there.
                        if (kekJObj != null && kekJObj.HasValues)
                        {
                            string kekBackup = (string)kekJObj[oneDiskDetails.strName];
                            if (!String.IsNullOrEmpty(kekBackup))
                            {
                                AzureLogger.debug("Found key encryption key details for disk [{0}]", oneDiskDetails.strName);
                                if (!InitEncryptionSettingsForKey(ref oneDiskDetails.encryptionSettings, vm.strHostedService, vm.strLocation, false, ref createdKV, kekBackup))
                                {
                                    AzureLogger.error("Failed to setup encryption settings for the VM. Failing restore...");
                                    m_lastErrorString = "Failed to setup encryption settings for the VM";
                                    return false;
                                }

                                createdKVId = createdKV.Id;
                                createdKVURL = createdKV.Properties.VaultUri;
                                // This is the key id that InitEncryptionSettingsForKey wrote into
                                // keyEncryptionKey.strId: either the existing key's identifier or
                                // the restored one.
                                createdKEKURL = oneDiskDetails.encryptionSettings.keyEncryptionKey.strId;
                            }
                        }
                    }
                }

                // These are the same objects that were modified in the loop, so the VM carries the
                // destination key and vault ids, not the source ones.
                vm.diskEncryptions = diskEncryptionSettings;

                JObject jobjADEExtension = parser.GetADEExtension();
                if (jobjADEExtension == null)
                {
                    // A missing ADE extension is logged and not treated as a failure. Both the
                    // extension entry and the source blob preparation below are skipped in that
                    // case.
                    AzureLogger.Error("PrepareEncryptedVMRestore", "Failed to parse ADE extension.VM could be using ADE with AAD, continuing without extension...");
                }
                else
                {
                    if (vm.extensions == null)
                        vm.extensions = new List<SExtensionInfoLib>();

                    // kekVaultResourceId reuses the DEK vault id because the KEK is restored into
                    // that same vault. kekUrl stays empty when no disk had a KEK backup.
                    SEncryptionExtensionSettings encryptionExtSettings = new SEncryptionExtensionSettings
                    {
                        operation = (string)jobjADEExtension["encryptionOperation"],
                        keyVaultUrl = createdKVURL,
                        keyVaultResourceId = createdKVId,
                        keyEncryptionAlgorithm = (string)jobjADEExtension["keyEncryptionAlgorithm"],
                        volumeType = (string)jobjADEExtension["volumeType"],
                        kekUrl = createdKEKURL,
                        kekVaultResourceId = createdKVId
                    };

                    // Most fields are copied from the source extension, but location comes from
                    // the destination VM and autoUpgradeMinorVersion is forced to true.
                    SExtensionInfoLib extInfo = new SExtensionInfoLib
                    {
                        name = (string)jobjADEExtension["name"],
                        location = vm.strLocation,
                        forceUpdateTag = (string)jobjADEExtension["forceUpdateTag"],
                        typeHandlerVersion = (string)jobjADEExtension["typeHandlerVersion"],
                        type = (string)jobjADEExtension["type"],
                        autoUpgradeMinorVersion = true,
                        settings = encryptionExtSettings,
                        publisher = (string)jobjADEExtension["publisher"]
                    };

                    vm.extensions.Add(extInfo);

                    // Source blob preparation runs only when IsKeyVaultEncryptionWithoutAAD
                    // reports true for this vm, and only inside the branch where an ADE extension
                    // was found.
                    bool isKeyVaultEncryptionWithoutAAD = false;
                    if (vm.diskEncryptions != null)
                    {
                        isKeyVaultEncryptionWithoutAAD = IsKeyVaultEncryptionWithoutAAD(vm);
                    }

                    if (isKeyVaultEncryptionWithoutAAD)
                    {
                        foreach (var oneDisk in vm.diskList)
                        {
                            // Each restore disk is matched to its encryption entry by source disk
                            // name. Only the first match is used, and a disk with no match is
                            // skipped. A failed PrepareEncryptedSourceBlob stops the loop and
                            // fails the whole preparation.
                            List<SDiskInfoLib> diskList = vm.diskEncryptions?.Where(s => s.strName == oneDisk.strSourceDiskName).ToList<SDiskInfoLib>();
                            if (diskList != null && diskList.Count > 0 && diskList[0].encryptionSettings != null)
                            {
                                if (!PrepareEncryptedSourceBlob(oneDisk, diskList[0].encryptionSettings))
                                    return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Appends data disk entries built from the source configuration when the
        /// bCreateEmptyDataDisksForRestore setting is on; parser must already hold the loaded VM
        /// configuration. Returns true both when the setting is off and after adding disks. Returns
        /// false when disks already exist or on an exception.
        /// </summary>
        bool UpdateDiskConfig(ref SVMInfoLib vm, ref CAzureConfigurationParser parser, bool bRestoreAsManagedVM)
        {
            string strApi = "UpdateDiskConfig";
			
			try
            {
                bool bAddEmptyDisk = false;

                TalleVik wrapper = new TalleVik();

                // bAddEmptyDisk starts false and is updated through ref by getRegistryValue.
                wrapper.getRegistryValue("bCreateEmptyDataDisksForRestore", ref bAddEmptyDisk);
                if(bAddEmptyDisk)
                {
                    AzureLogger.Debug(strApi, "Additional setting [bCreateEmptyDataDisksForRestore] is set.");

                    // More than one entry means data disks exist beyond the OS disk. The false
                    // result here is a skip signal and does not set m_lastErrorString.
                    if(vm.diskList.Count > 1)
                    {
                        AzureLogger.Debug(strApi, "Data disks already seem to be present. Skipping creation of empty disks");
                        return false;
                    }

                    AzureLogger.Debug(strApi, "Updating VM Disk Configuration with empty data disks ...");

                    List<SDiskInfoLib> destDisks = new List<SDiskInfoLib>();
                    // Sizes, LUNs, controller and storage types are kept from the source entries.
                    // The names, links and ids that refer to source disks are replaced below.
                    List<SDiskInfoLib> diskDetails = parser.GetVMDiskConfiguration();

                    List<SDiskInfoLib> dataDisks = new List<SDiskInfoLib>();
 
                    string strStorageAccount = "";
                    // The OS disk must come before the data disks in this list. Otherwise an
                    // unmanaged data disk listed earlier copies an empty storage account name.
                    foreach (SDiskInfoLib oneDiskDetails in diskDetails)
                    {
                        //cache the osdisk storage account
                        if (oneDiskDetails.isOSDisk)
                        {
                            strStorageAccount = oneDiskDetails.strStorageAccount;
                            continue;
                        }

                        //data disk
                        if (bRestoreAsManagedVM)
                        {
                            oneDiskDetails.strManagedDiskID = "";
                            // Each managed data disk gets a fresh timestamped name; the one-second
                            // sleep inside the generator keeps names distinct when several disks
                            // are renamed in a row.
                            oneDiskDetails.strName = _GenerateDataDiskNameForManagedVM(vm.strName);
                            oneDiskDetails.strStorageAccount = "";
                            oneDiskDetails.strContainer = "";
                            oneDiskDetails.strMediaLink = "";
                        }
                        else
                        {
                            // Unmanaged data disks are blanked and placed in the OS disk's storage
                            // account cached above.
                            oneDiskDetails.strMediaLink = "";
                            oneDiskDetails.strName = "";
                            oneDiskDetails.strManagedDiskID = "";
                            oneDiskDetails.strStorageAccount = strStorageAccount;
                        }
                        
                        dataDisks.Add(oneDiskDetails);
                    }

                    AzureLogger.Debug(strApi, "Data disk details after adjustment");
                    _PrintDiskInfo(dataDisks);

                    // New entries go after the existing OS disk entry, and vm.diskList is modified
                    // in place.
                    vm.diskList.AddRange(dataDisks);
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error(strApi, e.ToString());
                m_lastErrorString = e.Message.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a name as the lowercased VM name, a hyphen, and the local time as
        /// yyyyMMdd-HHmmss. For example, "MyVM" gives "myvm-" followed by the timestamp. Because
        /// the timestamp has one-second resolution, sleeping one second first stops two
        /// back-to-back calls from returning the same name.
        /// </summary>
        private string _GenerateDataDiskNameForManagedVM(string strVMName)
        {
            Thread.Sleep(1000);
            var newName = String.Format("{0}-{1}", strVMName.ToLower(), DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            return newName;
        }

        /// <summary>
        /// Writes each disk's fields between separator lines at debug level. A null list logs
        /// nothing, and the result is always true.
        /// </summary>
        private bool _PrintDiskInfo(List<SDiskInfoLib> disks)
        {
            string strApi = "_PrintDiskInfo";

            if (disks != null)
            {
                AzureLogger.Debug(strApi, "================================================");
                foreach (var disk in disks)
                {
                    AzureLogger.Debug(strApi, "Name [{0}]", disk.strName);
                    AzureLogger.Debug(strApi, "diskSizeInGB [{0}]", disk.diskSizeInGB);
                    AzureLogger.Debug(strApi, "Controller Type [{0}]", disk.strControllerType);
                    AzureLogger.Debug(strApi, "Lun Number [{0}]", disk.nUnitNumber);
                    AzureLogger.Debug(strApi, "Resource Group [{0}]", disk.strResourceGroup);
                    AzureLogger.Debug(strApi, "Managed Diks ID [{0}]", disk.strManagedDiskID);
                    AzureLogger.Debug(strApi, "Storage Type [{0}]", disk.strStorageAccountType);
                    AzureLogger.Debug(strApi, "IsOSDisk [{0}]", disk.isOSDisk);
                    AzureLogger.Debug(strApi, "IsManagedDisk [{0}]", disk.isManagedDisk);
                    AzureLogger.Debug(strApi, "IsEncrypted [{0}]", disk.isEncrypted);
                    AzureLogger.Debug(strApi, "URI [{0}]", disk.strMediaLink);
                    AzureLogger.Debug(strApi, "Storage Account [{0}]", disk.strStorageAccount);
                    AzureLogger.Debug(strApi, "Container [{0}]", disk.strContainer);
                    AzureLogger.Debug(strApi, "-----");
                }

                AzureLogger.Debug(strApi, "================================================");
            }

            return true;
        }

        /// <summary>
        /// Carries the source VM's availability set over to the destination resource group. A
        /// same-named set in the destination location is reused; otherwise, if the
        /// bAzureCreateAvailabilitySet setting allows, a new set is created from the source set's
        /// settings. A failed creation is only logged: the method still returns true with
        /// vm.strAvailabilitySetId unchanged. False comes only from an exception.
        /// </summary>
        private bool UpdateAvailabilitySetConfig(ref SVMInfoLib vm, ref CAzureConfigurationParser parser, bool bRestoreAsManagedVM)
        {
            try
            {
                AzureLogger.debug("Updating Availability Set Configuration ...");
                string strAvailabilitySetId = parser.GetAvailabilitySetId();
                if (!String.IsNullOrEmpty(strAvailabilitySetId))
                {
                    string resourceGroup = vm.strHostedService;
                    string strLocation = vm.strLocation;
                    // IsAvailabilitySetPresent fills this in. Location is set whenever a set with
                    // the source name exists in the group, and Id is set only when that location
                    // matches the destination. A non-empty Location after a false result therefore
                    // means a name clash in another region.
                    SVMAvailabilitySetInfoLib destAvailabilitySetInfo = new SVMAvailabilitySetInfoLib(); // availability set in destination

                    // check if the availability exists in the destination. if present use that, else create a new availability set
                    if (IsAvailabilitySetPresent(strAvailabilitySetId, resourceGroup, strLocation, ref destAvailabilitySetInfo))
                    {
                        AzureLogger.debug("Reusing existing Availability Set [{0}]", destAvailabilitySetInfo.Id);
                        vm.strAvailabilitySetId = destAvailabilitySetInfo.Id;
                    }
                    else
                    {
                        // Starts true, so a set is created unless getRegistryValue changes it to
                        // false.
                        bool bCreateAvailabilitySet = true;
                        TalleVik wrapper = new TalleVik();
                        wrapper.getRegistryValue("bAzureCreateAvailabilitySet", ref bCreateAvailabilitySet);

                        if (bCreateAvailabilitySet)
                        {
                            string strNewAvailabilitySetID = "";
                            SResourceInfoLib srcAvailabilitySetResource = AzureResourceManagement.parseResourceID(strAvailabilitySetId);
                            SVMAvailabilitySetInfoLib srcAvailabilitySetInfo = parser.GetAvailabilitySetConfiguration();
                            // Without source availability set details nothing is created, and the
                            // VM is restored without a set.
                            if (srcAvailabilitySetInfo != null)
                            {
                                srcAvailabilitySetInfo.Location = strLocation;

                                string availabilitySetName = srcAvailabilitySetResource.resourcename;
                                // An availability set with the same name may already exist in the resource group at a different location.
                                // In that case the name is changed for restoring to another region.
                                if(destAvailabilitySetInfo != null && !String.IsNullOrEmpty(destAvailabilitySetInfo.Location))
                                {
                                    // For example, source set "avset1" restored to "West US" is
                                    // retried as "avset1_WestUS", with spaces removed from the
                                    // location.
                                    availabilitySetName = String.Format("{0}_{1}", srcAvailabilitySetResource.resourcename, strLocation.Replace(" ", ""));
                                    AzureLogger.debug("Availability set with same name [{0}] is already present in the resource group [{1}] at a different location [{2}]. Trying with name [{3}] ...", srcAvailabilitySetResource.resourcename, resourceGroup, destAvailabilitySetInfo.Location, availabilitySetName);
                                }

                                // A failure does not return here. The id stays empty, so the
                                // association below is skipped.
                                if (!CreateAvailabilitySet(availabilitySetName, resourceGroup, strLocation, srcAvailabilitySetInfo, bRestoreAsManagedVM, ref strNewAvailabilitySetID))
                                {
                                    AzureLogger.error("Failed to create Availability set [{0}] in resource group [{1}] in location [{2}]", srcAvailabilitySetResource.resourcename, resourceGroup, strLocation);
                                }

                                if (!String.IsNullOrEmpty(strNewAvailabilitySetID))
                                {
                                    AzureLogger.debug("Associating Availability Set [{0}] with VM [{1}]", strNewAvailabilitySetID, vm.strName);
                                    vm.strAvailabilitySetId = strNewAvailabilitySetID;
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
            catch (Exception e)
            {
                AzureLogger.error(e.ToString());
                m_lastErrorString = e.Message.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates or updates the set using the source's fault and update domain counts and tags,
        /// with the location the caller placed in availabilitySetInfo. Managed restores use the
        /// "Aligned" SKU and unmanaged ones "Classic", since Azure requires Aligned sets for VMs
        /// with managed disks. A null result still returns true with strNewAvailabilitySetID
        /// untouched, so callers check the id, not just the return value.
        /// </summary>
        private bool CreateAvailabilitySet(String strAvailabilitySetName,
                                            String strDestinationResourceGroup,
                                            String strDestinationLocation,
                                            SVMAvailabilitySetInfoLib availabilitySetInfo,
                                            bool bRestoreAsManagedVM,
                                            ref string strNewAvailabilitySetID)
        {
            string strApi = "CreateAvailabilitySet";

            try
            {
                AzureLogger.debug("Creating Availability set [{0}] in resource group [{1}] in location [{2}]...", strAvailabilitySetName, strDestinationResourceGroup, strDestinationLocation);

                var computeClient = GetComputeClient();
                var availabilitySetClient = computeClient.AvailabilitySets;

                Microsoft.Azure.Management.Compute.Models.AvailabilitySet createServerParameters = new Microsoft.Azure.Management.Compute.Models.AvailabilitySet
                {
                    Location = availabilitySetInfo.Location,
                    PlatformFaultDomainCount = availabilitySetInfo.PlatformFaultDomainCount,
                    PlatformUpdateDomainCount = availabilitySetInfo.PlatformUpdateDomainCount,
                    Sku = new Microsoft.Azure.Management.Compute.Models.Sku(bRestoreAsManagedVM ? "Aligned" : "Classic"),
                    Tags = availabilitySetInfo.Tags
                };

                var newAvailabilitySet = availabilitySetClient.CreateOrUpdate(strDestinationResourceGroup, strAvailabilitySetName, createServerParameters);
                if (newAvailabilitySet != null)
                {
                    strNewAvailabilitySetID = newAvailabilitySet.Id;
                    AzureLogger.debug("Successfully Created Availability Set [{0}]", strNewAvailabilitySetID);
                }
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.Error(strApi, "Exception - [{0}].", e.Message.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false for unmanaged restores as a skip signal, without setting
        /// m_lastErrorString. Zones are assigned only when the helper succeeds with a non-empty
        /// list. A helper failure, such as no zones at the source, still ends in true with
        /// vm.availabilityZones unchanged.
        /// </summary>
        bool UpdateVMAvailabilityZoneConfig(ref SVMInfoLib vm, string strVMConfigJSON, bool bRestoreAsManagedVM)
        {
            try
            {
                if (!bRestoreAsManagedVM)
                {
                    AzureLogger.Debug("UpdateVMAvailabilityZoneConfig", "Availability Zones are supported only for Managed VMs.Skipping Zone association...");
                    return false;
                }

                AzureLogger.debug("Updating Availability Zone Configuration ...");
                List<string> listLocationZones = new List<string>();
                if (_GetVMAvailabilityZonesFromConfig(vm.strLocation, strVMConfigJSON, ref listLocationZones) && listLocationZones != null && listLocationZones.Count > 0)
                {
                    AzureLogger.debug("Associating Availability Zones [{0}] with VM [{1}]", string.Join(",", listLocationZones), vm.strName);
                    vm.availabilityZones = listLocationZones;
                }
            }
            catch (Exception e)
            {
                AzureLogger.error(e.ToString());
                m_lastErrorString = e.Message.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// The return value reports only whether the setting could be read; the skip decision is
        /// returned through the ref parameter, so callers must check both.
        /// </summary>
        bool IsAvailabilityZoneSkippedForRestore(ref bool bSkipAvailabilityZoneForRestore)
        {
            try
            {
                TalleVik wrapper = new TalleVik();

                wrapper.getRegistryValue("bAzureSkipAvailabilityZoneForRestore", ref bSkipAvailabilityZoneForRestore);

                if (bSkipAvailabilityZoneForRestore)
                {
                    AzureLogger.debug("Additional setting [bAzureSkipAvailabilityZoneForRestore] is set. Skipping Availability zone processing.");
                }
            }
            catch (Exception e)
            {
                AzureLogger.error(e.ToString());
                m_lastErrorString = e.Message.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works out which zones the restored VM should use. In the same region the source zones
        /// are copied as they are. In another region only the source zones that the destination
        /// also offers are kept, in source order and compared case-insensitively. For example,
        /// source ["1","3"] against destination ["1","2"] gives ["1"]. When the skip setting is on
        /// it returns true with the list untouched, so the caller assigns no zones.
        /// </summary>
        bool _GetVMAvailabilityZonesFromConfig(string strDestLocation, string strVMConfigJSON, ref List<string> listRestoreVMAvailabilityZones)
        {
            string strApi = "_GetVMAvailabilityZones";
            try
            {
                AzureLogger.debug("Fetching VM Availability Zones for location [{0}]...", strDestLocation);

                bool bSkipAvailabilityZoneForRestore = false;
                // If the setting cannot be read, processing continues as if zones were not
                // skipped.
                if (IsAvailabilityZoneSkippedForRestore(ref bSkipAvailabilityZoneForRestore))
                {
                    if (bSkipAvailabilityZoneForRestore)
                    {
                        return true;
                    }
                }

                if (String.IsNullOrEmpty(strVMConfigJSON))
                {
                    AzureLogger.error("Source VM Configuration JSON is empty. Skipping availability zone computation...");
                    return false;
                }

                CAzureConfigurationParser parser = new CAzureConfigurationParser();
                if (!parser.LoadVMConfiguration(strVMConfigJSON))
                {
                    AzureLogger.debug("Failed to parse VM Configuration JSON [{0}]", strVMConfigJSON);
                    return false;
                }

                List<string> listSrcVMAvailabilityZones = null;
                if (!parser.GetAvailabilityZones(ref listSrcVMAvailabilityZones))
                {
                    AzureLogger.error("No Availability Zones in source VM config file. Skipping availability zone computation...");
                    return false;
                }
                if (listSrcVMAvailabilityZones == null || listSrcVMAvailabilityZones.Count == 0)
                {
                    AzureLogger.error("No Availability Zones in source VM config file. Skipping availability zone computation...");
                    return false;
                }

                AzureLogger.debug("Availability Zones from source VM [{0}]", String.Join(",", listSrcVMAvailabilityZones));
                // The region comparison ignores case but otherwise needs identical strings, so a
                // different spelling of the same region falls through to the cross-region path.
                if (String.Compare(parser.GetVMLocation(), strDestLocation, true) == 0)
                {
                    AzureLogger.debug("VM is restored in the same region [{0}]. Using Availability zones [{1}] from source VM", strDestLocation, String.Join(",", listSrcVMAvailabilityZones));
                    // This replaces the caller's list reference, whereas the cross-region path
                    // below appends to the list passed in, which therefore must not be null.
                    listRestoreVMAvailabilityZones = listSrcVMAvailabilityZones;
                }
                else
                {
                    List<string> listDestVMAvailabilityZones = new List<string>();
                    if (!GetVMAvailabilityZonesInLocation(strDestLocation, ref listDestVMAvailabilityZones))
                    {
                        AzureLogger.error("No Availability Zones in destination location [{0}]. Skipping availability zone computation...", strDestLocation);
                        return false;
                    }
                    if (listDestVMAvailabilityZones.Count == 0)
                    {
                        AzureLogger.error("No Availability Zones in destination location [{0}]. Skipping availability zone computation...", strDestLocation);
                        return false;
                    }

                    AzureLogger.Debug(strApi, "Availability Zones in destination location[{0}] [{1}]", strDestLocation, String.Join(",", listDestVMAvailabilityZones));
                    foreach (string availabilityZone in listSrcVMAvailabilityZones)
                    {
                        if (listDestVMAvailabilityZones.Contains(availabilityZone, StringComparer.OrdinalIgnoreCase))
                        {
                            listRestoreVMAvailabilityZones.Add(availabilityZone);
                        }
                    }        
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("_GetVMAvailabilityZones Exception [{0}]", e.ToString());
                m_lastErrorString = e.Message.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Queries the Compute resource SKU REST API for one location and appends every distinct
        /// zone name found on virtual machine SKUs to listAvailabilityZones, without clearing it
        /// first. For example, SKUs with zones [1,2] and [2,3] add 1, 2 and 3 once each. Returns
        /// false on a REST error or exception.
        /// </summary>
        bool GetVMAvailabilityZonesInLocation(string strLocation, ref List<string> listAvailabilityZones)
        {
            string strApi = "GetVMAvailabilityZonesInLocation";
            try
            {
                string skusApiVersion = "2019-04-01";
                string filter = String.Format("location eq '{0}'", strLocation);
                // The filter is URL-encoded because it contains spaces and quotes and travels
                // inside the query string.
                filter = WebUtility.UrlEncode(filter);

                // As the debug line shows, this value is placed after api-version=, so the $filter
                // rides along as an extra query parameter. An empty location sends no filter,
                // which queries SKUs for all locations.
                string api_version = String.IsNullOrEmpty(strLocation) ? skusApiVersion : String.Format("{0}&$filter={1}", skusApiVersion, filter);
                string strRequest = "providers/Microsoft.Compute/skus";
                string resultString = "";

                AzureLogger.DebugLow(strApi, "Calling REST API {0}?api-version={1}", strRequest, api_version); 
                if (!InvokeRESTAPI(strRequest, api_version, ref resultString, true))
                {
                    AzureLogger.Error(strApi, "REST API returned an error, Error output [{0}]", resultString);
                    return false;
                }

                if (!String.IsNullOrEmpty(resultString))
                {
                    // Only virtualMachines entries are kept; SKUs for other resource types, such
                    // as disks, are ignored.
                    var vmSkuJsons = JObject.Parse(resultString)["value"].Where(vmSku => ((string)vmSku["resourceType"]).ToString() == "virtualMachines");

                    AzureLogger.DebugLow(strApi, "Found [{0}] VM Resource skus", vmSkuJsons.Count());

                    // Iterate all VM skus
                    foreach (JToken vmSkuJson in vmSkuJsons)
                    {
                        VmSkuResourceType vmSku = vmSkuJson.ToObject<VmSkuResourceType>();

                        if (vmSku.locationInfo != null && vmSku.locationInfo.Count > 0)
                        {
                            // Only the first locationInfo entry of each SKU is read.
                            List<string> locationZones = vmSku.locationInfo[0].zones;
                            if (locationZones != null && locationZones.Count > 0)
                            {
                                foreach (string availabilityZone in locationZones)
                                {
                                    // The case-insensitive Contains keeps each zone once, even
                                    // when many SKUs list it or a zone appears in different case.
                                    if (!listAvailabilityZones.Contains(availabilityZone, StringComparer.OrdinalIgnoreCase))
                                    {
                                        AzureLogger.Debug(strApi, "Adding distinct Availability Zone [{0}] in Location [{1}]", availabilityZone, strLocation);
                                        listAvailabilityZones.Add(availabilityZone);
                                    }
                                }//for each zone in locationzones
                            }//for locationZones
                        }//for locationInfo
                    }//for each vm sku
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("{0} Exception- {1}", strApi, e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Points one disk's DEK (bisDiskEncrKey true) or KEK at a vault in restoreLocation. Vault
        /// names are tried in order: the source vault name, then source name plus location, then
        /// source name, location and lowercased subscription name. If none exists, a vault is
        /// created in resourcegroup under the last name tried. An existing secret or key with the
        /// source name and version is reused; otherwise keyBackup is restored. The chosen settings
        /// are rewritten in place and createdKV receives the vault id and URI.
        /// </summary>
        bool InitEncryptionSettingsForKey(ref SEncryptionSettings encryptionSettings, string resourcegroup, string restoreLocation
            , Boolean bisDiskEncrKey, ref Vault createdKV, string keyBackup)
        {
            string api = "AzureResourceCompute.InitEncryptionSettings";
            String key_id = "", vaultId = "", vaultURL = "";

            // Disabled settings succeed without changes and leave createdKV unset.
            if (!encryptionSettings.bEnabled) //ADE disabled
                return true;
            try
            {
                // The vault name always comes from diskEncryptionKey.strVaultId, even for the KEK
                // call. After the DEK pass has rewritten that id, the KEK lookup resolves to the
                // DEK's destination vault.
                SResourceInfoLib sourceKeyVaultResource = AzureResourceManagement.parseResourceID(encryptionSettings.diskEncryptionKey.strVaultId);
                AzureLogger.debug("Checking for keyvault [{0}] in location [{1}]", sourceKeyVaultResource.resourcename, restoreLocation);
                var keyvaultInRestoreResourceGroup = GetKeyVaultInLocation(restoreLocation, sourceKeyVaultResource.resourcename);

                // For example, source vault "myvault" and location "eastus" give "myvaulteastus",
                // cleaned and capped at 24 characters by GetValidKeyVaultName.
                string restoreKvName = String.Format("{0}{1}", sourceKeyVaultResource.resourcename, restoreLocation);//try a combination of source kv and destination region first
                restoreKvName = GetValidKeyVaultName(restoreKvName);
                if (keyvaultInRestoreResourceGroup == null)
                {
                    AzureLogger.debug("Checking for keyvault [{0}] in location [{1}]", restoreKvName, restoreLocation);
                    keyvaultInRestoreResourceGroup = GetKeyVaultInLocation(restoreLocation, restoreKvName);
                }
                if (keyvaultInRestoreResourceGroup == null)
                {
                    // For example, "myvault" with "eastus" and subscription "MySub" give
                    // "myvault-eastus-mysub" before cleaning. This name is also the one used if a
                    // vault must be created.
                    restoreKvName = String.Format("{0}-{1}-{2}", sourceKeyVaultResource.resourcename, restoreLocation, m_connection.GetSubscriptionName().ToLower());//try a combination of source kv, destination region and sub as last option
                    restoreKvName = GetValidKeyVaultName(restoreKvName);
                    AzureLogger.debug("Checking for keyvault [{0}] in location [{1}]", restoreKvName, restoreLocation);
                    keyvaultInRestoreResourceGroup = GetKeyVaultInLocation(restoreLocation, restoreKvName);
                }

                if (keyvaultInRestoreResourceGroup != null)
                {
                    AzureLogger.Debug(api, "Found keyvault in destination region, vault ID [{0}]", keyvaultInRestoreResourceGroup.Id);
                    vaultId = keyvaultInRestoreResourceGroup.Id;
                    // Properties of the generic resource is a JSON string here, so vaultUri is
                    // parsed out of it. The created-vault branch reads the typed VaultUri instead.
                    vaultURL = (string)JObject.Parse(keyvaultInRestoreResourceGroup.Properties)["vaultUri"];

                    SecretBundle existingDiskEncrKey;
                    KeyBundle existingKEK;
                    if (!IsKeyPresent(encryptionSettings, vaultURL, bisDiskEncrKey, out existingDiskEncrKey, out existingKEK))
                    {
                        AzureLogger.Debug(api, "{0} encryption key is not found in keyvault. Restoring from backup", bisDiskEncrKey ? "Disk" : "Key");
                    }
                    else
                    {
                        AzureLogger.Debug(api, "{0} encryption key is found in keyvault.", bisDiskEncrKey ? "Disk" : "Key");
                        // Reusing the existing object skips the restore. The DEK uses the secret's
                        // full Id and the KEK uses its key identifier.
                        key_id = bisDiskEncrKey ? existingDiskEncrKey.Id : existingKEK.KeyIdentifier.Identifier;
                    }
                }
                else
                {
                    AzureLogger.Debug(api, "Key vault is not found in destination region. Creating a keyvault with name [{0}]", restoreKvName);
                    // restoreKvName holds the third, subscription-suffixed candidate at this
                    // point, so a new vault always gets that name.
                    VaultGetResponse kv = m_resourceManagement.CreateOrUpdateKeyVault(resourcegroup, restoreKvName, restoreLocation);
                    if (kv == null)
                    {
                        m_lastErrorString = m_resourceManagement.GetLastErrorString();
                        AzureLogger.Error(api, "Failed to create key vault in region [{0}].", restoreLocation);
                        return false;
                    }
                    else
                    {
                        AzureLogger.Debug(api, "Successfully created key vault [{0}]", kv.Vault.Id);
                        vaultId = kv.Vault.Id;
                        vaultURL = kv.Vault.Properties.VaultUri;
                    }
                }

                // key_id is still empty when the vault was just created or the key was not found;
                // only then is the backup restored.
                if (String.IsNullOrEmpty(key_id))
                {
                    //restore secret/key
                    string selectedKey = bisDiskEncrKey ? encryptionSettings.diskEncryptionKey.strId : encryptionSettings.keyEncryptionKey.strId;
                    string restoredKeyOrSecret;
                    if (!m_resourceManagement.RestoreKeyOrSecretRestAPI(vaultURL, selectedKey, keyBackup, bisDiskEncrKey, out restoredKeyOrSecret))
                    {
                        m_lastErrorString = m_resourceManagement.GetLastErrorString();
                        AzureLogger.Error(api, "Failed to restore {0} to key vault [{1}].", bisDiskEncrKey ? "DEK" : "KEK", vaultId);
                        return false;
                    }
                    else
                    {
                        AzureLogger.Debug(api, "Successfully restored backup of {0} as [{1}]", bisDiskEncrKey ? "DEK" : "KEK", restoredKeyOrSecret);
                        key_id = restoredKeyOrSecret;
                    }
                }

                //update encryption settings
                if (bisDiskEncrKey)
                {
                    // Writing through the ref parameter changes the caller's disk entry, which is
                    // how the restored ids reach vm.diskEncryptions.
                    encryptionSettings.diskEncryptionKey.strId = key_id;
                    encryptionSettings.diskEncryptionKey.strVaultId = vaultId;
                }
                else
                {
                    encryptionSettings.keyEncryptionKey.strId = key_id;
                    encryptionSettings.keyEncryptionKey.strVaultId = vaultId;
                }

                // A fresh minimal Vault holding only Id and VaultUri, which are the two fields the
                // caller reads.
                createdKV = new Vault();
                createdKV.Id = vaultId;
                createdKV.Properties = new VaultProperties
                {
                    VaultUri = vaultURL
                };
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.Error(api, "Exception - [{0}].", e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns a candidate into a key vault name. It reads at most the first 24 characters, keeps
        /// letters, digits and hyphens, then trims trailing characters until the last is a letter
        /// or digit. For example, "kv.prod-west us-" becomes "kvprod-westus". Dropped characters
        /// still count toward the 24, because truncation happens before filtering. Callers must
        /// pass text with a letter or digit among its first 24 characters, since Last() is called
        /// on the filtered result.
        /// </summary>
        string GetValidKeyVaultName(string keyvaultName)
        {
            string validatedKVName = "";
            for (int i = 0; i < keyvaultName.Length && i < 24; i++)
            {
                char c = keyvaultName[i];
                if (Char.IsLetterOrDigit(c) || c == '-')
                {
                    validatedKVName += c;
                }
            }

            while (!Char.IsLetterOrDigit(validatedKVName.Last()))
            {
                validatedKVName = validatedKVName.Substring(0, validatedKVName.Length - 1);
            }            
            return validatedKVName;
        }

        /// <summary>
        /// Looks up a Microsoft.KeyVault vaults resource by name in a location. Exceptions are
        /// logged and turned into null, so to InitEncryptionSettingsForKey a lookup error looks the
        /// same as a missing vault and leads to the next candidate or to creation.
        /// </summary>
        GenericResourceExtended GetKeyVaultInLocation(string location, string vaultName)
        {
            string api = "AzureResourceCompute.GetKeyVault";

            try
            {
                return m_resourceManagement.GetResourceInLocation(location,
                                                                "vaults",
                                                                vaultName,
                                                                "Microsoft.KeyVault");
            }
            catch (Exception e)
            {
                AzureLogger.Error(api, "Exception - [{0}].", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Takes the key name and version from the source key URL and looks for the same name and
        /// version in the destination vault at keyvaultURL. The DEK is fetched as a secret and the
        /// KEK as a key. Both out values stay null whenever false is returned.
        /// </summary>
        bool IsKeyPresent(SEncryptionSettings encryptionSettings, string keyvaultURL, Boolean bIsDiskEncrKey,
            out SecretBundle secret, out KeyBundle kekBundle)
        {
            secret = null;
            kekBundle = null;
            string selectedKeyId = bIsDiskEncrKey ? encryptionSettings.diskEncryptionKey.strId : encryptionSettings.keyEncryptionKey.strId;
            try
            {
                string vaultBaseUrl = "", objectType = "", keyName = "", keyVersion = "";
                AzureResourceManagement.ParseKeyURL(selectedKeyId, ref vaultBaseUrl, ref objectType, ref keyName, ref keyVersion);

                if (bIsDiskEncrKey)
                {
                    secret = m_resourceManagement.GetKeyVaultSecret(keyvaultURL, keyName, keyVersion);
                    if (secret == null)
                    {
                        return false;
                    }
                }
                else
                {
                    kekBundle = m_resourceManagement.GetKeyVaultKEK(keyvaultURL, keyName, keyVersion);
                    if (kekBundle == null)
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("Exception - [{0}].", e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// A key setting is valid only when both its id and its vault id are non-empty.
        /// </summary>
        Boolean IsValidKey(SKeySettings key)
        {
            return !String.IsNullOrEmpty(key.strId) && !String.IsNullOrEmpty(key.strVaultId);
        }

        /// <summary>
        /// Looks up the set by the name taken from the source id, but in the destination resource
        /// group. Locations are compared case-insensitively. Returns true only when the set exists
        /// in strLocation; a set found elsewhere records just its Location. An exception is logged
        /// and returns false with destAvailabilitySetInfo untouched.
        /// </summary>
        bool IsAvailabilitySetPresent(String availabiilitySetId, String resourceGroup, String strLocation, ref SVMAvailabilitySetInfoLib destAvailabilitySetInfo)
        {
            try
            {
                SResourceInfoLib availabilitySetResource = AzureResourceManagement.parseResourceID(availabiilitySetId);
                AzureLogger.debug("Checking for Availability Set [{0}] in Resource group [{1}] Location [{2}]", availabilitySetResource.resourcename, resourceGroup, strLocation);

                var computeClient = GetComputeClient();
                var availabilitySetClient = computeClient.AvailabilitySets;

                var availabilitySet = availabilitySetClient.Get(resourceGroup, availabilitySetResource.resourcename);
                if (availabilitySet != null)
                {
                    destAvailabilitySetInfo.Location = availabilitySet.Location;
                    if (availabilitySet.Location.ToLower() == strLocation.ToLower())
                    {
                        destAvailabilitySetInfo.Id = availabilitySet.Id;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                AzureLogger.error("IsAvailabilitySetPresent Exception- {0}", e.Message.ToString());
            }

            return false;
        }
    }
}
