/*
 * Lists the VM sizes a region offers, collects a VM's configuration together with backups of its
 * disk encryption keys, and restores a VM from backed-up disks and configuration.
 * GetAvailableVMSizesInLocation queries the SKU REST endpoint and turns each usable
 * virtualMachines entry into an SVMSizeInfoLib. GetVMConfigAndKeyBackups calls
 * GetVMConfigurationForVM, which builds or reuses a cached configuration builder per VM. It then
 * calls GetDiskEncryptionsKeys, which first runs VerifyEncryptedDiskStatusIntegrity and then
 * gathers each disk's encryption settings from the VM model, the managed disk resource or the VHD
 * blob metadata before backing up the keys. RestoreVM runs resource creation, encryption
 * preparation, managed-disk preparation and deployment in that fixed order, stopping at the first
 * step that fails. Failures are reported through m_lastErrorString and m_lastErrorCode.
 */
using AzureSDKWrapper.AzureCommon;
using AzureSDKWrapper.AzureCommon.Compute.ManagedDisks;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace AzureSDKWrapper
{
    partial class AzureResourceCompute : AzureResourceBase, AzureCommon.IAzureCompute, AzureCommon.ILastErrorInfoCallback
    {
        /// <summary>
        /// Gets the vm sizes available for the location.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <returns>VM Info list.</returns>
        public List<SVMSizeInfoLib> GetAvailableVMSizesInLocation(string location)
        {
            // This list is returned on every path, including after a REST failure or an exception,
            // so callers get an empty or partly filled list and never null.
            List<SVMSizeInfoLib> lsSizes = new List<SVMSizeInfoLib>();

            try
            {
                // The api-version value also carries the rest of the query string: when a location
                // is given, the filter is appended to it, so the request ends in
                // api-version=...&$filter=... .
                string apiVersion = "2019-04-01";

                if (!string.IsNullOrEmpty(location))
                {
                    // The location is lowercased and quoted inside an OData-style expression, and
                    // the whole expression is then URL-encoded; for example "EastUS" becomes
                    // location eq 'eastus' before encoding. With a null or empty location no
                    // filter is added, and the response covers every region.
                    string filter = WebUtility.UrlEncode(string.Format("location eq '{0}'", location.ToLower()));
                    apiVersion += string.Format("&$filter={0}", filter);
                }

                var requestUrl = $"providers/Microsoft.Compute/skus";
                string vmSizesResult = "";
                AzureLogger.DebugDetailed(
                    sMethodName: nameof(GetAvailableVMSizesInLocation),
                    sMessage: $"Calling REST API {requestUrl}?api-version={apiVersion}");

                // A false return ends the method at once with an empty list. The response string
                // is read only when the call succeeds.
                if (!InvokeRESTAPI(
                    strRelativeURL: requestUrl,
                    strRESTAPIVersion: apiVersion,
                    strOutput: ref vmSizesResult))
                {
                    AzureLogger.Error(
                    sMethodName: nameof(GetAvailableVMSizesInLocation),
                    sMessage: $"REST API returned an error, returning empty vm size list.}}");
                    return lsSizes;
                }

                // An empty response body also yields an empty list, but it is not logged as an
                // error.
                if (!string.IsNullOrEmpty(vmSizesResult))
                {
                    // The response lists SKUs of every resource type under "value", and only
                    // "virtualMachines" entries are kept. The query is lazy, so Count() in the log
                    // and the foreach below each enumerate the parsed array separately.
                    var vmSkus = JObject.Parse(vmSizesResult)["value"]
                        .Where(vmSku => vmSku["resourceType"].ToString() == "virtualMachines");
                    AzureLogger.DebugLow(
                        sMethodName: nameof(GetAvailableVMSizesInLocation),
                        sMessage: $"Found {vmSkus.Count()} VM Resource skus");


                    foreach (var vmSkuToken in vmSkus)
                    {
                        VmSkuResourceType vmSku = vmSkuToken.ToObject<VmSkuResourceType>();
                        string skuLocation = location;
                        // skuLocation is used only in the skip message below. Without a requested
                        // location it falls back to the SKU's first locationInfo entry, or
                        // "unspecified" when there is none.
                        if (string.IsNullOrEmpty(location))
                        {
                            skuLocation = vmSku.locationInfo?.FirstOrDefault()?.location
                                ?? "unspecified";
                        }

                        // A SKU is dropped only when a single restriction has both reason
                        // NotAvailableForSubscription and type Location, compared without regard
                        // to case. Any other kind of restriction leaves the SKU in the list.
                        if (vmSku.restrictions.Exists((restriction) => restriction.reasonCode.Equals(
                            "NotAvailableForSubscription", System.StringComparison.OrdinalIgnoreCase)
                            && restriction.type.Equals("Location", System.StringComparison.OrdinalIgnoreCase)))
                        {
                            AzureLogger.debugLow("SKU [{0}] is not available in region [{1}] and will not be added to the SKU list",
                                            vmSku.name,
                                            skuLocation);
                            continue;
                        }

                        SVMSizeInfoLib sku = new SVMSizeInfoLib();
                        
                        // Memory above 1024 MB is shown in GB, so 3584 MB displays as "3.5 GB".
                        // Exactly 1024 MB takes the else branch and
                        // shows as "1024 MB". The suffix reads "Gen 1,2" when the SKU is Gen2
                        // compatible and "Gen 1" otherwise.
                        if(vmSku.MemoryInMB > 1024)
                        {
                            sku.Name = $"{vmSku.name} [{vmSku.NumberOfCores} core(s) : {vmSku.MemoryInMB / 1024.0} GB : {vmSku.MaxDataDiskCount} Data Disk(s) : Gen 1{(vmSku.Gen2Compatible ? ",2" : "") }]";
                        }
                        else
                        {
                            sku.Name = $"{vmSku.name} [{vmSku.NumberOfCores} core(s) : {vmSku.MemoryInMB} MB : {vmSku.MaxDataDiskCount} Data Disk(s) : Gen 1{(vmSku.Gen2Compatible ? ",2" : "") }]";
                        }
                        // Id holds the bare SKU name, while Name holds the decorated display
                        // string built above.
                        sku.Id = vmSku.name;
                        sku.memoryInMB = vmSku.MemoryInMB;
                        sku.numOfCpu = vmSku.NumberOfCores;
                        // numOfDisks is one more than the SKU's data disk limit; for example,
                        // MaxDataDiskCount 8 gives 9.
                        sku.numOfDisks = vmSku.MaxDataDiskCount + 1;
                        sku.numOfNICs = vmSku.MaxNetworkInterfaces;
                        sku.bPremiumStorageCompatible = vmSku.PremiumIO;
                        sku.bGen2Compatible = vmSku.Gen2Compatible;
                        sku.cpuArchitectureType = vmSku.CpuArchitectureType;
                        // Location and zones come only from the first locationInfo entry; any
                        // other entries are ignored.
                        var locationInfo = vmSku.locationInfo?.FirstOrDefault();
                        if (locationInfo != null)
                        {
                            sku.location = locationInfo.location;

                            if (locationInfo.zones?.Count > 0)
                            {
                                // Zones are joined without spaces, so ["1","2","3"] becomes
                                // "1,2,3". A null or empty zone list leaves availabilityZones
                                // unset.
                                sku.availabilityZones = String.Join(",", locationInfo.zones.ToArray());
                            }
                        }
                        else
                        {
                            // Without locationInfo, the first entry of the plain locations list is
                            // used, and failing that the requested location, which may itself be
                            // null or empty.
                            sku.location = vmSku.locations?.FirstOrDefault() ?? location;
                        }

                        AzureLogger.debugLvl(AzureLoggerLevel.LOG_LOW4, "Adding SKU {0}. Gen 2 support = {1}, Location = {2}, Supported AvailabilityZones = {3} Architecture = {4}",
                                            sku.Name, sku.bGen2Compatible.ToString(), sku.location, sku.availabilityZones, sku.cpuArchitectureType);

                        lsSizes.Add(sku);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and swallowed, and the SKUs added before the failure are
                // still returned.
                AzureLogger.error("GetAvailableVMSizesInLocation Exception- {0}", e.ToString());
            }

            AzureLogger.DebugLow(sMethodName: nameof(GetAvailableVMSizesInLocation),
                sMessage: $"Returning VM size list with {lsSizes.Count} SKUs for location [{location}]");

            return lsSizes;
        }

        /// <summary>
        /// Gets VM encryption keys, config and key encryption keys backups.  
        /// </summary>
        /// <param name="resGrp">Resource group name</param>
        /// <param name="vmName">VM name</param>
        /// <param name="vmConfigJson">Config backup contents</param>
        /// <param name="diskEncrKeyBkp">disk encryption key backup</param>
        /// <param name="keyEncrKeyBkp">key encryption key backup</param>
        public bool GetVMConfigAndKeyBackups(string resGrp, string vmName, ref string vmConfigJson, ref string diskEncrKeyBkp, ref string keyEncrKeyBkp)
        {
            string METHOD_NAME = "AzureResourceCompute.GetVMConfigAndKeyBackups";

            // The ref outputs are cleared first, so the caller sees empty strings on every path
            // that fails before the inner call assigns them.
            vmConfigJson = "";
            diskEncrKeyBkp = "";
            keyEncrKeyBkp = "";

            try
            {
                // Both the configuration JSON and the key backups come from this one call; the key
                // backup step runs inside it.
                if (GetVMConfigurationForVM(resGrp, vmName, out vmConfigJson, out diskEncrKeyBkp, out keyEncrKeyBkp) == false)
                {
                    AzureLogger.Error(METHOD_NAME, "GetVMConfigurationForVM() failed.");
                    return false;
                }
                AzureLogger.Debug(METHOD_NAME, " VM Configuration: [{0}]", vmConfigJson);
                return true;
            }
            catch (Exception e)
            {
                // Only an exception sets m_lastErrorString here. A false return from the inner
                // call leaves whatever error state that call recorded.
                m_lastErrorString = string.Format("Failed to get VM configuration and key backups, [{0}]", e.Message);

                AzureLogger.Error(METHOD_NAME, "Exception- [{0}]", e.ToString());
            }

            return false;
        }

        public bool GetVMConfigurationForVM(string resourceGroup, string vmName, out string vmConfigurationJson, out string diskEncrKeyBkp, out string keyEncrKeyBkp)
        {
            vmConfigurationJson = "";
            diskEncrKeyBkp = "";
            keyEncrKeyBkp = "";

            try
            {
                AzureLogger.Debug(sMethodName: nameof(GetVMConfigurationForVM),
                    sMessage: $"Generating REST object based config file schema for VM [{vmName}] in resource group [{resourceGroup}]");

                // The registry flag is read on every call, but it matters only when a new builder
                // is constructed. A cached builder keeps the network setting it was created with.
                var bBackupNetworkConfig = false;
                PIWrapper.getRegistryValue("bAzureBackupNetworkConfig", ref bBackupNetworkConfig);

                AzureLogger.Debug(sMethodName: nameof(GetVMConfigurationForVM),
                    sMessage: $"bAzureBackupNetworkConfig is [{(bBackupNetworkConfig ? "true" : "false")}] ");

                var initialGenSchemaSuccess = true;

                // The cache key pairs the VM name as given with the lowercased resource group. So
                // "RG1" and "rg1" share one entry, while "VM1" and "vm1" get separate entries.
                var hashKey = Tuple.Create(vmName, resourceGroup.ToLower());

                AzureVMConfigurationBuilder configBuilderInst;
                if (!VMConfigBuilderMap.TryGetValue(hashKey, out configBuilderInst))
                {
                    configBuilderInst = new AzureVMConfigurationBuilder(
                        AzureConnection,
                        AzureStorage,
                        bBackupNetworkConfig);
                    // The builder produces the configuration JSON and keeps the VM model it read
                    // in VirtualMachine; the encryption checks below rely on that model.
                    initialGenSchemaSuccess = configBuilderInst.BuildVMConfigJSON(
                        resourceGroup, vmName, out vmConfigurationJson);

                    if (initialGenSchemaSuccess)
                    {
                        // Only builders that built successfully are cached, so a failed build is
                        // attempted again in full on the next call. TryAdd keeps any entry already
                        // stored under the same key.
                        VMConfigBuilderMap.TryAdd(hashKey, configBuilderInst);
                    }
                }
                else
                {
                    AzureLogger.DebugLow(sMethodName: nameof(GetVMConfigurationForVM),
                    sMessage: $"Found existing config builder object for VM [{vmName}] in resource group [{resourceGroup}]");

                    // On a cache hit the JSON is read back from the builder, and
                    // initialGenSchemaSuccess stays true. That means the confidential VM check and
                    // the key backup below run again against the cached VirtualMachine.
                    vmConfigurationJson = configBuilderInst?.VMConfigurationJSON ?? "";

                    if (string.IsNullOrEmpty(vmConfigurationJson))
                    {
                        AzureLogger.Error(sMethodName: nameof(GetVMConfigurationForVM),
                            sMessage: $"VM configuration is not available in cache for VM [{vmName}] resource group [{resourceGroup}]");
                        return false;
                    }
                }

                // This flag is false only when a newly constructed builder failed to build. That
                // case skips the key backup and falls through to the error reporting below.
                if (initialGenSchemaSuccess)
                {
                    //Check if the VM is a CVM
                    if (configBuilderInst.VirtualMachine.Properties.SecurityProfile?.SecurityType?.Equals("ConfidentialVM", System.StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        // The security type is compared without regard to case. A missing security
                        // profile or security type gives null and passes this check.
                        AzureLogger.Error(sMethodName: nameof(GetVMConfigurationForVM),
                                sMessage: $"VM [{vmName}] is a Confidential VM.  Confidential VMs are not supported");
                        LastErrorString = $"Azure Confidential VMs are not supported";
                        m_lastErrorCode = WrapperErrorCode.ERR_UNSUPPORTED_VM_CONFIG;
                        return false;
                    }
                    // The key backups are written straight into this method's out parameters. So
                    // on a true return the caller holds the configuration JSON plus the DEK and
                    // KEK backup maps.
                    string encrDetails;

                    // GetDiskEncryptionsKeys runs the ADE extension integrity check first. A
                    // mismatch therefore fails here, with the error code that check set.
                    if (!GetDiskEncryptionsKeys(configBuilderInst.VirtualMachine, out encrDetails, out diskEncrKeyBkp, out keyEncrKeyBkp))
                    {
                        AzureLogger.error("Failed to backup virtual machine encryption details");
                        return false;
                    }
                    return true;
                }

                // This is reached only when a newly constructed builder failed to produce the
                // configuration.
                AzureLogger.Debug(sMethodName: nameof(GetVMConfigurationForVM),
                    sMessage: $"Error:  REST object based config file schema generation failed.  Falling back to legacy schema generation");
                // If VNET backup error, report it to caller
                if (bBackupNetworkConfig)
                {
                    // The VNet error code is recorded only when network backup was enabled. The
                    // method returns false either way.
                    m_lastErrorCode = WrapperErrorCode.ERR_VNET_NOT_BACKED_UP;
                    AzureLogger.Debug(sMethodName: nameof(GetVMConfigurationForVM),
                    sMessage: $"Error:  VNet could not be backed up");
                }
            }
            catch (Exception e)
            {
                // Exceptions from any step above, including those thrown by the encryption checks
                // it calls, end up here and give false.
                m_lastErrorString = string.Format("Failed to get VM configuration, {0}", e.Message);

                AzureLogger.Error(sMethodName: nameof(GetVMConfigurationForVM), sMessage:
                    $"Exception- {e.ToString()}");
            }

            return false;
        }

        /// <summary>
        /// IsManagedDiskADEEncrypted
        /// </summary>
        private bool IsManagedDiskADEEncrypted(string resourceGroup, string diskName, ref bool diskEncrypted)
        {
            // The return value reports whether the disk lookup succeeded. The encryption result is
            // passed back separately through diskEncrypted.
            try
            {
                diskEncrypted = false;

                ManagedDisk managedDisk;
               
                if (ManagedDiskOps.ManagedDiskRESTOps.GetManagedDisk(resourceGroup, diskName, out managedDisk))
                {
                    // If EncryptionSettings is enabled, first check if disk is ADE encrypted
                    if (managedDisk?.Properties?.EncryptionSettingsCollection != null)
                    {
                        // diskEncrypted follows IsEnabled on the disk's encryption settings
                        // collection. A disk with no collection counts as not ADE encrypted, and
                        // that is still a successful result.
                        diskEncrypted = managedDisk.Properties.EncryptionSettingsCollection.IsEnabled;
                        AzureLogger.Debug(sMethodName: nameof(IsManagedDiskADEEncrypted), 
                            sMessage: $"Disk [{diskName}] is encrypted with ADE");
                    }
                    else
                    {
                        // Not a failure, but not an ADE encrypted disk
                        diskEncrypted = false;
                    }
                    return true;
                }
               
                // False here means only that the disk could not be read, not that the disk is
                // unencrypted.
                AzureLogger.Error(sMethodName: nameof(IsManagedDiskADEEncrypted), sMessage:
                    $"Could not determine ADE encryption settings for disk [{diskName}]");
                return false;
                
            }
            catch (Exception e)
            {
                m_lastErrorString = e.Message;
                AzureLogger.Error(sMethodName: nameof(IsManagedDiskADEEncrypted), sMessage:
                    $"Exception - [{e.Message.ToString()}]");
                return false;
            }
        }

        private SEncryptionSettings GetManagedDiskEncryptions(string resourceGroup, string diskName)
        {
            // Null means there is nothing to back up for this disk. GetDiskEncryptionsKeys adds a
            // disk to its list only when this method returns non-null.
            SEncryptionSettings encrSettings = null;
            try
            {
                ManagedDisk managedDisk;
               
                // A failed lookup, a missing collection or a disabled collection all leave
                // encrSettings null.
                if (ManagedDiskOps.ManagedDiskRESTOps.GetManagedDisk(resourceGroup, diskName, out managedDisk))
                {

                    if(managedDisk?.Properties?.EncryptionSettingsCollection != null)
                    {
                        EncryptionSettingsCollection encryptionSettingsCollection = managedDisk?.Properties?.EncryptionSettingsCollection;
                        if (encryptionSettingsCollection.IsEnabled)
                        {
                            // Only the first entry of EncryptionSettings is used; if a disk has
                            // two entries, the second is ignored. An enabled collection with no
                            // entries also returns null.
                            if (encryptionSettingsCollection.EncryptionSettings?.Count > 0)
                            {
                                encrSettings = new SEncryptionSettings()
                                {
                                    bEnabled = encryptionSettingsCollection.IsEnabled,
                                    diskEncryptionKey = new SKeySettings()
                                    {
                                        strId = encryptionSettingsCollection.EncryptionSettings[0].DiskEncryptionKey.SecretUrl,
                                        strVaultId = encryptionSettingsCollection.EncryptionSettings[0].DiskEncryptionKey.SourceVault.Id,
                                    },
                                };
                                // A KEK is recorded only when its KeyUrl is non-empty. Otherwise
                                // keyEncryptionKey stays null, and GetDiskEncryptionsKeys may
                                // later fill it from the ADE extension.
                                if (encryptionSettingsCollection.EncryptionSettings[0].KeyEncryptionKey != null &&
                                    !string.IsNullOrEmpty(encryptionSettingsCollection.EncryptionSettings[0].KeyEncryptionKey.KeyUrl))
                                {
                                    encrSettings.keyEncryptionKey = new SKeySettings()
                                    {
                                        strId = encryptionSettingsCollection.EncryptionSettings[0].KeyEncryptionKey.KeyUrl,
                                        strVaultId = encryptionSettingsCollection.EncryptionSettings[0].KeyEncryptionKey.SourceVault.Id
                                    };
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception returns null, the same result as an unencrypted disk, and
                // overwrites m_lastErrorString.
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception - {0}", e.ToString());
            }

            return encrSettings;
        }   // GetManagedDiskEncryptions

        private SEncryptionSettings GetUnManagedDiskEncryptions(JObject encrSettings)
        {
            SEncryptionSettings settings = null;

            try
            {
                // The metadata JSON is expected to hold encryptionEnabled, compared without regard
                // to case against "True". A missing field or any other value returns null.
                if (string.Compare((string)encrSettings["encryptionEnabled"], "True", ignoreCase: true) == 0)
                {
                    settings = new SEncryptionSettings();
                    settings.bEnabled = true;

                    // When encryption is enabled but there is no encryptionSettings array, the
                    // result has bEnabled true and no keys. GetDiskEncryptionsKeys then backs up
                    // nothing for that disk.
                    if (encrSettings["encryptionSettings"] != null && ((JArray)encrSettings["encryptionSettings"]).Count > 0)
                    {
                        // As in the managed-disk path, only the first settings entry is read.
                        JObject jnode = (JObject)((JArray)encrSettings["encryptionSettings"])[0];
                        settings.diskEncryptionKey = new SKeySettings()
                        {
                            strId = ((string)jnode["diskEncryptionKey"]["secretUrl"]),
                            strVaultId = ((string)jnode["diskEncryptionKey"]["sourceVault"]["id"])
                        };
                        // A KEK is taken only when keyUrl is non-empty and sourceVault is present,
                        // so the vault id lookup below cannot hit a missing node.
                        if (jnode["keyEncryptionKey"] != null &&
                            !string.IsNullOrEmpty((string)jnode["keyEncryptionKey"]["keyUrl"]) &&
                            jnode["keyEncryptionKey"]["sourceVault"] != null)
                        {
                            settings.keyEncryptionKey = new SKeySettings()
                            {
                                strId = ((string)jnode["keyEncryptionKey"]["keyUrl"]),
                                strVaultId = ((string)jnode["keyEncryptionKey"]["sourceVault"]["id"])
                            };
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception after settings was created returns the partly filled object rather
                // than null.
                m_lastErrorString = string.Format("Failed to add key vault configuration, {0}", e.Message);
                AzureLogger.error("Exception- {0}", e.ToString());
            }

            return settings;
        }   // GetUnManagedDiskEncryptions

        private bool VerifyEncryptedDiskStatusIntegrity(ref VirtualMachine vm)
        {
            if (vm.Resources != null)
            {
                foreach (AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions.VirtualMachineExtension extension in vm.Resources)
                {
                    // Every extension whose type contains "AzureDiskEncryption" is examined, which
                    // includes both the Windows and Linux variants.
                    if (extension.Properties?.Type?.Contains("AzureDiskEncryption") == true)
                    {
                        // The settings are parsed before the state check because both blocks below
                        // need VolumeType. Nothing in this method catches exceptions, so a parse
                        // error reaches the catch in GetVMConfigurationForVM.
                        ADEExtensionSettings adeSettings = ADEExtensionSettings.FromJSON(extension.Properties.Settings.ToString());
                        // Disk states are checked against the extension only when its provisioning
                        // state is not "succeeded"; a succeeded extension is trusted.
                        if (string.Compare(extension.Properties.ProvisioningState, "succeeded", ignoreCase: true) != 0)
                        {
                            AzureLogger.Error(sMethodName: nameof(VerifyEncryptedDiskStatusIntegrity), sMessage:
                                $"Found AzureDiskEncryption extension in non-successful state : [{Newtonsoft.Json.JsonConvert.SerializeObject(extension)}]");
                            // Without an instance view there are no per-disk statuses to compare,
                            // so this is reported as a failure.
                            if (vm.Properties.InstanceView == null)
                            {
                                /* Treat this a failure and expect user to retry */
                                m_lastErrorString = "Found AzureDiskEncryption extension in failed state.";
                                m_lastErrorCode = WrapperErrorCode.ERR_ADE_EXTENSION_STATUS_FAILED;
                                return false;
                            }

                            bool bExtensionDiskConfigMismatch = false;
                            bool bIsOsDiskEncrypted = false;
                            int nEncryptedDataDiskCount = 0;
                            // Every status with code EncryptionState/encrypted is counted. A disk
                            // whose name matches the OS disk sets the OS flag, and any other disk
                            // increments the data disk count.
                            foreach(Disk diskStatus in vm.Properties.InstanceView.Disks)
                            {
                                foreach (AzureCommon.Compute.Models.InstanceViewStatus statusDetails in diskStatus.Statuses)
                                {
                                    if (string.Compare(statusDetails.Code, "EncryptionState/encrypted", ignoreCase: true) == 0)
                                    {
                                        if (string.Compare(diskStatus.Name, vm.Properties.StorageProfile.OsDisk.Name, ignoreCase: true) == 0)
                                        {
                                            bIsOsDiskEncrypted = true;
                                        }
                                        else
                                        {
                                            ++nEncryptedDataDiskCount;
                                        }
                                    }
                                }
                            }

                            // VolumeType "All" needs the OS disk and every data disk to be
                            // encrypted. For example, with 2 data disks, an encrypted OS disk and
                            // 1 encrypted data disk, 1 != 2 is a mismatch.
                            if (string.Compare(adeSettings.VolumeType, "All", ignoreCase: true) == 0)
                            {
                                if (!bIsOsDiskEncrypted || nEncryptedDataDiskCount != vm.Properties.StorageProfile.DataDisks.Count)
                                {
                                    bExtensionDiskConfigMismatch = true;
                                }
                            }
                            else if (string.Compare(adeSettings.VolumeType, "OS", ignoreCase: true) == 0)
                            {
                                // "OS" needs the OS disk to be encrypted and no data disk to be
                                // encrypted.
                                if (!bIsOsDiskEncrypted || nEncryptedDataDiskCount > 0)
                                {
                                    bExtensionDiskConfigMismatch = true;
                                }
                            }
                            else if (string.Compare(adeSettings.VolumeType, "Data", ignoreCase: true) == 0)
                            {
                                // "Data" needs every data disk to be encrypted and the OS disk not
                                // to be.
                                if (bIsOsDiskEncrypted || nEncryptedDataDiskCount != vm.Properties.StorageProfile.DataDisks.Count)
                                {
                                    bExtensionDiskConfigMismatch = true;
                                }
                            }

                            // Any VolumeType other than All, OS or Data never sets the mismatch
                            // flag and passes.
                            if (bExtensionDiskConfigMismatch)
                            {
                                AzureLogger.Error(sMethodName: nameof(VerifyEncryptedDiskStatusIntegrity), sMessage:
                                $"Disk Encryption State Mismatch with extension. VolumeType [{adeSettings.VolumeType}] Disk Statuses [{Newtonsoft.Json.JsonConvert.SerializeObject(vm.Properties.InstanceView.Disks)}]");
                                // The OS case gets its own message; the other cases name the
                                // volume type in the text.
                                if (string.Compare(adeSettings.VolumeType, "OS", ignoreCase: true) == 0)
                                {
                                    m_lastErrorString = "OS disk is expected to be in encrypted state";
                                }
                                else
                                {
                                    m_lastErrorString = $"[{adeSettings.VolumeType}] disks are expected to be in encrypted state";
                                }
                                m_lastErrorCode = WrapperErrorCode.ERR_ADE_EXTENSION_STATUS_FAILED;
                                return false;
                            }
                        }


                        // An OS-volume Linux ADE extension records ERR_ENCRYPTED_LINUX_OS_DISK
                        // without failing. The loop continues, so key backup goes ahead with that
                        // error code already set.
                        if (string.Compare(extension.Name, "AzureDiskEncryptionForLinux", ignoreCase: true) == 0)
                        {
                            if (string.Compare(adeSettings.VolumeType, "OS", ignoreCase: true) == 0)
                            {
                                // Linux OS disk is encrypted.  This is unsupported on either gen1 or gen2
                                m_lastErrorCode = WrapperErrorCode.ERR_ENCRYPTED_LINUX_OS_DISK;
                            }
                        }
                    }
                }
            }
            // This is also the result when the VM has no resources or no ADE extension.
            return true;
        }   // VerifyEncryptedDiskStatusIntegrity

        private bool GetDiskEncryptionsKeys(
            VirtualMachine vm, 
            out string diskEncryptions, 
            out string dek, 
            out string kek)
        {
            // The outputs start empty, so a null VM or a failure leaves the caller with empty
            // strings.
            dek = "";
            kek = "";
            diskEncryptions = "";
            List<SDiskInfoLib> encryptedDisks = new List<SDiskInfoLib>();

            // A null VM counts as success with nothing backed up.
            if (vm == null)
            {
                // Nothing to back up
                return true;
            }
            // The integrity check runs before anything else, so a mismatch stops the method before
            // any key is fetched.
            if (!VerifyEncryptedDiskStatusIntegrity(ref vm))
            {
                return false;
            }

            SKeySettings kekFromExtensionBackup = null;
            string extensionVolumeType = "";
            // If several ADE extensions carry settings, the last one decides the volume type and
            // the fallback KEK.
            if (vm.Resources != null)
            {
                foreach (AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions.VirtualMachineExtension extension in vm.Resources)
                {
                    if (extension != null)
                    {
                        if (extension.Properties?.Settings != null &&
                                extension.Properties.Type.Contains("AzureDiskEncryption"))
                        {
                            ADEExtensionSettings adeSettings = ADEExtensionSettings.FromJSON(extension.Properties.Settings.ToString());
                            string kekBackupFromExtension = adeSettings.KeyEncryptionKeyURL;
                            string kekUUUIDFromExtension = adeSettings.KeyVaultResourceId;
                            extensionVolumeType = adeSettings.VolumeType;
                            // The extension KEK is kept only when its URL is non-empty; the vault
                            // id is copied as it is.
                            if (!string.IsNullOrEmpty(kekBackupFromExtension))
                            {
                                kekFromExtensionBackup = new SKeySettings
                                {
                                    strId = kekBackupFromExtension,
                                    strVaultId = kekUUUIDFromExtension
                                };
                            }
                        }
                    }
                }
            }

            OsDisk osDisk = vm.Properties.StorageProfile.OsDisk;
            SDiskInfoLib diskInfo = new SDiskInfoLib();
            diskInfo.isOSDisk = true;
            // isManagedDisk starts as true for the OS disk, and only the unmanaged blob branch
            // below sets it to false.
            diskInfo.isManagedDisk = true;
            diskInfo.strName = osDisk.Name;

            // Encryption settings come from one of three places: settings stored on the OS disk in
            // the VM model, the managed disk resources, or the VHD blob metadata. In this first
            // branch only the OS disk is recorded; data disks are not visited on this path.
            if (osDisk.EncryptionSettings != null && osDisk.EncryptionSettings.Enabled == true)
            {
                diskInfo.encryptionSettings = new SEncryptionSettings()
                {
                    bEnabled = (osDisk.EncryptionSettings.Enabled == true),
                    diskEncryptionKey = new SKeySettings()
                    {
                        strId = osDisk.EncryptionSettings.DiskEncryptionKey.SecretUrl,
                        strVaultId = osDisk.EncryptionSettings.DiskEncryptionKey.SourceVault.Id,
                    },
                };

                // As in the other sources, a KEK is added only when it has a non-empty KeyUrl.
                if (osDisk.EncryptionSettings.KeyEncryptionKey != null && 
                    !string.IsNullOrEmpty(osDisk.EncryptionSettings.KeyEncryptionKey.KeyUrl))
                {
                    diskInfo.encryptionSettings.keyEncryptionKey = new SKeySettings()
                    {
                        strId = osDisk.EncryptionSettings.KeyEncryptionKey.KeyUrl,
                        strVaultId = osDisk.EncryptionSettings.KeyEncryptionKey.SourceVault.Id
                    };
                }

                if (diskInfo.encryptionSettings != null)
                {
                    encryptedDisks.Add(diskInfo);
                }
            }
            else if (osDisk.ManagedDisk != null)
            {
                diskInfo.isManagedDisk = true;
                // The disk's own resource ID is parsed into resource group and name, so the disk
                // is queried in the resource group where it lives.
                SResourceInfoLib os = AzureResourceManagement.parseResourceID(osDisk.ManagedDisk.Id);
                diskInfo.encryptionSettings = GetManagedDiskEncryptions(os.resourceGroup, os.resourcename);

                if (diskInfo.encryptionSettings != null)
                {
                    encryptedDisks.Add(diskInfo);
                }
                
                // Each data disk is looked up by its own managed disk ID, and its LUN is recorded
                // as the unit number. Disks with no encryption settings are left out.
                foreach (DataDisk disk in vm.Properties.StorageProfile.DataDisks)
                {
                    SDiskInfoLib dataDisk = new SDiskInfoLib() { isManagedDisk = true, strName = disk.Name, nUnitNumber = disk.Lun.Value };
                    SResourceInfoLib dd = AzureResourceManagement.parseResourceID(disk.ManagedDisk.Id);
                    dataDisk.encryptionSettings = GetManagedDiskEncryptions(
                        dd.resourceGroup,
                        dd.resourcename);
                    if (dataDisk.encryptionSettings != null)
                    {
                        encryptedDisks.Add(dataDisk);
                    }
                }
            }
            else
            {
                // For unmanaged disks the settings are read from the "DiskEncryptionSettings"
                // metadata entry of the VHD page blob. A blob without that entry is treated as
                // unencrypted.
                CloudPageBlob blobRef = m_storage.GetCloudPageBlob(osDisk.Vhd.Uri);
                if (blobRef != null &&
                    blobRef.Metadata != null &&
                    blobRef.Metadata.ContainsKey("DiskEncryptionSettings"))
                {
                    AzureLogger.debug("Found disk encryption details for unmanaged OS disk");

                    string encrSettings = blobRef.Metadata["DiskEncryptionSettings"];
                    if (!string.IsNullOrEmpty(encrSettings))
                    {
                        JObject jnodeEncrSettings = JObject.Parse(encrSettings);
                        diskInfo.isManagedDisk = false;
                        diskInfo.strMediaLink = osDisk.Vhd.Uri;
                        diskInfo.encryptionSettings = GetUnManagedDiskEncryptions(jnodeEncrSettings);
                        if (diskInfo.encryptionSettings != null)
                        {
                            encryptedDisks.Add(diskInfo);
                        }
                    }
                }
                // Each data disk gets its own blob lookup. Disks without the metadata entry, or
                // with an empty entry, are skipped.
                foreach (DataDisk disk in vm.Properties.StorageProfile.DataDisks)
                {
                    CloudPageBlob blobRef1 = m_storage.GetCloudPageBlob(disk.Vhd.Uri);
                    SDiskInfoLib dataDisk = new SDiskInfoLib();
                    if (blobRef1 != null &&
                        blobRef1.Metadata != null &&
                        blobRef1.Metadata.ContainsKey("DiskEncryptionSettings"))
                    {
                        string encrSettings = blobRef1.Metadata["DiskEncryptionSettings"];
                        if (!string.IsNullOrEmpty(encrSettings))
                        {
                            JObject jnodeEncrSettings = JObject.Parse(encrSettings);
                            dataDisk.strName = disk.Name;
                            dataDisk.isOSDisk = false;
                            dataDisk.isManagedDisk = false;
                            dataDisk.strMediaLink = disk.Vhd.Uri;
                            dataDisk.encryptionSettings = GetUnManagedDiskEncryptions(jnodeEncrSettings);
                            if (dataDisk.encryptionSettings != null)
                            {
                                encryptedDisks.Add(dataDisk);
                            }
                        }
                    }
                }
            }

            // Use ADE extension KEK if 
            // 1. KEK not found in disk, AND
            // 2. Volume type is not Data, or the disk is a data disk
            foreach (SDiskInfoLib disk in encryptedDisks)
            {
                // The extension KEK is given to enabled disks that have no KEK of their own. With
                // VolumeType "Data", the OS disk is passed over and data disks receive it; with
                // "All", "OS" or no extension, every such disk receives it.
                if (disk.encryptionSettings != null &&
                    disk.encryptionSettings.bEnabled)
                {
                    if (string.IsNullOrEmpty(disk.encryptionSettings.keyEncryptionKey?.strId))
                    {
                        if (string.Compare(extensionVolumeType, "Data", ignoreCase: true) != 0 || !disk.isOSDisk)
                        {
                            if (kekFromExtensionBackup != null)
                            {
                                // All disks filled here share the same SKeySettings instance.
                                disk.encryptionSettings.keyEncryptionKey = kekFromExtensionBackup;
                            }
                        }
                    }
                }
            }

            // Both maps are keyed by disk name, so two disks with the same name keep only the last
            // backup.
            Dictionary<string, string> outputDEK = new Dictionary<string, string>();
            Dictionary<string, string> outputKEK = new Dictionary<string, string>();

            foreach (SDiskInfoLib disk in encryptedDisks)
            {
                if (disk.encryptionSettings != null &&
                    disk.encryptionSettings.bEnabled)
                {
                    SEncryptionSettings encrSettings = disk.encryptionSettings;
                    if (encrSettings.diskEncryptionKey != null && !string.IsNullOrEmpty(encrSettings.diskEncryptionKey.strId))
                    {

                        AzureLogger.debug("Disk encryption is enabled for [{0}]. Backing up disk encryption, URL [{1}]",
                            disk.strName,
                            encrSettings.diskEncryptionKey.strId);
                        string diskEncryptionKeyValue = "";
                        // The backup goes through m_resourceManagement. A failure on any disk
                        // aborts the whole method and copies its error string and code. The out
                        // strings are then still empty, so no partial backup is returned.
                        if (!m_resourceManagement.BackupKeyOrSecretRestAPI(encrSettings.diskEncryptionKey.strId, ref diskEncryptionKeyValue))
                        {
                            AzureLogger.error("Failed to backup disk encryption key details for disk [{0}]", disk.strName);
                            m_lastErrorString = m_resourceManagement.GetLastErrorString();
                            m_lastErrorCode = m_resourceManagement.GetLastErrorCode();
                            return false;
                        }
                        // An empty backup value leaves the disk out of the DEK map without
                        // failing.
                        if (!string.IsNullOrEmpty(diskEncryptionKeyValue))
                        {
                            outputDEK[disk.strName] = diskEncryptionKeyValue;
                        }
                    }

                    // The KEK is backed up separately from the DEK, so a disk can appear in one
                    // map without the other.
                    if (encrSettings.keyEncryptionKey != null && !string.IsNullOrEmpty(encrSettings.keyEncryptionKey.strId))
                    {
                        AzureLogger.debug("Key encryption is enabled for [{0}]. Backing up Key encryption, URL [{1}]",
                            disk.strName,
                            encrSettings.keyEncryptionKey.strId);
                        string keyEncryptionKeyValue = "";
                        if (!m_resourceManagement.BackupKeyOrSecretRestAPI(encrSettings.keyEncryptionKey.strId, ref keyEncryptionKeyValue))
                        {
                            AzureLogger.error("Failed to backup key encryption details for disk [{0}]", disk.strName);
                            m_lastErrorString = m_resourceManagement.GetLastErrorString();
                            m_lastErrorCode = m_resourceManagement.GetLastErrorCode();
                            return false;
                        }
                        if (!string.IsNullOrEmpty(keyEncryptionKeyValue))
                        {
                            outputKEK[disk.strName] = keyEncryptionKeyValue;
                        }
                    }
                }
            }

            // The outputs are serialized only when at least one encrypted disk was found. Each map
            // is serialized only when it has entries, so the caller gets "" rather than "{}".
            if (encryptedDisks.Count > 0)
            {
                diskEncryptions = JsonConvert.SerializeObject(encryptedDisks);
                if (outputDEK.Count > 0)
                {
                    dek = JsonConvert.SerializeObject(outputDEK);
                }
                if (outputKEK.Count > 0)
                {
                    kek = JsonConvert.SerializeObject(outputKEK);
                }
            }

            return true;
        }   // GetDiskEncryptionsKeys

        /// <summary>
        /// The restore steps run in a fixed order: parse the configuration, create resources and
        /// adjust vm, prepare encryption, prepare managed or unmanaged disks, then deploy. The
        /// first step that fails returns false.
        /// </summary>
        public bool RestoreVM(ref SVMInfoLib vm, string osDisk, string vmConfiguration, bool bCreatePublicIP, bool bIsInPlaceRestore, bool bRestoreAsManagedVM,
            bool bCleanupOnFailure, string dekBkp, string kekBkp, bool bCleanupStagingBlobs, bool bConvertFullVM, bool bRestoreConfigVMTags)
        {
            try
            {
                AzureLogger.DebugLow(sMethodName: nameof(RestoreVM), 
                    sMessage: $"Caller options: osDisk=[{osDisk}], hasConfig=[{!string.IsNullOrEmpty(vmConfiguration)}], createPublicIp=[{bCreatePublicIP}], inPlaceRestore=[{bIsInPlaceRestore}], restoreAsManagedVM=[{bRestoreAsManagedVM}], cleanupOnFailure=[{bCleanupOnFailure}], hasDekBkp=[{!string.IsNullOrEmpty(dekBkp)}], cleanupStagingBlobs=[{bCleanupStagingBlobs}], convertFullVM=[{bConvertFullVM}], restoreConfigVMTags=[{bRestoreConfigVMTags}], is ref vm managed = [{vm.bManagedVM}]");

                // The configuration is parsed once, and the same object is passed to every later
                // step.
                AzureVMConfiguration vmConfig = AzureVMConfiguration.FromJSON(vmConfiguration);

                // The cross-subscription result is kept in the m_isCrossSubscriptionRestore field,
                // and it stays there until the next RestoreVM call overwrites it.
                m_isCrossSubscriptionRestore = IsCrossSubscriptionRestore(vmConfig);

                // vm is adjusted through ref here, before the encryption and disk steps read it.
                if (!CreateResourcesAndAdjustVMInfo(vmConfig, bIsInPlaceRestore, bRestoreAsManagedVM, bConvertFullVM, bRestoreConfigVMTags, ref vm))
                {
                    return false;
                }

                // Encryption preparation runs when either backup string is non-empty, for example
                // when only a KEK backup is supplied.
                if (!string.IsNullOrEmpty(dekBkp) || !string.IsNullOrEmpty(kekBkp))
                {
                    if (!PrepareEncryptedVMRestore(vmConfig, dekBkp, kekBkp, bRestoreAsManagedVM, ref vm))
                    {
                        return false;
                    }
                }

                if (bRestoreAsManagedVM)
                {
                    // A hyperVGeneration of "V2" is logged as Gen 2; any other value, including
                    // null, is logged as Gen 1.
                    AzureLogger.debug($"Restoring VM [{vm.strName}] as a managed Gen {((vm.hyperVGeneration == "V2")? "2" : "1")} VM in Resource Group [{vm.strHostedService}]");

                    if (!PrepareManagedVMRestore(ref vm, bIsInPlaceRestore))
                    {
                        return false;
                    }
                }
                else
                {
                    // For an unmanaged restore, the first OS disk entry is removed from diskList
                    // before deployment, and the OS disk is passed to deployment separately
                    // through osDisk. The break is needed because removing from a List during
                    // foreach would throw on the next iteration.
                    foreach (var disk in vm.diskList)
                    {
                        if (disk.isOSDisk)
                        {
                            vm.diskList.Remove(disk);
                            break;
                        }
                    }
                }

                // Deployment runs last. Its result, together with bCleanupOnFailure and
                // bCleanupStagingBlobs, decides the outcome and any cleanup of the restore.
                if (!DeployVMFromOSDisk(
                    vmConfig: vmConfig,
                    vm: ref vm,
                    osDisk: osDisk,
                    bCreatePublicIP: bCreatePublicIP,
                    bReuseNICs: bIsInPlaceRestore,
                    bRestoreAsManagedVM: bRestoreAsManagedVM,
                    bCleanupOnFailure: bCleanupOnFailure,
                    bCleanupStagingBlobs: bCleanupStagingBlobs))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // An exception from any step, such as an invalid configuration string, is reported
                // as false and sets m_lastErrorString to its message.
                m_lastErrorString = e.Message;
                AzureLogger.error("Exception- {0}", e.ToString());
                return false;
            }

            return true;
        }   // RestoreVM
    }
}
