/*
 * Creates Azure managed disks from storage blobs or from snapshots, and fills in a VM definition
 * from a saved configuration JSON. Both disk-creating methods follow the same steps: resolve a
 * source (the blob itself, a temporary or cloned copy, or a managed snapshot), choose a disk SKU
 * that falls back to Standard_LRS, choose a disk name, then call Disks.CreateOrUpdate
 * synchronously. Each of them removes any temporary blob in a finally block. They report failure
 * by returning false, usually with m_lastErrorString set, and they catch every exception rather
 * than throwing. Storage work goes through m_storage and compute work through GetComputeClient(),
 * so both must be ready before any of these methods is called.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

using Hyak.Common;

using Microsoft.Azure;
using Microsoft.Azure.Management.Compute;

using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Microsoft.Rest.Azure.OData;

using Microsoft.Azure.Management.Network;
using Microsoft.Azure.Management.Network.Models;
using Microsoft.Azure.Management.Resources;
using Microsoft.Azure.Management.Resources.Models;

using Microsoft.Azure.Management.Storage;
using static AzureSDKWrapper.AzureCommon;

using Newtonsoft.Json;
using AzureSDKWrapperLoggerManaged;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.WindowsAzure.Storage.Shared.Protocol;

namespace AzureSDKWrapper
{
    internal partial class AzureResourceCompute : AzureResourceBase, AzureSDKWrapper.AzureCommon.IAzureCompute
    {
        /// <summary>
        /// Imports one disk described by oneDisk as a managed disk in resource group strRG. On
        /// success it writes the new disk ID and the SKU that was actually used back into oneDisk
        /// and sets isManagedDisk. If the disk has neither a media link nor a storage account, or
        /// the named blob is missing, an empty disk of oneDisk.diskSizeInGB is created instead of
        /// an import.
        /// </summary>
        public bool CreateManagedDiskFromBlob(SDiskInfoLib oneDisk, string strLocation, string strRG, bool isPremiumSize, bool useSourceDiskName, string hyperVGeneration, List<SDiskInfoLib> diskEncryptions, List<string> availabilityZones)
        {
            // These are declared outside the try block so that the finally block can still see
            // whether a clone was made and which URI to delete.
            string strClonedBlobUri = "";
            string strClonedBlobName = "";
            bool bClonedBlob = false;
            try
            {
                bool blobDoesNotExist = false;

                // An empty disk is chosen only when both the media link and the storage account
                // are empty. If either one is present, the media link is rebuilt from the account,
                // container and name.
                if ((string.IsNullOrEmpty(oneDisk.strMediaLink)) &&
                    string.IsNullOrEmpty(oneDisk.strStorageAccount))
                {
                    blobDoesNotExist = true;
                }
                else
                {
                    // Build the source blob URI
                    oneDisk.strMediaLink =
                        m_storage.GetBlobMediaLinkUri(oneDisk.strStorageAccount, oneDisk.strContainer, oneDisk.strName);
                    AzureLogger.debugLow("Blob URI : [{0}]", oneDisk.strMediaLink);

                    // The existence check runs only when a blob name is given. With an empty name,
                    // blobDoesNotExist stays false and the import path is taken.
                    if ((!string.IsNullOrEmpty(oneDisk.strName)) &&
                        (!m_storage.CheckIfBlobExists(oneDisk.strStorageAccount, oneDisk.strContainer, oneDisk.strName)))
                    {
                        blobDoesNotExist = true;
                    }
                }

                string diskName = oneDisk.strName;
                // The unique name is computed first, even when it is then replaced by the source
                // disk name below.
                diskName = GetUniqueManagedDiskName(diskName, strRG, oneDisk.isOSDisk);
                // When the source name is reused, it skips the uniqueness step. For example, a
                // 60-character name keeps its first 50 characters, and any managed disk already
                // holding that name in strRG is deleted.
                if (useSourceDiskName && !string.IsNullOrEmpty(oneDisk.strSourceDiskName))
                {
                    diskName = oneDisk.strSourceDiskName;

                    if (diskName.Length > 50)
                    {
                        diskName = diskName.Substring(0, 50);
                    }

                    // Delete existing managed disk with the same name
                    DeleteManagedDisk(strRG, diskName).Wait();
                }

                AzureLogger.debug("Creating managed disk with name [{0}] for Blob [{1}] as Gen {2}", diskName, oneDisk.strMediaLink,
                    ((hyperVGeneration == "V2") ? "2" : "1"));

                Microsoft.Azure.Management.Compute.Models.Disk diskToCreate = new Microsoft.Azure.Management.Compute.Models.Disk();
                string diskSKU = oneDisk.strStorageAccountType;

                // A SKU that is empty, that IsValidDiskSKU rejects, or that asks for premium when
                // the VM size cannot use premium becomes Standard_LRS. For example, "Premium_LRS"
                // with isPremiumSize false ends up as "Standard_LRS".
                if (string.IsNullOrEmpty(diskSKU) ||
                    (!IsValidDiskSKU(diskSKU)) ||
                    (diskSKU.ToLower().Contains("premium") && (!isPremiumSize)))
                {
                    diskSKU = "Standard_LRS";
                    AzureLogger.debug("Selecting Standard Disk SKU for [{0}]", diskName);
                }

                // 6/26/2018: Auto adjust the disk SKU names when they were set using older SKU naming convention
                if (string.Compare(diskSKU, "StandardLRS", true) == 0)
                {
                    diskSKU = "Standard_LRS";
                }
                else if (string.Compare(diskSKU, "PremiumLRS", true) == 0)
                {
                    diskSKU = "Premium_LRS";
                }

                // Premium is downgraded only when zones are requested and
                // IsPremiumStorageSupportedZones reports no support for this location, size and
                // zone list. Without zones the premium SKU is kept.
                if (((availabilityZones != null) && (availabilityZones.Count > 0)) &&
                    (diskSKU == Microsoft.Azure.Management.Compute.Models.StorageAccountTypes.PremiumLRS) &&
                    (!IsPremiumStorageSupportedZones(strLocation, oneDisk.diskSizeInGB, availabilityZones)))
                {
                    diskSKU = "Standard_LRS";
                    AzureLogger.debug("Setting the disk SKU to [Standard_LRS] since Premium disk SKU is not available in all availability zones");
                }

                // The storage account type is looked up only when an account name is present. Any
                // account type containing "premium" (case-insensitive) marks the source for
                // cloning.
                if ((!string.IsNullOrEmpty(oneDisk.strStorageAccount)) &&
                    m_storage.GetStorageAccountInfo(oneDisk.strStorageAccount)
                    .strAccountType.ToLower().Contains("premium"))
                {
                    // Looks like we are trying to clone from an existing premium blob ..
                    // Clone it first before using it as a source for Disk creation !
                    bClonedBlob = true;
                }

                // The empty-disk path never uses the clone, even if bClonedBlob was set above. No
                // encryption settings are applied on this path.
                if (blobDoesNotExist)
                {
                    AzureLogger.debug(
                        "Creating empty disk of size [{0}GB] since the underlying blob [{1}] is not present or invalid",
                        oneDisk.diskSizeInGB, oneDisk.strMediaLink);

                    Microsoft.Azure.Management.Compute.Models.CreationData objCreationData =
                        new Microsoft.Azure.Management.Compute.Models.CreationData(Microsoft.Azure.Management.Compute.Models.DiskCreateOption.Empty);
                    Microsoft.Azure.Management.Compute.Models.DiskSku diskSKUToCreate =
                            new Microsoft.Azure.Management.Compute.Models.DiskSku(diskSKU);

                    diskToCreate = new Microsoft.Azure.Management.Compute.Models.Disk(
                        strLocation,
                        objCreationData,
                        null,
                        diskName,
                        null,
                        null,
                        null,
                        diskSKUToCreate,
                        availabilityZones, diskSizeGB: (int)(oneDisk.diskSizeInGB),
                        hyperVGeneration: ((oneDisk.isOSDisk && (hyperVGeneration == "V2")) ? hyperVGeneration : null));
                }
                else
                {
                    if (bClonedBlob)
                    {
                        AzureLogger.debug("Premium storage account detected. Trying to create a clone for blob [{0}]", oneDisk.strName);

                        // Construct the new blob name
                        strClonedBlobName = (oneDisk.strName.LastIndexOf(".vhd") >= 0) ? oneDisk.strName.Substring(0, oneDisk.strName.LastIndexOf(".vhd")) : oneDisk.strName;
                        if (strClonedBlobName.Length > 1000)
                        {
                            strClonedBlobName = strClonedBlobName.Substring(0, 1000);
                        }
                        strClonedBlobName += "-copy.vhd";

                        // Create a clone
                        long clonedBlobSize;
                        // The clone is created in the same storage account and container as the
                        // source blob, and its URI comes back through strClonedBlobUri.
                        if (!m_storage.CreateBlobFromBlobOrSnapshot(
                                                        oneDisk.strMediaLink,
                                                        oneDisk.strStorageAccount,
                                                        oneDisk.strContainer,
                                                        strClonedBlobName,
                                                        out strClonedBlobUri,
                                                        out clonedBlobSize,
                                                        redactSas:false))
                        {
                            // Clearing bClonedBlob makes the import use the original media link,
                            // and it also stops the finally block from trying to delete a clone
                            // that was never created.
                            AzureLogger.debug("Failed to create clone blob. Proceeding with the source blob itself.");
                            bClonedBlob = false;
                        }
                    }

                    // Import reads the VHD from SourceUri, which is the clone when one exists and
                    // the source blob otherwise.
                    Microsoft.Azure.Management.Compute.Models.CreationData objCreationData =
                        new Microsoft.Azure.Management.Compute.Models.CreationData(Microsoft.Azure.Management.Compute.Models.DiskCreateOption.Import)
                        {
                            SourceUri = ((bClonedBlob) ? strClonedBlobUri : oneDisk.strMediaLink)
                        };

                    Microsoft.Azure.Management.Compute.Models.DiskSku diskSKUToCreate =
                            new Microsoft.Azure.Management.Compute.Models.DiskSku(diskSKU);

                    diskToCreate = new Microsoft.Azure.Management.Compute.Models.Disk(
                        strLocation,
                        objCreationData,
                        null,
                        diskName,
                        null,
                        null,
                        null,
                        diskSKUToCreate,
                        availabilityZones,
                        hyperVGeneration: ((oneDisk.isOSDisk && (hyperVGeneration == "V2")) ? hyperVGeneration : null));

                    // Encryption is applied only on the import path and only for an OS disk. The
                    // first entry in diskEncryptions whose isOSDisk flag is set is used, and any
                    // later OS entries are ignored.
                    if (diskEncryptions != null)
                    {
                        SDiskInfoLib diskEncryption = null;
                        if (oneDisk.isOSDisk)
                        {
                            // Where followed by ToList returns an empty list rather than null when
                            // nothing matches, so the Count check is what actually decides whether
                            // an entry exists.
                            List<SDiskInfoLib> osDiskEncryptionS = diskEncryptions.Where(s => s.isOSDisk).ToList();
                            if (osDiskEncryptionS != null && osDiskEncryptionS.Count > 0)
                            {
                                diskEncryption = osDiskEncryptionS[0];
                            }

                            if (diskEncryption != null)
                            {
                                SEncryptionSettings encryptionSettings = diskEncryption.encryptionSettings;

                                // Settings are copied only when bEnabled is true. A present but
                                // disabled settings object leaves the disk unencrypted.
                                if (encryptionSettings != null && encryptionSettings.bEnabled == true)
                                {
                                    //Add encryption setting info into disk object
                                    Microsoft.Azure.Management.Compute.Models.EncryptionSettingsElement encryptionSettingsElementObj =
                                    new Microsoft.Azure.Management.Compute.Models.EncryptionSettingsElement();

                                    // The disk encryption key needs only a vault ID. Its strId is
                                    // passed as the secret URL.
                                    if (encryptionSettings.diskEncryptionKey != null && !string.IsNullOrEmpty(encryptionSettings.diskEncryptionKey.strVaultId))
                                    {
                                        encryptionSettingsElementObj.DiskEncryptionKey =
                                            new Microsoft.Azure.Management.Compute.Models.KeyVaultAndSecretReference()
                                            {
                                                SecretUrl = encryptionSettings.diskEncryptionKey.strId,
                                                SourceVault = new Microsoft.Azure.Management.Compute.Models.SourceVault(encryptionSettings.diskEncryptionKey.strVaultId)
                                            };
                                    }

                                    // The key encryption key is added only when both its vault ID
                                    // and its key ID are non-empty. Otherwise the element holds
                                    // just the disk encryption key.
                                    if (encryptionSettings.keyEncryptionKey != null
                                        && !string.IsNullOrEmpty(encryptionSettings.keyEncryptionKey.strVaultId)
                                        && !string.IsNullOrEmpty(encryptionSettings.keyEncryptionKey.strId))
                                    {
                                        encryptionSettingsElementObj.KeyEncryptionKey =
                                            new Microsoft.Azure.Management.Compute.Models.KeyVaultAndKeyReference()
                                            {
                                                KeyUrl = encryptionSettings.keyEncryptionKey.strId,
                                                SourceVault = new Microsoft.Azure.Management.Compute.Models.SourceVault(encryptionSettings.keyEncryptionKey.strVaultId)
                                            };
                                    }

                                    // The collection is marked enabled with a single element, even
                                    // if neither key reference was filled in above.
                                    diskToCreate.EncryptionSettingsCollection =
                                        new Microsoft.Azure.Management.Compute.Models.EncryptionSettingsCollection()
                                        {
                                            Enabled = true,
                                            EncryptionSettings = new List<Microsoft.Azure.Management.Compute.Models.EncryptionSettingsElement>() { encryptionSettingsElementObj }
                                        };
                                }
                            }
                        }
                    }
                }

                // The page blob is looked up from the original account, container and name, not
                // from the clone, so its metadata is read from the source.
                CloudPageBlob sourcePageBlob =
                    m_storage.GetCloudPageBlob(oneDisk.strStorageAccount, oneDisk.strContainer, oneDisk.strName);

                string diskReplicationGuid = "";
                // The ?. operator yields null when Metadata is null, and null == true is false, so
                // a blob without metadata simply gets no tag.
                if ((sourcePageBlob != null) &&
                    (sourcePageBlob.Metadata?.TryGetValue(REPLICATION_DISK_GUID_TAG_KEY, out diskReplicationGuid) == true))
                {
                    // When the replication GUID is present, it is copied onto the new disk as its
                    // only tag under REPLICATION_DISK_GUID_TAG_KEY.
                    diskToCreate.Tags = new Dictionary<string, string>()
                    {
                        { REPLICATION_DISK_GUID_TAG_KEY, diskReplicationGuid }
                    };
                }

                // CreateOrUpdate is the synchronous call, so the disk exists, or an exception has
                // been thrown, before the method moves on.
                Microsoft.Azure.Management.Compute.Models.Disk createdDisk =
                        this.GetComputeClient().Disks.CreateOrUpdate(strRG, diskName, diskToCreate);
                if (createdDisk == null)
                {
                    m_lastErrorString = string.Format("Failed to create managed disk for Blob [{0}]",
                        bClonedBlob ? strClonedBlobUri : oneDisk.strMediaLink);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }

                AzureLogger.debug("Managed Disk with name [{0}] created successfully for Blob [{1}]", diskName,
                    (bClonedBlob ? strClonedBlobUri : oneDisk.strMediaLink));

                oneDisk.strManagedDiskID = createdDisk.Id;
                // The SKU is read back from the created disk so that oneDisk records the SKU Azure
                // actually applied, including any downgrade to Standard_LRS.
                oneDisk.strStorageAccountType = createdDisk.Sku.Name.ToString();
                oneDisk.isManagedDisk = true;
            }
            catch (Exception ex)
            {
                // Any exception becomes a false return, with the message kept in m_lastErrorString
                // and the full text logged.
                m_lastErrorString = ex.Message;
                AzureLogger.error("CreateManagedDiskFromBlob Exception- {0}", ex.ToString());
                return false;
            }
            finally
            {
                // This runs on success, on failure and after an exception, so a clone created in
                // this call is removed in every case. The delete result is only logged, and never
                // changes the return value.
                if (bClonedBlob)
                {
                    if (m_storage.DeleteBlob(strClonedBlobUri))
                    {
                        AzureLogger.debug("Successfully deleted clone blob [{0}]", strClonedBlobName);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Creates a managed disk in strResourceGroup from the snapshot identified by
        /// strSnapshotGUID. When bManagedDiskSnapshot is true the source is a managed snapshot;
        /// otherwise it is a blob snapshot. The new disk ID is returned through strManagedDiskID.
        /// </summary>
        public bool CreateManagedDiskFromSnapshot(string strSourceDiskID, string strSourceLocation,
                                                string strSnapshotGUID, string strManagedDiskName, string strResourceGroup, string strDestLocation,
                                                string strVMSize, string strDiskSku,
                                                string strVMConfigJSON, bool bSnapBackup, bool bOSDisk, bool bManagedDiskSnapshot,
                                                List<string> availabilityZones,
                                                out string strManagedDiskID)
        {
            // The out value starts empty, so every false return leaves the caller with an empty
            // ID.
            strManagedDiskID = "";
            string tempBlobURI = "";

            try
            {
                AzureLogger.debug("CreateManagedDiskFromSnapshot - Source Disk ID [{0}], Source Location [{1}], Snapshot GUID [{2}], Resource Group [{3}], Destination Location [{4}], VMSize [{5}]",
                                    strSourceDiskID, strSourceLocation, strSnapshotGUID, strResourceGroup, strDestLocation, strVMSize);

                // Source disk ID, snapshot GUID, resource group, destination location and VM size
                // are all required. strSourceLocation and strManagedDiskName are not checked here.
                if (string.IsNullOrEmpty(strSourceDiskID) ||
                    string.IsNullOrEmpty(strSnapshotGUID) ||
                    string.IsNullOrEmpty(strResourceGroup) ||
                    string.IsNullOrEmpty(strDestLocation) ||
                    string.IsNullOrEmpty(strVMSize))
                {
                    AzureLogger.error("At least one of the parameters is invalid");
                    m_lastErrorString = "Invalid parameters provided for creating managed disk from snapshot";
                    return false;
                }

                string snapshotBlobURI = "";
                Microsoft.Azure.Management.Compute.Models.CreationData createDataObj = new Microsoft.Azure.Management.Compute.Models.CreationData();
                long diskSizeGB = 0;

                if (bManagedDiskSnapshot)
                {
                    SDiskInfoLib diskInfo = new SDiskInfoLib();
                    string sourceDiskResourceGroup;
                    string sourceDiskName;
                    // The resource group and disk name are parsed from the full source disk ID.
                    // The snapshot search then runs in that resource group, not in
                    // strResourceGroup.
                    if (!GetResourceNameAndGroupFromID(strSourceDiskID, out sourceDiskResourceGroup, out sourceDiskName))
                    {
                        AzureLogger.error("Failed to extract disk name from the source disk ID [{0}]", strSourceDiskID);
                        return false;
                    }

                    diskInfo.strName = sourceDiskName;
                    diskInfo.strManagedDiskID = strSourceDiskID;

                    diskSizeGB = diskInfo.diskSizeInGB;

                    // The first snapshot returned is used. Its strManagedDiskID holds the
                    // snapshot's resource ID, which is stored in snapshotBlobURI.
                    List<SDiskInfoLib> availableManagedSnaphots = GetManagedDiskSnapshots(diskInfo, strSnapshotGUID,
                            bSnapBackup, sourceDiskResourceGroup, true);

                    if (availableManagedSnaphots != null && availableManagedSnaphots.Count > 0)
                    {
                        snapshotBlobURI = availableManagedSnaphots[0].strManagedDiskID;
                        string snapshotResourceGroup;
                        string snapshotName;
                        if (GetResourceNameAndGroupFromID(snapshotBlobURI, out snapshotResourceGroup, out snapshotName))
                        {
                            // The size comes from the snapshot resource itself, and a null
                            // DiskSizeGB counts as 0. If the ID cannot be parsed, diskSizeGB keeps
                            // the value it took from diskInfo.
                            diskSizeGB = this.GetComputeClient().Snapshots.Get(snapshotResourceGroup, snapshotName).DiskSizeGB ?? 0;
                        }
                        // An SKU given by the caller takes precedence. Only an empty strDiskSku
                        // inherits the snapshot's storage account type.
                        if (string.IsNullOrEmpty(strDiskSku))
                        {
                            strDiskSku = availableManagedSnaphots[0].strStorageAccountType;
                        }

                        AzureLogger.debug("Found Snapshot [{0}] with snapshot GUID [{1}] in Resource Group [{2}]",
                                            snapshotBlobURI, strSnapshotGUID, sourceDiskResourceGroup);
                    }
                    else
                    {
                        m_lastErrorString = string.Format("No snapshots for disk [{0}] with snapshot GUID [{1}] in Resource Group [{2}]",
                            sourceDiskName, strSnapshotGUID, sourceDiskResourceGroup);
                        AzureLogger.error(m_lastErrorString);
                        return false;
                    }

                    // Locations are compared case-insensitively, so "EastUS" and "eastus" count as
                    // the same region and the disk is copied directly from the snapshot resource.
                    if (string.Compare(strSourceLocation, strDestLocation, true) == 0)
                    {
                        createDataObj = new Microsoft.Azure.Management.Compute.Models.CreationData(
                            createOption: Microsoft.Azure.Management.Compute.Models.DiskCreateOption.Copy,
                            sourceResourceId: snapshotBlobURI);
                    }
                    else
                    {
                        AzureLogger.error("Destination location [{0}] is different from source location [{1}]. Snap restores to different regions are NOT supported yet !", strDestLocation, strSourceLocation);
                        m_lastErrorString = string.Format("Snap restores to different regions aren't supported yet.");
                        return false;
                    }
                }
                else
                {
                    // The tag key depends on whether a backup snapshot is being restored, and the
                    // tag value must equal strSnapshotGUID for a blob snapshot to be returned.
                    string blobSnapshotArchivalTag = (bSnapBackup) ? "__GX_BACKUP__SNAP__" : "__GX_BACKUP__";

                    Tuple<string, string> snapShotGuidTag = new Tuple<string, string>(blobSnapshotArchivalTag, strSnapshotGUID);

                    List<SBlobInfoLib> blobSnapshots = m_storage.GetBlobSnapshots(strSourceDiskID, snapShotGuidTag);
                    if ((blobSnapshots == null) || (blobSnapshots.Count == 0))
                    {
                        m_lastErrorString = string.Format("No snapshots for blob [{0}] with snapshot GUID [{1}]", strSourceDiskID, strSnapshotGUID);
                        AzureLogger.error(m_lastErrorString);
                        return false;
                    }
                    // Only the first matching blob snapshot is used. Its URI is split into
                    // account, container and blob name, so the temporary copy lands in the same
                    // container.
                    snapshotBlobURI = blobSnapshots[0].uri;

                    string destStorageAccount;
                    string destContainer;
                    string destBlobName;
                    string destSasToken;

                    m_storage.ParseMediaLink(snapshotBlobURI, out destStorageAccount, out destContainer, out destBlobName, out destSasToken);

                    DateTime startTime = DateTime.Now;
                    // The name is a 16-character timestamp followed by "_GX_RESTORE.vhd", which
                    // gives 31 characters in total.
                    string tempBlobName = string.Format("{0}_GX_RESTORE.vhd", startTime.ToString("yyyymmddhhmmssff"));

                    // Max allowed is 80 characters
                    destBlobName = (destBlobName.LastIndexOf(".vhd") >= 0) ? destBlobName.Substring(0, destBlobName.LastIndexOf(".vhd")) : destBlobName;
                    // The base name is cut so that the combined name fits in 80 characters. For
                    // example, a 70-character base keeps 49 characters, and 49 + 31 = 80.
                    if (destBlobName.Length + tempBlobName.Length > 80)
                    {
                        destBlobName = destBlobName.Substring(0, 80 - tempBlobName.Length);
                    }
                    destBlobName = string.Format("{0}{1}", destBlobName, tempBlobName);

                    AzureLogger.debugLow("Temporary Blob Name [{0}]", destBlobName);

                    long targetFileSize;
                    // The snapshot is copied into a temporary page blob because the disk is
                    // imported from a URI. If tempBlobURI is set, the finally block deletes it
                    // even when this copy fails.
                    if (!m_storage.CreateBlobFromBlobOrSnapshot(snapshotBlobURI,
                        destStorageAccount,
                        destContainer,
                        destBlobName,
                        out tempBlobURI,
                        out targetFileSize,
                        redactSas: false))
                    {
                        m_lastErrorString = m_storage.GetLastErrorString();
                        return false;
                    }

                    AzureLogger.debug("Created temporary Blob [{0}] from Blob Snapshot [{1}] to import as Managed Disk", tempBlobURI, snapshotBlobURI);

                    // Integer division truncates, so 137438953472 bytes gives 128 GB and 1.5 GiB
                    // gives 1. This value is used only for the zone check below, not as the disk
                    // size.
                    diskSizeGB = targetFileSize / 1024 / 1024 / 1024;

                    createDataObj = new Microsoft.Azure.Management.Compute.Models.CreationData(
                        createOption: Microsoft.Azure.Management.Compute.Models.DiskCreateOption.Import,
                        sourceUri: tempBlobURI);
                }

                // The VM size decides whether a premium SKU is allowed. The rules below match
                // those in CreateManagedDiskFromBlob, except that the zone check uses the
                // destination location and the size resolved above.
                bool isPremiumSize = IsPremiumStorageCompatibleVMSize(strVMSize);
                if (string.IsNullOrEmpty(strDiskSku) ||
                    (!IsValidDiskSKU(strDiskSku)) ||
                    (strDiskSku.ToLower().Contains("premium") && (!isPremiumSize)))
                {
                    strDiskSku = "Standard_LRS";
                    AzureLogger.debug("Selecting Standard Disk SKU for [{0}]", strManagedDiskName);
                }

                // 6/26/2018: Auto adjust the disk SKU names when they were set using older SKU naming convention
                if (string.Compare(strDiskSku, "StandardLRS", true) == 0)
                {
                    strDiskSku = "Standard_LRS";
                }
                else if (string.Compare(strDiskSku, "PremiumLRS", true) == 0)
                {
                    strDiskSku = "Premium_LRS";
                }

                if (((availabilityZones != null) && (availabilityZones.Count > 0)) &&
                    (strDiskSku == Microsoft.Azure.Management.Compute.Models.StorageAccountTypes.PremiumLRS) &&
                    (!IsPremiumStorageSupportedZones(strDestLocation, diskSizeGB, availabilityZones)))
                {
                    strDiskSku = "Standard_LRS";
                    AzureLogger.debug("Setting the disk SKU to [Standard_LRS] since Premium disk SKU is not available in all availability zones");
                }

                // Get a Valid Destination Managed Disk Name
                strManagedDiskName = GetUniqueManagedDiskName(strManagedDiskName, strResourceGroup, bOSDisk);

                // A null zone list is logged as an empty string instead of failing inside
                // string.Join.
                AzureLogger.debug("Creating managed disk with name [{0}] for Snapshot [{1}] in Resource Group [{2}] Location [{3}], AvailabilityZones [{4}]",
                                    strManagedDiskName, snapshotBlobURI, strResourceGroup, strDestLocation,
                                    string.Join(",", availabilityZones ?? new List<string>()));

                Microsoft.Azure.Management.Compute.Models.DiskSku diskSKU =
                           new Microsoft.Azure.Management.Compute.Models.DiskSku(strDiskSku);

                // No size is passed, so the disk takes its source from createDataObj: a copy of
                // the managed snapshot or an import of the temporary blob.
                Microsoft.Azure.Management.Compute.Models.Disk diskToCreate =
                    new Microsoft.Azure.Management.Compute.Models.Disk(
                        strDestLocation,
                        createDataObj,
                        null,
                        strManagedDiskName,
                        null,
                        null,
                        null,
                        diskSKU,
                        availabilityZones);

                Microsoft.Azure.Management.Compute.Models.Disk createdDisk =
                    this.GetComputeClient().Disks.CreateOrUpdate(strResourceGroup, strManagedDiskName, diskToCreate);
                if (createdDisk == null)
                {
                    m_lastErrorString = string.Format("Failed to create managed disk from Snapshot [{0}]", snapshotBlobURI);
                    AzureLogger.error(m_lastErrorString);
                    return false;
                }

                AzureLogger.debug("Managed Disk with name [{0}] created successfully for Snapshot [{1}]",
                                    strManagedDiskName, snapshotBlobURI);


                strManagedDiskID = createdDisk.Id;

                // Clearing tempBlobURI after the delete keeps the finally block from deleting the
                // same blob a second time.
                if (!bManagedDiskSnapshot)
                {
                    AzureLogger.debug("Cleaning up temporary blob [{0}]...", tempBlobURI);
                    // We created a temp blob to import as a managed disk? 
                    // Delete the temp Blob now that we have imported it as a managed disk!
                    m_storage.DeleteBlob(tempBlobURI);
                    tempBlobURI = "";
                }
            }
            catch (Exception ex)
            {
                m_lastErrorString = ex.Message;
                AzureLogger.error("CreateManagedDiskFromSnapshot Exception- {0}", ex.ToString());
                return false;
            }
            finally
            {
                // This catches the temporary blob on every early return or exception after the
                // copy. On the managed-snapshot path tempBlobURI stays empty, so nothing is
                // deleted.
                if (!string.IsNullOrEmpty(tempBlobURI))
                {
                    AzureLogger.debug("Cleaning up temporary blob [{0}]...", tempBlobURI);
                    m_storage.DeleteBlob(tempBlobURI);
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a managed disk name from strCurrentDiskName and adds a timestamp suffix when a
        /// disk with that name already exists in the group. For example, "web01.vhd" for an OS disk
        /// becomes "web01_OSDisk_1", and becomes "web01_OSDisk_1_" plus 16 timestamp digits if that
        /// name is taken.
        /// </summary>
        private string GetUniqueManagedDiskName(string strCurrentDiskName, string strResourceGroup, bool isOSDisk)
        {
            string strNewDiskName = strCurrentDiskName;
            // EndsWith is case-sensitive here, so ".VHD" is not stripped.
            if (strNewDiskName.EndsWith(".vhd"))
            {
                strNewDiskName = strNewDiskName.Substring(0, strNewDiskName.LastIndexOf(".vhd"));
            }
            if (strNewDiskName.Length > 50)
            {
                strNewDiskName = strNewDiskName.Substring(0, 50);
            }

            // A name whose last character is not a letter, digit or underscore gets "_" appended.
            // For example, "data-" becomes "data-_".
            if (!Regex.IsMatch(strNewDiskName.Substring(strNewDiskName.Length - 1), "^[a-zA-Z\\d_]$"))
            {
                strNewDiskName += "_";
            }

            if (isOSDisk)
            {
                strNewDiskName += "_OSDisk_1";
            }

            // Disks.Get is used as an existence probe. Any exception, including not-found, is
            // logged and leaves the name as it is, so the method never fails the caller.
            try
            {
                Microsoft.Azure.Management.Compute.Models.Disk managedDisk =
                   this.GetComputeClient().Disks.Get(strResourceGroup, strNewDiskName);
                if ((managedDisk != null) && (!string.IsNullOrEmpty(managedDisk.Name)))
                {
                    // Looks like disk with the same name already exists !
                    // Construct a new name using timestamp suffix
                    DateTime timestamp = DateTime.Now;
                    strNewDiskName = string.Format("{0}_{1}", strNewDiskName, timestamp.ToString("MMddyyyyhhmmssff"));
                }
            }
            catch (Exception ex)
            {
                AzureLogger.debug("Managed disk with name [{0}] is not present in Resource Group [{1}] - {2}", strNewDiskName, strResourceGroup, ex.Message);
            }

            return strNewDiskName;
        }

        /// <summary>
        /// Returns true when any pattern matches anywhere in strVMSize, ignoring case, because the
        /// patterns are not anchored. For example, "Standard_D2s_v3" matches "Standard_D.*s_v3",
        /// while "Standard_A2" matches none and returns false.
        /// </summary>
        public bool IsPremiumStorageCompatibleVMSize(string strVMSize)
        {
            List<Regex> regexesPremiumStorageCompatibleVMSize = new List<Regex>()
            {
                new Regex("Standard_B.*s",RegexOptions.IgnoreCase),
                new Regex("Standard_D.*s_v3",RegexOptions.IgnoreCase),
                new Regex("Standard_D.*as_v4",RegexOptions.IgnoreCase),
                new Regex("Standard_DS.*_v2",RegexOptions.IgnoreCase),
                new Regex("Standard_DC.*s",RegexOptions.IgnoreCase),
                new Regex("Standard_F.*s_v2",RegexOptions.IgnoreCase),
                new Regex("Standard_E.*s_v3",RegexOptions.IgnoreCase),
                new Regex("Standard_E.*as_v4",RegexOptions.IgnoreCase),
                new Regex("Standard_M.*",RegexOptions.IgnoreCase),
                new Regex("Standard_DS1[1-5]_v2",RegexOptions.IgnoreCase),
                new Regex("Standard_GS.*",RegexOptions.IgnoreCase),
                new Regex("Standard_L.*s_v2",RegexOptions.IgnoreCase),
                new Regex("Standard_NC.*s_v2",RegexOptions.IgnoreCase),
                new Regex("Standard_NC.*s_v3",RegexOptions.IgnoreCase),
                new Regex("Standard_ND.*s_v2",RegexOptions.IgnoreCase),
                new Regex("Standard_ND.*s",RegexOptions.IgnoreCase),
                new Regex("Standard_NV.*s_v3",RegexOptions.IgnoreCase),
                new Regex("Standard_NV.*as_v4",RegexOptions.IgnoreCase),
                new Regex("Standard_HB.*rs",RegexOptions.IgnoreCase),
                new Regex("Standard_HC.*rs",RegexOptions.IgnoreCase),
            };

            foreach (var regex in regexesPremiumStorageCompatibleVMSize)
            {
                if (regex.IsMatch(strVMSize))
                {
                    AzureLogger.debugLow("VM Size [{0}] is premium Storage Compatible", strVMSize);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies settings from a saved VM configuration JSON into vm and vmParameters, both passed
        /// by reference. A missing or unparsable JSON returns true without changes, so callers
        /// treat the absence of a configuration as success.
        /// </summary>
        private bool CreateResourcesAndAdjustVMConfiguration(
                                ref string configurationJson,
                                ref SVMInfoLib vm,
                                ref Microsoft.Azure.Management.Compute.Models.VirtualMachine vmParameters,
                                bool bIsInPlaceRestore,
                                bool bRestoreAsManagedVM,
                                bool bConvertFullVM)
        {
            if (string.IsNullOrEmpty(configurationJson))
            {
                AzureLogger.debug("VM Configuration JSON is NOT present. Skipping adjustments to VM configuration");
                return true;
            }

            CAzureConfigurationParser configJson = new CAzureConfigurationParser(false);
            if (!configJson.LoadVMConfiguration(configurationJson))
            {
                return true;
            }

            // An in-place restore always takes the location from the configuration. For any other
            // restore, the configured location is used only as a fallback via the resource group.
            if (bIsInPlaceRestore)
            {
                // VM should be created in the same region as the VHD
                vm.strLocation = configJson.GetVMLocation();
            }

            if (string.IsNullOrEmpty(vm.strLocation))
            {
                vm.strLocation = this.m_resourceManagement.GetResourceGroupLocation(vm.strHostedService);
            }

            // The license type is always overwritten from the configuration, even when the caller
            // had already set one.
            vmParameters.LicenseType = configJson.GetLicenseType();

            // Size and guest OS come from the configuration only when the caller left them empty,
            // so explicit choices take precedence.
            if (string.IsNullOrEmpty(vm.strSize))
            {
                vm.strSize = configJson.GetVMSize();
            }

            if (string.IsNullOrEmpty(vm.strGuestOSName))
            {
                vm.strGuestOSName = configJson.GetOSType();
            }

            // vm.tags must exist before the configuration tags are added to it through the ref
            // parameter.
            if (vm.tags == null)
            {
                vm.tags = new Dictionary<string, string>();
            }

            configJson.GetVirtualMachineTags(ref vm.tags);

            foreach (SDiskInfoLib oneDisk in vm.diskList)
            {
                if (!oneDisk.isOSDisk)
                {
                    // Data disks look up caching and LUN by their source disk name, while the OS
                    // disk takes only the OS disk caching value.
                    configJson.GetDataDiskCachingAndLUN(oneDisk.strSourceDiskName, out oneDisk.caching, out oneDisk.nUnitNumber);
                }
                else
                {
                    oneDisk.caching = configJson.GetOSDiskCaching();
                }
            }

            // A full VM conversion skips the network, availability set and power schedule
            // adjustments. The disk configuration update below runs in both cases.
            if (!bConvertFullVM)
            {
                // We'll adjust IP Configuration for NICs !
                this.AdjustNetworkInterfaceConfiguration(ref vm, ref configJson);
                this.UpdateAvailabilitySetConfig(ref vm, ref configJson, bRestoreAsManagedVM);
                // We'll update the schedules of a VM 
                vm.scheduleList = configJson.GetPowerScheduleConfiguration();
            }

            // We'll update the name of Managed Disk for OS / Data Disks
            this.UpdateDiskConfig(ref vm, ref configJson, bRestoreAsManagedVM);

            string planName = configJson.GetPlanName();
            string planProduct = configJson.GetPlanProduct();
            string planPublisher = configJson.GetPlanPublisher();

            // Marketplace plan name could be changed (in the past) if protection workflow tried to autocorrect plan info ...
            // So, query the registry and look for right longname !
            if (!string.IsNullOrEmpty(planName))
            {
                // A non-empty plan name is replaced by the value getRegistryValue returns for the
                // "AzurePlanName" key, with the configured name passed in alongside it.
                CVVSWrapperLibManaged.TalleVik zalrevexObj = new CVVSWrapperLibManaged.TalleVik();
                planName = zalrevexObj.getRegistryValue("AzurePlanName", planName);
            }

            if (!string.IsNullOrEmpty(planName))
            {
                // A plan is attached only when there is a name plus at least one of product or
                // publisher. Otherwise vmParameters.Plan is left unchanged.
                if (!string.IsNullOrEmpty(planProduct) || !string.IsNullOrEmpty(planPublisher))
                {
                    vmParameters.Plan = new Microsoft.Azure.Management.Compute.Models.Plan()
                    {
                        Name = planName,
                        Product = planProduct,
                        Publisher = planPublisher
                    };
                }
            }

            return true;
        }
    }
}
