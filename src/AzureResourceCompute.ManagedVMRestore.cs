/*
 * Turns the restored disk blobs of a virtual machine into Azure managed disks.
 * PrepareManagedVMRestore walks the VM's disk list and calls CreateManagedDiskFromBlob for each
 * disk that has no managed disk ID yet. That method picks a unique name and a storage SKU, then
 * builds either an import request or an empty-disk request. On success it writes the new disk's
 * ID, SKU and name back into the shared SDiskInfoLib entry. Tags come from
 * GetUpdatedDiskTagsFromDiskInfo, and a disk encryption set is applied after creation through
 * UpdateManagedDiskEncryptionSetInfo. AbbreviateResourceIdsInErrorString shortens full resource
 * IDs quoted in error text before that text becomes a user warning.
 */
namespace AzureSDKWrapper
{
    using AzureCommon.Compute.ManagedDisks;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.WindowsAzure.Storage.Blob;
    using AzureSDKWrapper.AzureResourceManager;

    internal partial class AzureResourceCompute : AzureResourceBase, AzureCommon.IAzureCompute, AzureCommon.ILastErrorInfoCallback
    {
        /// <summary>
        /// Returns true only when every unmanaged disk in vmInfo.diskList was converted. The first
        /// failing disk stops the loop and returns false, and disks created before it stay created
        /// with their entries already updated. vmInfo is passed by ref because its location may be
        /// filled in here.
        /// </summary>
        public bool PrepareManagedVMRestore(ref SVMInfoLib vmInfo, bool isInPlaceRestore = false)
        {
            try
            {
                // The premium check uses the location as passed in, before the fallback to the
                // resource group location just below.
                bool isPremiumSize = IsPremiumStorageCompatibleVMSize(vmInfo.strLocation, vmInfo.strSize);
                if (string.IsNullOrEmpty(vmInfo.strLocation))
                {
                    // An empty location is taken from the VM's resource group, so every disk
                    // create request carries a region.
                    vmInfo.strLocation = m_resourceManagement.GetResourceGroupLocation(vmInfo.strHostedService);
                }

                foreach (SDiskInfoLib disk in vmInfo.diskList)
                {
                    // Only disks without a managed disk ID are created. CreateManagedDiskFromBlob
                    // sets strManagedDiskID on success, so a second pass over the same list skips
                    // disks already made.
                    if (string.IsNullOrEmpty(disk.strManagedDiskID))
                    {
                        var diskEncryptions = vmInfo.diskEncryptions;

                        string targetRG = vmInfo.strHostedService;
                        // In-place restore puts each disk back in its own recorded resource group
                        // when one is known. Otherwise, and always for out-of-place restore, the
                        // VM's resource group is used.
                        if (isInPlaceRestore && !String.IsNullOrEmpty(disk.strResourceGroup))
                        {
                            targetRG = disk.strResourceGroup;
                        }

                        // isInPlaceRestore is passed as useSourceDiskName, so an in-place restore
                        // tries to reuse each disk's original name.
                        if (!CreateManagedDiskFromBlob(disk, vmInfo.strLocation, targetRG, isPremiumSize, isInPlaceRestore, vmInfo.hyperVGeneration, diskEncryptions, vmInfo.availabilityZones))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        AzureLogger.Debug("PrepareManagedVMRestore", "Disk [{0}] is already a managed disk with ID [{1}]", disk.strName, disk.strManagedDiskID);

                        // Only IDs that AzureUtils.IsManagedDisk accepts go on to
                        // CheckForADEVMExtensionSettings. Other IDs are left as they are.
                        if (AzureUtils.IsManagedDisk(disk.strManagedDiskID))
                        {
                            CheckForADEVMExtensionSettings(vmInfo, disk);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is kept so a caller can read it through LastErrorString after a
                // false return.
                m_lastErrorString = ex.Message;
                AzureLogger.error("PrepareManagedVMRestore Exception- {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns a full resource ID into "resourceGroup/type/name", wrapped in delimitter. Returns
        /// false and a null output unless the ID starts with a slash, has at least nine segments,
        /// and has subscriptions, resourceGroups and providers at positions 1, 3 and 5, compared
        /// case-insensitively.
        /// </summary>
        internal static bool AbbreviateResourceId(string resourceIdString, out string shortIdString, string delimitter = "")
        {
            shortIdString = null;
            // Null input gives a null array, which leads to a false return.
            string[] tokenArray = resourceIdString?.Split('/');
            if (tokenArray != null 
                && tokenArray.Length >= 9 
                && string.Compare(tokenArray?[1], "subscriptions", true) == 0
                && string.Compare(tokenArray?[3], "resourceGroups", true) == 0
                && string.Compare(tokenArray?[5], "providers", true) == 0
                )
            {
                // Example:
                // "/subscriptions/s1/resourceGroups/rg1/providers/Microsoft.Compute/disks/d1"
                // splits into nine tokens. Token 4 is rg1, and tokens 7 onward are disks and d1,
                // so the result is "rg1/disks/d1". The subscription and provider namespace are
                // dropped.
                shortIdString = string.Format("{0}{1}/{2}{3}", delimitter, tokenArray[4], string.Join("/", tokenArray, 7, tokenArray.Length - 7), delimitter);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Splits the message on single quotes, abbreviates each piece that is a full resource ID,
        /// and rejoins the pieces. Example: "Disk
        /// '/subscriptions/s/resourceGroups/rg/providers/Microsoft.Compute/disks/d' failed" becomes
        /// "Disk 'rg/disks/d' failed".
        /// </summary>
        internal static string AbbreviateResourceIdsInErrorString(string errorString)
        {
            string newErrorString = "";
            try
            {
                string[] tokenArray = errorString?.Split('\'');
                if (tokenArray != null && tokenArray.Length == 0)
                {
                    return errorString;
                }

                var tokenArrayLength = tokenArray.Length;
                for (int i = 0; i < tokenArrayLength; i++)
                {
                    var token = tokenArray?[i] ?? "";
                    string shortIdString;
                    // Pieces outside the quotes are tested as well. Plain text never matches the
                    // resource ID pattern, so it is copied unchanged.
                    if (AbbreviateResourceId(token, out shortIdString))
                    {
                        newErrorString += shortIdString;
                    }
                    else
                    {
                        newErrorString += token;
                    }
                    // A quote goes between pieces but not after the last one, so the output has as
                    // many quotes as the input.
                    if (i != tokenArrayLength - 1)
                        newErrorString += "'";
                }
            }
            catch (Exception ex)
            {
                // After an exception the partly built string is returned, not the original text.
                AzureLoggerSingleton.Instance.Debug("AbbreviateResourceIdsInErrorString", "Exception - [{0}]", ex.ToString());
            }
            return newErrorString;
        }

        /// <summary>
        /// Applies the requested disk encryption set to an existing managed disk and copies the
        /// resulting encryption block into updatedDisk. Returns true without any service call when
        /// neither the request nor the disk has a set ID.
        /// </summary>
        internal bool UpdateManagedDiskEncryptionSetInfo(string resourceGroup, string diskName, AzureCommon.Encryption encryption, ref ManagedDisk updatedDisk, bool bNoWarning = false)
        {
            bool bResult = false;

            try
            {
                if (string.IsNullOrEmpty(encryption?.DiskEncryptionSetId))
                {
                    if (string.IsNullOrEmpty(updatedDisk?.Properties?.Encryption?.DiskEncryptionSetId))
                        return true;
                }
                else
                {
                    // A failed update adds a warning unless bNoWarning is set, and then returns
                    // false. CreateManagedDiskFromBlob passes m_bSuppressDESUpdateFailureWarning
                    // here and does not check the result.
                    bResult = ManagedDiskOps.UpdateDiskEncryption(resourceGroup, diskName, encryption, out ManagedDisk diskOut);
                    if (!bResult)
                    {
                        if (!bNoWarning)
                        {
                            // Only the set's name goes into the warning. Any full IDs quoted in
                            // LastErrorString are shortened by AbbreviateResourceIdsInErrorString.
                            AzureUtils.GetResourceNameAndGroupFromID(encryption.DiskEncryptionSetId, out string dummyResourceId, out string diskEncryptionSetName);
                            AddWarning(AbbreviateResourceIdsInErrorString(string.Format("Failed to add DiskEncryptionSet [{0}] to disk [{1}]. {2}", diskEncryptionSetName, diskName, LastErrorString)));
                        }
                    }
                    else
                    {
                        // On success only the Encryption block of the caller's disk object is
                        // replaced. The rest of updatedDisk keeps the values from the create
                        // response.
                        if (updatedDisk.Properties != null)
                            updatedDisk.Properties.Encryption = diskOut.Properties.Encryption;
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.Error("UpdateManagedDiskEncryptionSetInfo", "Exception - [{0}]", ex.ToString());
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Builds a new dictionary that starts from createTags and then adds or overwrites each tag
        /// from oneDisk.diskTagList, so disk-info values win over keys already present. Returns
        /// null when oneDisk is null, when it has no tags, or when an exception occurs.
        /// </summary>
        Dictionary<string, string> GetUpdatedDiskTagsFromDiskInfo(IDictionary<string, string> createTags, SDiskInfoLib oneDisk, string managedDiskName)
        {
            Dictionary<string, string> updatedTags = null;

            try
            {
                if (oneDisk != null && oneDisk.diskTagList.Any())
                {
                    // A copy is made so the dictionary passed in is not changed.
                    updatedTags = createTags == null ? new Dictionary<string, string>() : new Dictionary<string, string>(createTags);

                    foreach (var tag in oneDisk.diskTagList)
                    {
                        // Tags on the shared exclusion list are never carried over to the new
                        // disk.
                        if (AzureResourceManagement.TagsToExcludeList.Contains(tag.strTagName))
                            continue;

                        const string replicationGuidTag = "_CV_REPLICATION_DISK_GUID_";
                        // The replication GUID tag is never taken from the disk info.
                        // CreateManagedDiskFromBlob reads it from the backup blob's metadata
                        // instead.
                        if (tag.strTagName.Equals(replicationGuidTag, StringComparison.Ordinal))
                            continue;

                        if (!updatedTags.ContainsKey(tag.strTagName))
                        {
                            AzureLogger.DebugLow("GetUpdatedDiskTagsFromDiskInfo", "Adding tag name [{0}] value [{1}] for disk [{2}]", tag.strTagName, tag.strTagValue, managedDiskName);
                            updatedTags.Add(tag.strTagName, tag.strTagValue);
                        }
                        else
                        {
                            AzureLogger.DebugLow("GetUpdatedDiskTagsFromDiskInfo", "Updating tag name [{0}] with value [{1}] for disk [{2}]", tag.strTagName, tag.strTagValue, managedDiskName);
                            updatedTags[tag.strTagName] = tag.strTagValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AzureLogger.Error("GetUpdatedDiskTagsFromDiskInfo", "Exception - [{0}]", ex.ToString());
            }

            return updatedTags;
        }

        /// <summary>
        /// Creates one managed disk in strRG, either imported from oneDisk's backup blob or empty
        /// when there is no blob. On success it returns true and rewrites oneDisk's managed disk
        /// ID, SKU, isManagedDisk flag and label. On failure or exception it returns false. A
        /// temporary clone blob made for a premium source account is deleted in the finally block
        /// whatever the outcome.
        /// </summary>
        public bool CreateManagedDiskFromBlob(SDiskInfoLib oneDisk, string strLocation, string strRG, bool isPremiumSize, bool useSourceDiskName, string hyperVGeneration, List<AzureCommon.AzureDiskDetail> diskEncryptions, List<string> availabilityZones)
        {
            string sourceBlobURI = "";
            string clonedBlobName = "";
            // Set only once a clone blob exists. The finally block uses it to decide whether to
            // delete sourceBlobURI.
            bool isClonedBlobCreated = false;

            try
            {
                bool isEmptyDisk = false;

                if (string.IsNullOrEmpty(oneDisk.strMediaLink) &&
                    string.IsNullOrEmpty(oneDisk.strStorageAccount))
                {
                    // Create empty disk if the media link wasn't present in SDiskInfoLib.
                    isEmptyDisk = true;
                }
                else
                {
                    // The media link is rebuilt from account, container and name, replacing any
                    // value already stored in oneDisk.
                    oneDisk.strMediaLink = m_storage.GetBlobMediaLinkUri(oneDisk.strStorageAccount, oneDisk.strContainer, oneDisk.strName);
                    AzureLogger.debugLow("Blob URI : [{0}]", oneDisk.strMediaLink);

                    if (!string.IsNullOrEmpty(oneDisk.strName))
                    {
                        // The existence check looks in the disk's own container. A missing blob
                        // makes this an empty disk. An empty strName leaves isEmptyDisk false.
                        isEmptyDisk = !m_storage.CheckIfBlobExists(oneDisk.strStorageAccount, oneDisk.strContainer, oneDisk.strName);
                    }
                }

                string managedDiskName = "";
                bool useSourceDiskNameAndIsOSDisk;
                // The source name is reused only when the caller asks and the name is known. An
                // existing disk with that name that is attached to a VM (ManagedBy set) forces a
                // name taken from strName instead. An unattached one is deleted so its name can be
                // reused.
                if (useSourceDiskName && !string.IsNullOrEmpty(oneDisk.strSourceDiskName))
                {
                    managedDiskName = oneDisk.strSourceDiskName;

                    if (ManagedDiskOps.ManagedDiskRESTOps.GetManagedDisk(strRG, managedDiskName, out ManagedDisk existingDisk))
                    {
                        if (!string.IsNullOrEmpty(existingDisk?.ManagedBy))
                        {
                            managedDiskName = "";
                        }
                        else
                        {
                            // This delete was possibly an unsuccessful restore earlier, let's delete this
                            // one so that we can go ahead and recreate this.
                            ManagedDiskOps.ManagedDiskRESTOps.DeleteManagedDisk(strRG, managedDiskName);
                        }
                    }
                }

                // Passed to GetUniqueManagedDiskName. For example, an OS disk restored without
                // source naming gives true, and any data disk gives false.
                useSourceDiskNameAndIsOSDisk = oneDisk.isOSDisk && !useSourceDiskName;

                if (string.IsNullOrEmpty(managedDiskName))
                {
                    managedDiskName = oneDisk.strName;
                }

                // The name returned here is used for every later call and is stored in
                // strDiskLabel at the end.
                managedDiskName = GetUniqueManagedDiskName(managedDiskName, strRG, oneDisk.isOSDisk, useSourceDiskNameAndIsOSDisk);
                // Only the value "V2" is logged as generation 2. Any other value, including null,
                // is logged as 1.
                AzureLogger.Debug("CreateManagedDiskFromBlob", "Creating managed disk with name [{0}] for Blob [{1}] as Gen {2}, DiskSizeGB [{3}]", managedDiskName, oneDisk.strMediaLink, (hyperVGeneration == "V2") ? "2" : "1", oneDisk.diskSizeInGB);

                // The encryption set is read now but applied only after the disk exists, through
                // UpdateManagedDiskEncryptionSetInfo.
                var diskEncryptionSetInfo = DiskEncryptionSets.GetDiskEncryptionSetFromSDiskInfo(oneDisk);
                if (diskEncryptionSetInfo == null)
                {
                    AzureLogger.Debug("CreateManagedDiskFromBlob", "DiskEncryptionSet info not specified or default for disk [{0}].  Disk will use default platform managed key encryption", managedDiskName);
                }
                else
                {
                    AzureLogger.Debug("CreateManagedDiskFromBlob", "Adding DiskEncryptionSet [{0}], type [{1}] to disk [{2}].",
                        diskEncryptionSetInfo.DiskEncryptionSetId,
                        diskEncryptionSetInfo.Type,
                        managedDiskName);
                }

                ManagedDisk managedDiskData = null;
                string _storageAccountType = oneDisk.strStorageAccountType;
                // && binds tighter than ||, so Standard_LRS is chosen when the recorded SKU is
                // missing, when IsValidDiskSKU rejects it, or when it is premium and the VM size
                // is not premium-capable. For example, Premium_LRS with a non-premium size becomes
                // Standard_LRS.
                if (string.IsNullOrEmpty(_storageAccountType) || !IsValidDiskSKU(_storageAccountType) ||
                    _storageAccountType.ToLower().Contains("premium") && !isPremiumSize)
                {
                    _storageAccountType = "Standard_LRS";
                    AzureLogger.debug("Selecting Standard Disk SKU for [{0}]", managedDiskName);
                }

                // SKU names without an underscore are mapped case-insensitively to the underscored
                // form. For example, premiumlrs becomes Premium_LRS. This must run before the zone
                // check below, which compares against the exact string Premium_LRS.
                if (string.Compare(_storageAccountType, "StandardLRS", true) == 0)
                {
                    _storageAccountType = "Standard_LRS";
                }
                else if (string.Compare(_storageAccountType, "PremiumLRS", true) == 0)
                {
                    _storageAccountType = "Premium_LRS";
                }

                // The zone check runs only when zones were requested, so a zoneless restore keeps
                // a premium SKU.
                if (availabilityZones != null &&
                    availabilityZones.Count > 0 &&
                    _storageAccountType == "Premium_LRS" &&
                    !IsPremiumStorageSupportedZones(strLocation, oneDisk.diskSizeInGB, availabilityZones))
                {
                    // Falling back to Standard SKU
                    // Since the availability zone support for Premium SKU differs per region and disk sizes
                    // Need to exit with failure or fall back to Standard SKU.
                    _storageAccountType = "Standard_LRS";
                    AzureLogger.debug("Setting the disk SKU to [Standard_LRS] since Premium disk SKU is not available in all availability zones");
                }

                bool isBackupStorageAccountPremium = false;
                SStorageAccountInfoLib storageAccountInfo = null;
                // A premium backup storage account sends the import down the clone path below.
                // storageAccountInfo also supplies the account ID used in the import request.
                if (!string.IsNullOrEmpty(oneDisk.strStorageAccount))
                {
                    storageAccountInfo = m_storage.GetStorageAccountInfo(oneDisk.strStorageAccount);
                    if (storageAccountInfo.strAccountType.ToLower().Contains("premium"))
                    {
                        isBackupStorageAccountPremium = true;
                    }
                }
                if (isEmptyDisk)
                {
                    AzureLogger.Debug("CreateManagedDiskFromBlob", "Creating empty disk of size [{0}GB] since the underlying blob [{1}] is not specified, not present or invalid", oneDisk.diskSizeInGB, oneDisk.strMediaLink);
                    // An empty disk carries only name, SKU, location, zones, size and, for a V2 OS
                    // disk, the generation. Encryption settings and security type from the disk
                    // info are not applied to it.
                    managedDiskData = new ManagedDisk()
                    {
                        Name = managedDiskName,
                        Sku = new DiskSku() { Name = _storageAccountType },
                        Location = strLocation,
                        Zones = availabilityZones,
                        Properties = new Properties()
                        {
                            CreationData = new CreationData() { CreateOption = "Empty" },
                            DiskSizeGB = (int)oneDisk.diskSizeInGB,
                            HyperVGeneration = ((oneDisk.isOSDisk && hyperVGeneration == "V2") ? hyperVGeneration : null),
                            EncryptionSettingsCollection = new EncryptionSettingsCollection()
                            {
                                ManagedEnabled = false,
                            },
                        }
                    };
                }
                else
                {
                    // For a premium source account the import reads from a copy of the blob in the
                    // same container, not from the backup blob itself.
                    if (isBackupStorageAccountPremium)
                    {
                        AzureLogger.debug("Premium storage account detected. Trying to create a clone for blob [{0}]", oneDisk.strName);

                        // The clone name is the blob name up to its last ".vhd" (or the whole
                        // name when it has none), cut to 1000 characters, plus "-copy.vhd". For
                        // example, disk0.vhd becomes disk0-copy.vhd.
                        int vhdSuffixIndex = oneDisk.strName.LastIndexOf(".vhd");
                        clonedBlobName = vhdSuffixIndex >= 0 ? oneDisk.strName.Substring(0, vhdSuffixIndex) : oneDisk.strName;
                        if (clonedBlobName.Length > 1000)
                        {
                            clonedBlobName = clonedBlobName.Substring(0, 1000);
                        }
                        clonedBlobName = clonedBlobName + "-copy.vhd";

                        // sourceBlobURI receives the clone's URI, which both the import and the
                        // finally cleanup use. The size output is not used.
                        isClonedBlobCreated = m_storage.CreateBlobFromBlobOrSnapshot(
                            oneDisk.strMediaLink,
                            oneDisk.strStorageAccount,
                            oneDisk.strContainer,
                            clonedBlobName,
                            out sourceBlobURI,
                            out long iblobSizeInBytes,
                            false);

                        // If cloning fails the flag is cleared, so the import falls back to the
                        // original media link.
                        if (!isClonedBlobCreated)
                        {
                            AzureLogger.debug("Failed to create clone blob. Proceeding with the source blob itself.");
                            isBackupStorageAccountPremium = false;
                        }
                    }

                    // SourceUri is the clone when one was made and the media link otherwise.
                    // StorageAccountId is null when no storage account was named.
                    CreationData creationData = new CreationData()
                    {
                        CreateOption = "Import",
                        SourceUri = isBackupStorageAccountPremium ? sourceBlobURI : oneDisk.strMediaLink,
                        StorageAccountId = storageAccountInfo?.strId ?? null
                    };

                    managedDiskData = new ManagedDisk()
                    {
                        Name = managedDiskName,
                        Sku = new DiskSku() { Name = _storageAccountType },
                        Location = strLocation,
                        Zones = availabilityZones,
                        Properties = new Properties()
                        {
                            CreationData = creationData,
                            HyperVGeneration = ((oneDisk.isOSDisk && hyperVGeneration == "V2") ? hyperVGeneration : null),
                            EncryptionSettingsCollection = new EncryptionSettingsCollection()
                            {
                                ManagedEnabled = false,
                            },
                            DiskSizeGB = (int)oneDisk.diskSizeInGB,
                        }
                    };

                    // Encryption settings come from the source VM's disk details. An OS disk takes
                    // the first entry marked IsOsDisk. A data disk is matched by source disk name,
                    // case-insensitively, and only when the first entry says the source disks were
                    // managed.
                    if (diskEncryptions != null)
                    {
                        AzureCommon.AzureDiskDetail diskEncryption = null;
                        if (oneDisk.isOSDisk)
                        {
                            var osDiskEncryptionList = diskEncryptions.Where(s =>
                                                s.IsOsDisk).ToList();
                            if(osDiskEncryptionList != null && osDiskEncryptionList.Count > 0)
                            {
                                diskEncryption = osDiskEncryptionList[0];
                            }
                        }
                        else
                        {
                            AzureLogger.Debug("CreateManagedDiskFromBlob", "Looking for encryption details for original disk [{0}]", oneDisk.strSourceDiskName);

                            if (diskEncryptions?.FirstOrDefault()?.IsManagedDisk == true)
                            {
                                diskEncryption = diskEncryptions.Where(s => s.DiskName.Equals(oneDisk.strSourceDiskName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                            }
                        }

                        if (diskEncryption != null)
                        {
                            var encSettingsCollection = diskEncryption.EncryptionSettingsCollection;

                            // ADE settings are copied only when they are enabled and their first
                            // settings entry exists. Otherwise the request keeps ManagedEnabled
                            // false.
                            if (encSettingsCollection?.IsEnabled == true)
                            {
                                if (encSettingsCollection?.EncryptionSettings?[0] != null)
                                {
                                    // The settings are serialized to JSON and read back to turn
                                    // the source's collection type into the request model's
                                    // EncryptionSettingsCollection.
                                    var encryptionSettingsJson = encSettingsCollection.ToJSON(true);
                                    AzureLogger.Debug("CreateManagedDiskFromBlob", "Adding ADE encryption settings to managed disk [{0}], encryption settings [{1}]", managedDiskName, encryptionSettingsJson);

                                    EncryptionSettingsCollection encryptionSettingsCollection = AzureUtils.JsonToObject<EncryptionSettingsCollection>(encryptionSettingsJson);

                                    managedDiskData.Properties.EncryptionSettingsCollection = encryptionSettingsCollection;
                                }
                            }
                        }
                    }

                    // The security profile is set only for imported disks, and only when the disk
                    // info records a security type. The secure disk encryption set ID may be null.
                    if (!string.IsNullOrEmpty(oneDisk.diskSecurityType))
                    {
                        AzureLogger.Debug("CreateManagedDiskFromBlob", "Setting disk security profile for disk [{0}], security type [{1}], secure DES ID [{2}]", managedDiskName, oneDisk.diskSecurityType, oneDisk.secureVMDiskEncryptionSetId ?? "not set");
                        managedDiskData.Properties.SecurityProfile = new AzureCommon.Compute.Models.DiskSecurityProfile { SecurityType = oneDisk.diskSecurityType, SecureVMDiskEncryptionSetId = oneDisk.secureVMDiskEncryptionSetId };
                    }
                }

                // For imported disks the tag dictionary is always created, and the replication
                // GUID is copied from the backup blob's metadata when present. Empty disks keep
                // Tags null at this point.
                if (!isEmptyDisk)
                {
                    CloudPageBlob blob = m_storage.GetCloudPageBlob(oneDisk.strStorageAccount, oneDisk.strContainer, oneDisk.strName);
                    const string replicationGuidTag = "_CV_REPLICATION_DISK_GUID_";
                    string diskGuidValue = "";
                    managedDiskData.Tags = new Dictionary<string, string>();

                    if (blob?.Metadata?.TryGetValue(replicationGuidTag, out diskGuidValue) == true)
                    {
                        managedDiskData.Tags.Add(replicationGuidTag, diskGuidValue);
                    }
                }

                // The architecture is sent as a supported capability on both empty and imported
                // disks when the disk info records one.
                if (!string.IsNullOrEmpty(oneDisk.strArchitecture))
                {
                    managedDiskData.Properties.SupportedCapabilities = new AzureCommon.Compute.Models.SupportedCapabilities { Architecture = oneDisk.strArchitecture };
                }

                // IncludeTagsInCreateRequests decides whether disk-info tags go in the create
                // request or in a separate update after creation. Exactly one of the two paths
                // runs.
                if (IncludeTagsInCreateRequests)
                {
                    managedDiskData.Tags = GetUpdatedDiskTagsFromDiskInfo(managedDiskData.Tags, oneDisk, managedDiskName) ?? managedDiskData.Tags;
                    
                    if (managedDiskData.Tags?.Any() == true)
                    {
                        AzureLogger.Debug("CreateManagedDiskFromBlob", "Adding tags [{0}] to managed disk create call", AzureUtils.ObjectToJson(managedDiskData.Tags, false));
                    }
                }
                
                // A false return and a null disk both count as failure. The finally block still
                // removes any clone.
                if (!this.ManagedDiskOps.ManagedDiskRESTOps.CreateManagedDisk(strRG, managedDiskName, managedDiskData, out var managedDisk) 
                    || (managedDisk == null))
                {
                    AzureLogger.error("Failed to create managed disk for Blob [{0}]", isClonedBlobCreated? sourceBlobURI : oneDisk.strMediaLink);
                    return false;
                }
                else
                {
                    // Tags are applied here only when they were left out of the create request
                    // above.
                    if (!IncludeTagsInCreateRequests)
                    {
                        managedDiskData.Tags = GetUpdatedDiskTagsFromDiskInfo(managedDiskData.Tags, oneDisk, managedDiskName);
                        
                        if (managedDiskData.Tags?.Any() == true)
                        {
                            AzureLogger.Debug("CreateManagedDiskFromBlob", "Adding tags [{0}] to managed disk update call", AzureUtils.ObjectToJson(managedDiskData.Tags, false));

                            try
                            {
                                if (managedDiskData.Tags?.Any() == true)
                                {
                                    AzureLogger.Debug("CreateManagedDiskFromBlob", "[{0}] tags in tag list.  Updating managed disk tags", managedDiskData.Tags.Count);

                                    // managedDisk is replaced by the update call's output when
                                    // there is one, and
                                    // that object supplies the ID and SKU written back below. A
                                    // failed update, or a response with no tags, only adds a
                                    // warning, and the disk still counts as created.
                                    if (!ManagedDiskOps.UpdateManagedDiskTags(strRG, managedDiskName, managedDiskData.Tags, out var taggedDisk) 
                                        || (taggedDisk?.Tags?.Count ?? 0) <= 0)
                                    {
                                        var warning = string.Format("Failed to update tags for disk [{0}]", managedDisk.Id);
                                        AzureLogger.Debug("CreateManagedDiskFromBlob", warning);
                                        AddWarning(warning);
                                    }
                                    managedDisk = taggedDisk ?? managedDisk;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors in the tag update are logged and swallowed, so they never
                                // turn a created disk into a false return.
                                AzureLogger.debug("CreateManagedDiskFromBlob Exception {0} in updating tags on disk [{1}]", ex.ToString(), managedDisk.Id);
                            }
                        }
                    }

                    // The result is not checked. A failure shows at most as a warning, depending
                    // on m_bSuppressDESUpdateFailureWarning.
                    if (diskEncryptionSetInfo != null)
                    {
                        UpdateManagedDiskEncryptionSetInfo(strRG, managedDiskName,diskEncryptionSetInfo, ref managedDisk, m_bSuppressDESUpdateFailureWarning);
                    }

                    AzureLogger.debug("Managed Disk with name [{0}] created successfully for Blob [{1}]",
                        managedDiskName,
                        isClonedBlobCreated ? sourceBlobURI : oneDisk.strMediaLink);

                    // These writes mark the disk as done, so PrepareManagedVMRestore skips it on a
                    // later pass. The SKU stored is the one the service returned.
                    oneDisk.strManagedDiskID = managedDisk.Id;
                    oneDisk.strStorageAccountType = managedDisk.Sku.Name.ToString();
                    oneDisk.isManagedDisk = true;
                    oneDisk.strDiskLabel = managedDiskName;
                }
            }
            catch (Exception ex)
            {
                // The message is kept for LastErrorString, and false tells PrepareManagedVMRestore
                // to stop.
                m_lastErrorString = ex.Message;
                AzureLogger.error("CreateManagedDiskFromBlob Exception- {0}", ex.ToString());
                return false;
            }
            finally
            {
                // Runs on success, failure and exception alike, so the temporary clone never
                // outlives this call. A failed delete is not logged.
                if (isClonedBlobCreated)
                {
                    if (m_storage.DeleteBlob(sourceBlobURI))
                    {
                        AzureLogger.debug("Successfully deleted clone blob [{0}]", clonedBlobName);
                    }
                }
            }

            return true;
        }
    }
}
