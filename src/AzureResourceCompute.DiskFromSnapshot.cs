/*
 * Creates managed disks for a restore from one of two sources and adapts restored VM settings from
 * a saved configuration. CreateManagedDiskFromSnapshot either copies a managed-disk snapshot found
 * by snapshot-set ID, or copies a tagged blob snapshot into a temporary blob, imports that blob
 * and then deletes it. CreateManagedDiskFromRestorePoint builds a disk from a disk restore point.
 * Both paths require matching source and destination regions, fall back to Standard_LRS when the
 * VM size or zones can't take Premium, get a free name from GetUniqueManagedDiskName, and apply
 * the disk encryption set after creation. Failures set m_lastErrorString and return false instead
 * of throwing. CreateResourcesAndAdjustVMInfo fills gaps in an SVMInfoLib from the original
 * configuration, first per disk and then for network, availability set, placement group and
 * schedule.
 */
using AzureSDKWrapper.AzureCommon;
using System;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Compute = AzureSDKWrapper.AzureCommon.Compute;

using Microsoft.WindowsAzure.Management.Compute.Models;
using Microsoft.WindowsAzure.Management.Network.Models;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage;
using System.Threading;
using System.Runtime.Remoting.Contexts;
using System.Net.Sockets;

namespace AzureSDKWrapper
{
    internal partial class AzureResourceCompute : AzureResourceBase, IAzureCompute, ILastErrorInfoCallback
    {
        #region IAzureCompute Members

        #region Managed Disks
        #region Create From Snapshot

        /// <summary>
        /// This method uses the new managed disks 
        /// </summary>
        /// <param name="strVMConfigJSON">REST API JSON for the original VM configuration</param>
        public bool CreateManagedDiskFromSnapshot(string strSourceDiskID,
                                                  string strSourceLocation,
                                                  string snapshotSetId,
                                                  string strManagedDiskName,
                                                  string strResourceGroup,
                                                  string strDestLocation,
                                                  string strVMSize,
                                                  string strDiskSku,
                                                  string strVMConfigJSON,
                                                  bool bSnapBackup,
                                                  bool bOSDisk,
                                                  bool bManagedDiskSnapshot,
                                                  bool bIsInPlaceRestore,
                                                  List<string> availabilityZones,
                                                  string diskEncryptionSetTypeId,
                                                  string diskEncryptionSetResourceId,
                                                  out string strManagedDiskID)
        {
            // The out value stays empty on every failure path and is set to the new disk's ID only
            // after creation succeeds.
            strManagedDiskID = "";

            // Declared outside the try so the catch block can delete the temporary blob if an
            // exception occurs after the blob was created.
            string strBlobFromSnapshot = "";
            try
            {
                AzureLogger.Debug("CreateManagedDiskFromSnapshot", "Source Disk ID [{0}], Source Location [{1}], Snapshot GUID [{2}], Resource Group [{3}], Destination Location [{4}], VmSize [{5}]", strSourceDiskID, strSourceLocation, snapshotSetId, strResourceGroup, strDestLocation, strVMSize);
                // strSourceLocation, strManagedDiskName, strDiskSku and strVMConfigJSON are not
                // checked here; an empty disk SKU is filled in or defaulted further down.
                if (string.IsNullOrEmpty(strSourceDiskID) || string.IsNullOrEmpty(snapshotSetId) || string.IsNullOrEmpty(strResourceGroup) || string.IsNullOrEmpty(strDestLocation) || string.IsNullOrEmpty(strVMSize))
                {
                    AzureLogger.Error("CreateManagedDiskFromSnapshot", "At least one of the parameters is invalid");
                    m_lastErrorString = "Invalid parameters provided for creating managed disk from snapshot";
                    return false;
                }

                string strSourceID = "";
                string strArchitecture = "";

                // Replaced below by either a Copy or an Import creation data object; every path
                // that doesn't replace it returns false before it is used.
                Compute.ManagedDisks.CreationData managedDiskCreationData = new Compute.ManagedDisks.CreationData();
                long diskSizeInGB = 0;
                Dictionary<string, string> diskTags = null; 

                // Managed path: find the snapshot by snapshot-set ID and copy it as a new disk in
                // the same region.
                if (bManagedDiskSnapshot)// managed disk snapshot
                {
                    string strSnapShotID = "";

                    SDiskInfoLib diskInfo = new SDiskInfoLib();
                    string framework = "";
                    // The source disk ID is split into a resource group, held in framework, and a
                    // disk name; that group is where the snapshots are searched.
                    if (!GetResourceNameAndGroupFromID(strSourceDiskID, out framework, out diskInfo.strName))
                    {
                        AzureLogger.Error("CreateManagedDiskFromSnapshot", "Failed to extract disk name from the source disk ID [{0}]", strSourceDiskID);
                        return false;
                    }
                    diskInfo.strManagedDiskID = strSourceDiskID;

                    // Only the first snapshot returned is used. Its size and architecture carry
                    // over to the new disk, and so does its storage account type when the caller
                    // gave no SKU.
                    List<SDiskInfoLib> snapshotList = GetManagedDiskSnapshots(diskInfo, snapshotSetId, bSnapBackup, framework, true);

                    if (snapshotList != null && snapshotList.Count > 0)
                    {
                        strSnapShotID = snapshotList[0].strManagedDiskID;
                        diskSizeInGB = snapshotList[0].diskSizeInGB;
                        strArchitecture = snapshotList[0].strArchitecture;
                        if (string.IsNullOrEmpty(strDiskSku))
                        {
                            strDiskSku = snapshotList[0].strStorageAccountType;
                        }

                        AzureLogger.Debug("CreateManagedDiskFromSnapshot", "Found Snapshot [{0}] in Resource Group [{1}] Architecture [{2}]", strSnapShotID, framework, strArchitecture);

                        // Case-insensitive compare; a managed snapshot is only copied within its
                        // own region, so differing locations fail here.
                        if (string.Compare(strSourceLocation, strDestLocation, true) == 0)
                        {
                            managedDiskCreationData = new Compute.ManagedDisks.CreationData()
                            {
                                CreateOption = "Copy",
                                SourceResourceId = strSnapShotID
                            };
                            strSourceID = strSnapShotID;
                        }
                        else
                        {
                            AzureLogger.Error("CreateManagedDiskFromSnapshot", "Destination location [{0}] is different from source location [{1}]. Snap restores to different regions are NOT supported yet !",
                                                strDestLocation, strSourceLocation);
                            m_lastErrorString = string.Format("Snap restores to different regions aren't supported yet.");
                            return false;
                        }
                    }
                    else
                    {
                        m_lastErrorString = string.Format("No snapshots for disk [{0}] with snapshotSetId [{1}] in Resource Group [{2}]", diskInfo.strName, snapshotSetId, framework);
                        AzureLogger.Error("CreateManagedDiskFromSnapshot", m_lastErrorString);
                        return false;
                    }

                    // Tags of the original managed disk, read from the saved VM configuration
                    // JSON, are put on the new disk; this stays null if the disk or its tags are
                    // absent.
                    var sourceDiskDetails = AzureVMConfiguration.GetSourceDiskDetailFromConfigJSON(strSourceDiskID, strVMConfigJSON);
                    diskTags = sourceDiskDetails?.ManagedDisk?.Tags;
                }
                else
                {
                    // Unmanaged path: strSourceDiskID is a blob URI. A snapshot of it is copied
                    // into a temporary blob, which is then imported as the disk.
                    string storageBlobUri = strSourceDiskID;
                    string storageSnapshotUri = "";
                    string snapshotSearchKey = "";
                    // The metadata key differs between snap backups and other backups; a snapshot
                    // matches only if it carries this key with the value snapshotSetId.
                    if (bSnapBackup)
                    {
                        snapshotSearchKey = "__GX_BACKUP__SNAP__";
                    }
                    else
                    {
                        snapshotSearchKey = "__GX_BACKUP__";
                    }

                    Tuple<string, string> snapshotMetadataSearchKVP = new Tuple<string, string>(snapshotSearchKey, snapshotSetId);
                    List<SBlobInfoLib> snapshotUris = m_storage.GetBlobSnapshots(storageBlobUri, snapshotMetadataSearchKVP);

                    if (snapshotUris == null || snapshotUris.Count == 0)
                    {
                        //must have snapshot
                        m_lastErrorString = string.Format("No snapshots for blob [{0}] with snapshot GUID [{1}]", storageBlobUri, snapshotSetId);
                        AzureLogger.Error("CreateManagedDiskFromSnapshot", m_lastErrorString);
                        return false;
                    }

                    // Only the first matching snapshot is used.
                    storageSnapshotUri = snapshotUris[0].uri;

                    string accountName = "";
                    string containerName = "";
                    string blobName = "";
                    string snapshot_guid = "";
                    m_storage.ParseMediaLink(storageSnapshotUri, out accountName, out containerName, out blobName, out snapshot_guid);

                    // Add framework tags because blob name can come from anywhere.
                    DateTime Now = DateTime.Now;
                    // The temporary name is the source blob name without .vhd, cut so the total
                    // stays within 80 characters, followed by a timestamp and _GX_RESTORE.vhd. The
                    // added part is 16 + 15 = 31 characters, so a prefix longer than 49 is cut to
                    // 49.
                    string newBlobName = string.Format("{0}_GX_RESTORE.vhd", Now.ToString("yyyyMMddHHmmssff"));
                    blobName = blobName.LastIndexOf(".vhd") >= 0 ? blobName.Substring(0, (blobName.LastIndexOf(".vhd"))) : blobName;
                    if (blobName.Length + newBlobName.Length > 80)
                    {
                        blobName = blobName.Substring(0, (80 - newBlobName.Length));
                    }
                    blobName = string.Format("{0}{1}", blobName, newBlobName);
                    AzureLogger.DebugLow("CreateManagedDiskFromSnapshot", "Temporary Blob Name [{0}]", blobName);

                    long blobSize = 0;
                    // Copies the snapshot into a new blob in the same account and container, and
                    // returns the new blob's URI and its size in bytes.
                    if (!m_storage.CreateBlobFromBlobOrSnapshot(storageSnapshotUri, accountName, containerName, blobName, out strBlobFromSnapshot, out blobSize))
                    {
                        m_lastErrorString = m_storage.GetLastErrorString();
                        return false;
                    }
                    AzureLogger.Debug("CreateManagedDiskFromSnapshot", "Created temporary Blob [{0}] from Blob Snapshot [{1}] to import as Managed Disk",
                                                                        strBlobFromSnapshot, storageSnapshotUri);
                    // Converts bytes to whole GB with integer division, rounding down: 32212254720
                    // bytes gives 30, and anything under 1 GiB gives 0.
                    diskSizeInGB = blobSize / 1024 / 1024 / 1024;

                    // Import needs the storage account's resource ID. It is looked up through the
                    // resource graph client or through the storage wrapper, depending on
                    // m_UseResourceGraphClient.
                    SStorageAccountInfoLib storageAccountInfo = null;
                    if (m_UseResourceGraphClient)
                    {
                        storageAccountInfo = GetResourceGraphClient().StorageAccounts.Get(accountName);
                    }
                    else
                    {
                        storageAccountInfo = m_storage.GetStorageAccountInfo(accountName);
                    }
                    if (storageAccountInfo == null)
                    {
                        m_lastErrorString = string.Format("Failed to get RM ID of storage account [{0}]", accountName);
                        m_storage.DeleteBlob(strBlobFromSnapshot);
                        return false;
                    }

                    managedDiskCreationData = new Compute.ManagedDisks.CreationData()
                    {
                        CreateOption = "Import",
                        SourceUri = strBlobFromSnapshot,
                        StorageAccountId = storageAccountInfo.strId
                    };
                    // Used only in log and error messages from here on.
                    strSourceID = storageSnapshotUri;
                }

                // Both branches meet here. The SKU falls back to Standard_LRS when it is empty,
                // rejected by IsValidDiskSKU, or premium on a VM size without premium IO. A failed
                // size lookup also counts as no premium IO.
                bool bVMSupportsPremiumStorage = IsPremiumStorageCompatibleVMSize(strDestLocation, strVMSize);
                if (string.IsNullOrEmpty(strDiskSku) ||
                    !IsValidDiskSKU(strDiskSku) ||
                    (strDiskSku.ToLower().Contains("premium") && !bVMSupportsPremiumStorage))
                {
                    {
                        strDiskSku = "Standard_LRS";
                        AzureLogger.Debug("CreateManagedDiskFromSnapshot", "Selecting Standard Disk SKU for [{0}]", strManagedDiskName);
                    }
                }

                // Maps the spellings without an underscore to the names the disk API uses; any
                // other name passes through unchanged.
                if (string.Compare(strDiskSku, "StandardLRS", true) == 0)
                {
                    strDiskSku = "Standard_LRS";
                }
                else if (string.Compare(strDiskSku, "PremiumLRS", true) == 0)
                {
                    strDiskSku = "Premium_LRS";
                }                

                // Premium is also dropped when IsPremiumStorageSupportedZones reports the zones
                // can't host a premium disk of this size. The comparison with Premium_LRS is
                // case-sensitive, so it depends on the mapping above.
                if (availabilityZones != null && availabilityZones.Count > 0 && strDiskSku == "Premium_LRS" &&
                            !IsPremiumStorageSupportedZones(strDestLocation, diskSizeInGB, availabilityZones))
                {
                    strDiskSku = "Standard_LRS";
                    AzureLogger.Debug("CreateManagedDiskFromSnapshot", "Setting the disk SKU to [Standard_LRS] since Premium disk SKU is not available in all availability zones");
                }
                // A timestamped new name is generated only for an out-of-place restore. An
                // in-place restore keeps the given name unless a disk with that name already
                // exists in the group.
                bool bManagedDisk = !bIsInPlaceRestore;
                strManagedDiskName = GetUniqueManagedDiskName(strManagedDiskName, strResourceGroup, bOSDisk, bManagedDisk);
                
                AzureLogger.Debug("CreateManagedDiskFromSnapshot", "Creating managed disk with name [{0}] for Snapshot [{1}] in Resource Group [{2}] Location [{3}], AvailabilityZones [{4}], DiskSizeGB [{5}]",
                                                                        strManagedDiskName, strSourceID, strResourceGroup, strDestLocation, string.Join(",", availabilityZones ?? new List<string>()), diskSizeInGB);

                // DiskSizeGB is cast to int. On the managed path it comes from the snapshot; on
                // the blob path it is the rounded-down blob size.
                Compute.ManagedDisks.ManagedDisk managedDiskInfo = new Compute.ManagedDisks.ManagedDisk()
                {
                    Sku = new Compute.ManagedDisks.DiskSku
                    {
                        Name = strDiskSku
                    },
                    Location = strDestLocation,
                    Properties = new Compute.ManagedDisks.Properties
                    {
                        CreationData = managedDiskCreationData,
                        DiskSizeGB = (int)diskSizeInGB
                    },
                    Name = strManagedDiskName,
                    Zones = availabilityZones,
                    Tags = diskTags
                };

                // Architecture is known only from a managed snapshot; for an imported blob it
                // stays empty and no capability is set.
                if (!string.IsNullOrEmpty(strArchitecture))
                {
                    managedDiskInfo.Properties.SupportedCapabilities = new Compute.Models.SupportedCapabilities()
                    {
                        Architecture = strArchitecture
                    };
                }

                Compute.ManagedDisks.ManagedDisk newDiskInfo;
                // The return value is not checked. Success is judged from newDiskInfo having
                // properties, and the error text is taken from LastErrorString.
                ManagedDiskOps.ManagedDiskRESTOps.CreateManagedDisk(strResourceGroup, strManagedDiskName, managedDiskInfo, out newDiskInfo);

                if (newDiskInfo?.Properties == null)
                {
                    LastErrorString = string.Format("Failed to create managed disk from Snapshot [{0}]. {1}", strSourceID, LastErrorString);
                    AzureLogger.Error("CreateManagedDiskFromSnapshot", m_lastErrorString);
                    if (!string.IsNullOrEmpty(strBlobFromSnapshot))
                    {
                        m_storage.DeleteBlob(strBlobFromSnapshot);
                    }
                    return false;
                }

                AzureLogger.Debug("CreateManagedDiskFromSnapshot", "Managed Disk with name [{0}] created successfully for Snapshot [{1}]", strManagedDiskName, strSourceID);
                strManagedDiskID = newDiskInfo.Id;

                // SecurityProfile is not being set for data disks so we need to update after disk creation
                Encryption desEncryption = AzureResourceManager.DiskEncryptionSets.GetDiskEncryptionSet(diskEncryptionSetTypeId, diskEncryptionSetResourceId);
                // The encryption set is applied in a second step only when the requested set
                // differs from what the new disk already has. m_bSuppressDESUpdateFailureWarning
                // is passed through and decides how an update failure is reported.
                if (!AzureResourceManager.DiskEncryptionSets.IsEquivalent(desEncryption, newDiskInfo.Properties.Encryption))
                {
                    AzureLogger.Debug("CreateManagedDiskFromSnapshot", "DiskEncryptionSet change detected.  Updating DES info on managed disk [{0}]", strManagedDiskName);
                    UpdateManagedDiskEncryptionSetInfo(strResourceGroup, strManagedDiskName, desEncryption, ref newDiskInfo, m_bSuppressDESUpdateFailureWarning);
                }

                // The temporary blob is deleted on this successful path and in the catch block.
                if (!bManagedDiskSnapshot)
                {
                    AzureLogger.Debug("CreateManagedDiskFromSnapshot", "Cleaning up temporary blob [{0}]...", strBlobFromSnapshot);
                    m_storage.DeleteBlob(strBlobFromSnapshot);
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from deleting the temporary blob, becomes a false
                // result, and its message is kept for the caller.
                m_lastErrorString = e.Message;
                AzureLogger.Error("CreateManagedDiskFromSnapshot", "Exception- [{0}]", e.ToString());
                if (!string.IsNullOrEmpty(strBlobFromSnapshot))
                {
                    m_storage.DeleteBlob(strBlobFromSnapshot);
                }
                return false;
            }
            return true;
        }
        #endregion

        #region Create From Restore Point

        /// <summary>
        /// This method uses the REST API to create managed disk from the restore point snapshots. 
        /// </summary>
        public bool CreateManagedDiskFromRestorePoint(string sourceDiskID,
                                                  string sourceLocation,
                                                  string restorePointId,
                                                  string resourceGroup,
                                                  string newDiskName,
                                                  string destLocation,
                                                  string vmSize,
                                                  string diskSku,
                                                  bool bOSDisk,
                                                  bool bIsInPlaceRestore,
                                                  List<string> availabilityZones,
                                                  string diskEncryptionSetTypeId,
                                                  string diskEncryptionSetResourceId,
                                                  out string managedDiskId)
        {
            // The out value stays empty unless the disk is created.
            managedDiskId = "";

            try
            {
                AzureLogger.Debug("CreateManagedDiskFromRestorePoint", "Source Disk ID [{0}], Source Location [{1}], RestorePoint ID [{2}], Resource Group [{3}], Destination Location [{4}], VMSize [{5}]",
                                                                             sourceDiskID, sourceLocation, restorePointId, resourceGroup, destLocation, vmSize);
                // Same required-parameter check as the snapshot path. newDiskName may be empty, in
                // which case the source disk name is used.
                if (string.IsNullOrEmpty(sourceDiskID) || string.IsNullOrEmpty(restorePointId) || string.IsNullOrEmpty(resourceGroup) || string.IsNullOrEmpty(destLocation) || string.IsNullOrEmpty(vmSize))
                {
                    AzureLogger.error("At least one of the parameters is invalid");
                    m_lastErrorString = "Invalid parameters provided for creating managed disk from snapshot";
                    return false;
                }

                string sourceDiskResourceGroup;
                string sourceDiskName;                
                // Only the disk name is used below; the returned source resource group is not.
                if (!GetResourceNameAndGroupFromID(sourceDiskID, out sourceDiskResourceGroup, out sourceDiskName))
                {
                    AzureLogger.error("Failed to extract disk name from the source disk ID [{0}]", sourceDiskID);
                    return false;
                }

                Compute.Models.DiskRestorePoint diskRestorePoint;
                WrapperErrorCode wec;
                // Looks up the disk restore point inside restorePointId whose source is
                // sourceDiskID.
                if (!GetDiskRestorePointBySourceId(restorePointId, sourceDiskID, out diskRestorePoint, out wec))
                {
                    AzureLogger.Error("CreateManagedDiskFromRestorePoint", "Error - Could not find a disk restore point for disk [{0}] in restore point [{1}]",
                        sourceDiskName, restorePointId);
                    return false;
                }

                // This region check runs after the restore point lookup, so an unknown restore
                // point is reported before a region mismatch.
                if (string.Compare(sourceLocation, destLocation, true /* ignore case */) != 0)
                {
                    AzureLogger.error("Destination location [{0}] is different from source location [{1}]. Snap restores to different regions are NOT supported yet !",
                                        destLocation, sourceLocation);
                    m_lastErrorString = string.Format("Snap restores to different regions aren't supported yet.");
                    return false;
                }
                  
                // In an in place restore, re-use the disk name (original disk name)
                string managedDiskName = bIsInPlaceRestore || String.IsNullOrEmpty(newDiskName) ? sourceDiskName : newDiskName; 
                bool bGenerateName = !bIsInPlaceRestore;
                // An out-of-place restore gets a timestamped name; "_" and a yyyyMMddHHmmssf
                // timestamp are appended when a disk with this name already exists in resourceGroup.
                managedDiskName = GetUniqueManagedDiskName(managedDiskName, resourceGroup, bOSDisk, bGenerateName);                

                // Same SKU selection rules as the snapshot path.
                bool bVMSupportsPremiumStorage = IsPremiumStorageCompatibleVMSize(destLocation, vmSize);
                if (string.IsNullOrEmpty(diskSku) ||
                    !IsValidDiskSKU(diskSku) ||
                    (diskSku.ToLower().Contains("premium") && !bVMSupportsPremiumStorage))
                {
                    {
                        diskSku = "Standard_LRS";
                        AzureLogger.debug("Selecting Standard Disk SKU for [{0}]", managedDiskName);
                    }
                }

                if (string.Compare(diskSku, "StandardLRS", true /* ignore case */) == 0)
                {
                    diskSku = "Standard_LRS";
                }
                else if (string.Compare(diskSku, "PremiumLRS", true /* ignore case */) == 0)
                {
                    diskSku = "Premium_LRS";
                }

                // Passes 0 as the disk size because no size is read from the restore point here.
                if (availabilityZones != null && availabilityZones.Count > 0 &&
                    diskSku == "Premium_LRS" &&
                    !IsPremiumStorageSupportedZones(destLocation, 0, availabilityZones))
                {
                    diskSku = "Standard_LRS";
                    AzureLogger.debug("Setting the disk SKU to [Standard_LRS] since Premium disk SKU is not available in all availability zones");
                }

                AzureLogger.debug("Creating managed disk with name [{0}] from disk restore point [{1}] in Resource Group [{2}] Location [{3}], AvailabilityZones [{4}]",
                                                                        managedDiskName, diskRestorePoint.Name, resourceGroup, destLocation, string.Join(",", availabilityZones ?? new List<string>()));

                string restoreBody;
                // Builds the JSON request body from the location, name, disk restore point ID and
                // zones. The overload that takes this string body is used below.
                ManagedDiskOps.GenerateManagedDiskRestoreBody(sourceLocation, managedDiskName, diskRestorePoint.Id, availabilityZones, out restoreBody);

                Compute.ManagedDisks.ManagedDisk newDiskInfo;
                // A false return and a null disk both count as failure.
                if (!ManagedDiskOps.ManagedDiskRESTOps.CreateManagedDisk(resourceGroup, managedDiskName, restoreBody, out newDiskInfo) || newDiskInfo == null)
                {
                    LastErrorString = string.Format("Failed to create managed disk [{0}] from disk restore point [{1}].  Error [{2}]", managedDiskName, diskRestorePoint.Id, LastErrorString);
                    AzureLogger.Error("CreateManagedDiskFromRestorePoint", "Failed to create managed disk from disk restore point [{0}]", diskRestorePoint.Id);
                    return false;
                }

                AzureLogger.debug("Managed Disk with name [{0}] created successfully from disk restore point [{1}]", managedDiskName, diskRestorePoint.Id);
                managedDiskId = newDiskInfo.Id;

                // SecurityProfile is not being set for data disks so we need to update after disk creation
                if (!String.IsNullOrEmpty(diskEncryptionSetResourceId))
                {
                    // Unlike the snapshot path, the set is applied whenever a set resource ID is
                    // given, without comparing it with the disk's current encryption.
                    Encryption desEncryption = AzureResourceManager.DiskEncryptionSets.GetDiskEncryptionSet(diskEncryptionSetTypeId, diskEncryptionSetResourceId);
                    UpdateManagedDiskEncryptionSetInfo(resourceGroup, managedDiskName, desEncryption, ref newDiskInfo, m_bSuppressDESUpdateFailureWarning);
                }
            }
            catch (Exception e)
            {
                // Any exception becomes a false result, and its message is kept in
                // m_lastErrorString.
                m_lastErrorString = e.Message;
                AzureLogger.error("CreateManagedDiskFromSnapshot Exception- {0}", e.ToString());
                return false;
            }

            return true;
        }
#endregion
        #endregion

        #region Resource Group VM Configuration
        /// <summary>
        /// Generates a managed disk name based on the current disk name and OsDiskNameFormat
        /// The maximum length of managed disk name is 80 characters.
        /// Either the source disk already contains the date-like format at the end of disk name or RestoreVM method will add a date-like suffix
        /// We truncate the source disk name prefix and maintain the constant suffix length.
        /// </summary>
        static internal string GenerateManagedDiskName(string strCurrentDiskName, bool isOSDisk, string dateStringFormat)
        {
            // Works on a copy of the name. A trailing .vhd is removed before the suffix is added.
            string strNewDiskName = strCurrentDiskName;
            AzureLoggerSingleton.Instance.DebugLow("GenerateManagedDiskName", "Generating name for [{0}], isOsDisk=[{1}]", strCurrentDiskName, isOSDisk);
            string suffix = null;
            if (strNewDiskName.EndsWith(".vhd"))
            {
                strNewDiskName = strNewDiskName.Substring(0, strNewDiskName.LastIndexOf(".vhd"));
            }
            // For an OS disk the suffix is "_OsDisk_1_" plus the timestamp, and any existing
            // "_OsDisk_1" part and everything after it is cut off, matched without case. For
            // example, "vm1_OsDisk_1_old" becomes "vm1" plus the new suffix. A marker at position
            // 0 is not cut.
            if (isOSDisk)
            {
                suffix =  "_OsDisk_1_" + DateTime.UtcNow.ToString(dateStringFormat);
                int i = strCurrentDiskName.IndexOf("_OsDisk_1", StringComparison.CurrentCultureIgnoreCase);
                if (i > 0)
                {
                    strNewDiskName = strCurrentDiskName.Substring(0, i);
                }
            }
            else
            {
                suffix = "_" + DateTime.UtcNow.ToString(dateStringFormat);
            }

            // Keeps the result within 80 characters by cutting the prefix, never the suffix. With
            // "yyyyMMddHHmmssf" (15 characters) a data-disk suffix is 16 long, so the prefix keeps
            // at most 64 characters.
            int len = 80 - suffix.Length;
            if (strNewDiskName.Length > len)
            {
                strNewDiskName = strNewDiskName.Substring(0,  len);
            }

            strNewDiskName = strNewDiskName + suffix;
            AzureLoggerSingleton.Instance.Debug("GenerateManagedDiskName", "Generated new name [{0}]", strNewDiskName);
            return strNewDiskName;
        }

        /// <summary>
        /// The method will generate a unique managed disk name by checking for an existing disk in the resource group
        /// </summary>
        internal string GetUniqueManagedDiskName(string strCurrentDiskName, string strResourceGroup, bool isOSDisk, bool bGenerateName)
        {
            // A trailing .vhd is stripped before any lookup.
            string uniqueName = strCurrentDiskName;

            try
            {
                if (uniqueName.EndsWith(".vhd"))
                {
                    uniqueName = uniqueName.Substring(0, uniqueName.LastIndexOf(".vhd"));
                }

                // When bGenerateName is set, a timestamped name is made first, and that name is
                // still checked for a collision.
                if (bGenerateName)
                {
                    uniqueName = GenerateManagedDiskName(uniqueName, isOSDisk, "yyyyMMddHHmmssf");
                }

                Compute.ManagedDisks.ManagedDisk managedDisk;
                // Only strResourceGroup is searched.
                ManagedDiskOps.FindManagedDiskByName(strResourceGroup, uniqueName, out managedDisk);

                // The only way to confirm the that managed disk name is not being used by other VM is to search in
                // all possible resource groups. For now we append time stamp at the end of the managed disk name in order to make it unique
                if (!string.IsNullOrEmpty(managedDisk?.Name))
                {
                    AzureLogger.Debug("GetUniqueManagedDiskName", "Found existing disk with name [{0}]", uniqueName);
                    // adding the sleep to make sure the timestamp added to the disk name is different from the one already used
                    System.Threading.Thread.Sleep(1000);
                    // Uses the same 16-character data-disk suffix and 80-character limit as
                    // GenerateManagedDiskName. The new name is not looked up again.
                    string suffix = "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssf");

                    int len = 80 - suffix.Length;
                    if (uniqueName.Length > len)
                    {
                        uniqueName = uniqueName.Substring(0, len);

                    }
                    uniqueName = uniqueName + suffix;
                }
            }
            catch (Exception e)
            {
                // Any exception, for example from the lookup, is logged, and the name built so far
                // is returned anyway.
                AzureLogger.Error("GetUniqueManagedDiskName", "Managed disk with name [{0}] is not present in Resource Group [{1}] - {2}", uniqueName, strResourceGroup, e.Message);
            }
            
            AzureLogger.Debug("GetUniqueManagedDiskName", "Generated unique managed disk name [{0}]", uniqueName);
            return uniqueName;
        }

        public bool IsPremiumStorageCompatibleVMSize(string location, string strVMSize)
        {
            // The result is false unless the size is found and reports PremiumIO; a missing size
            // or a lookup error also gives false.
            bool bIsPremiumStorageCompatible = false;
            try
            {
                // An empty location only changes the log text. It is still passed unchanged to the
                // SKU lookup.
                string regionDesc = string.IsNullOrEmpty(location) ? "All regions" : location;

                List<Compute.ResourceSkus.ResourceSkuEx> resourceSkuList;
                if (new AzureCommon.ResourceSkuOps(this).GetAllResourceSkus(location, false, out resourceSkuList))
                {
                    // Matches resource type "virtualMachines" case-sensitively and the size name
                    // case-insensitively; the first match wins.
                    var resourceSkuEx = resourceSkuList != null ? resourceSkuList.FirstOrDefault(item => item.ResourceType.Equals("virtualMachines")
                                            && item.Name.Equals(strVMSize, StringComparison.InvariantCultureIgnoreCase)) : null;

                    if (resourceSkuEx == null)
                    {
                        AzureLogger.Debug("IsPremiumStorageCompatibleVMSize", "Could not found VM size [{0}] on resource sku list for region [{1}]", strVMSize, regionDesc);
                    }
                    else
                    {
                        bIsPremiumStorageCompatible = resourceSkuEx?.PremiumIO ?? false;
                        AzureLogger.Debug("IsPremiumStorageCompatibleVMSize", "Sku [{0}] {1} premium storage compatible in region [{2}]",
                                                                                resourceSkuEx.Name, (bIsPremiumStorageCompatible ? "is" : "is not"), regionDesc);
                    }
                }
                else
                {
                    AzureLogger.Error("IsPremiumStorageCompatibleVMSize", "Could not get resource sku list");
                }
            }
            catch (Exception ex)
            {
                AzureLogger.Error("IsPremiumStorageCompatibleVMSize", "Exception - [{0}]", ex.ToString());
            }

            return bIsPremiumStorageCompatible;
        }
        #endregion
        
        #region Compute ARM API Changes
        /// <summary>
        /// Sets the source VM configuration for an ARM restore VM.
        /// </summary>
        private bool CreateResourcesAndAdjustVMInfo(AzureVMConfiguration originalConfig,
                                                    bool bIsInPlaceRestore,
                                                    bool bRestoreAsManagedVM,
                                                    bool bConvertFullVM,
                                                    bool bRestoreConfigVMTags,
                                                    ref SVMInfoLib vmInfo)
        {          

            // Without a saved configuration, vmInfo is left unchanged and the call still counts as
            // success.
            if (originalConfig?.VirtualMachine?.Properties == null)
            {
                AzureLogger.debug("VM Configuration JSON is NOT present or contains no properties. Skipping adjustments to VM configuration");
                return true;
            }

            vmInfo.bRestoreConfigVMTags = bRestoreConfigVMTags;

            var virtualMachine = originalConfig.VirtualMachine;
            var properties = virtualMachine.Properties;

            if (bIsInPlaceRestore)
            {
                // This is an inplace restore.  Update the VM info to contain the original VM settings
                vmInfo.strLocation = virtualMachine.Location;
            }

            // Outside an in-place restore, a location given by the caller is kept. Only an empty
            // location is taken from the resource group named by strHostedService.
            if (String.IsNullOrEmpty(vmInfo.strLocation))
            {
                vmInfo.strLocation = m_resourceManagement.GetResourceGroupLocation(vmInfo.strHostedService);
            }

            // Size and guest OS type come from the configuration only when the caller left them
            // empty.
            if (String.IsNullOrEmpty(vmInfo.strSize))
            {
                vmInfo.strSize = properties.HardwareProfile.VmSize;
            }

            if (String.IsNullOrEmpty(vmInfo.strGuestOSName))
            {
                vmInfo.strGuestOSName = properties.StorageProfile.OsDisk.OsType;
            }

            // Each disk must match an entry in DiskDetails by source disk name, ignoring case. One
            // missing entry fails the whole call and leaves vmInfo partly updated.
            foreach (SDiskInfoLib disk in vmInfo.diskList)
            {
                Dictionary<string, string> diskTags = null;
                var diskDetail = originalConfig.DiskDetails.Find(ddElement => String.Compare(ddElement.DiskName, disk.strSourceDiskName, true /* ignoreCase */) == 0);
                if (diskDetail == null)
                {
                    AzureLogger.error("Cound not find disk name [{0}] in vm config details", disk.strSourceDiskName);
                    return false;
                }

                // get the disk tags, we need this for restore
                if (diskDetail.UnmanagedDisk?.Metadata?.Count > 0)
                {
                    diskTags = diskDetail.UnmanagedDisk.Metadata;
                }
                else if (diskDetail.ManagedDisk?.Tags?.Count > 0)
                {
                    diskTags = diskDetail.ManagedDisk.Tags;
                }

                if (diskDetail.IsOsDisk)
                {
                    // OS disk caching comes from the configured OS disk. Architecture comes from
                    // the first OS disk entry in DiskDetails, and the disk keeps its own value
                    // when none is found.
                    disk.caching = originalConfig.VirtualMachine.Properties.StorageProfile.OsDisk.Caching;
                    string arch = originalConfig.DiskDetails.Find(ddElement => ddElement.IsOsDisk)?.ManagedDisk?.Properties?.SupportedCapabilities?.Architecture;
                    if (!string.IsNullOrEmpty(arch))
                    {
                        disk.strArchitecture = arch;
                    }
                }
                else
                {
                    // A data disk is matched by name in the configuration. When found, its caching
                    // and LUN are copied, with a null LUN becoming 0; otherwise the disk keeps its
                    // values.
                    var dataDisk = originalConfig.VirtualMachine.Properties.StorageProfile.DataDisks.Find(dd => string.Compare(dd.Name, disk.strSourceDiskName, true /* ignoreCase */) == 0);

                    if (dataDisk != null)
                    {
                        disk.caching = dataDisk.Caching;
                        disk.nUnitNumber = dataDisk.Lun ?? 0;
                    }
                }

                // Security type and the secure-VM encryption set are copied from a managed source
                // only when the caller set no security type.
                if (string.IsNullOrEmpty(disk.diskSecurityType) && diskDetail.IsManagedDisk)
                {
                    disk.diskSecurityType = diskDetail.ManagedDisk.Properties?.SecurityProfile?.SecurityType;
                    disk.secureVMDiskEncryptionSetId = diskDetail.ManagedDisk.Properties?.SecurityProfile?.SecureVMDiskEncryptionSetId;
                }

                if (diskTags != null)
                {
                    // Replaces any tag list the disk already had.
                    disk.diskTagList = new List<STagInfoLib>();
                    foreach (var kvp in diskTags)
                    {
                        STagInfoLib tag = new STagInfoLib();
                        tag.strTagName = kvp.Key;
                        tag.strTagValue = kvp.Value;
                        disk.diskTagList.Add(tag);
                    }
                }

                if (bIsInPlaceRestore)
                {
                    // When in an in place restore we need to make sure that all the disks are restored to the Resource
                    // group that contains the VM being restored.  The ARM can return disks in another Resource group. 
                    if (diskDetail.IsManagedDisk)
                    {
                        // Takes the resource group recorded for the managed disk in the
                        // configuration; unmanaged disks keep their group.
                        disk.strResourceGroup = diskDetail.ManagedDisk.ResourceGroup;
                    }
                }

            }
            // Boot diagnostics are adjusted in every case. Network, availability set, placement
            // group and power schedule are adjusted only when a full VM is not being converted.
            AdjustRestoreVMBootDiagnostics(originalConfig, ref vmInfo);


            if (!bConvertFullVM)
            {
                AdjustNetworkInterfaceConfiguration(originalConfig, ref vmInfo);
                UpdateAvailabilitySetConfig(originalConfig, ref vmInfo);
                UpdateProximityPlacementGroupConfig(originalConfig, bIsInPlaceRestore, ref vmInfo);

                if (!string.IsNullOrEmpty(originalConfig.Schedule?.Name))
                {
                    // The schedule is deep-copied so that setting its location to the restored
                    // VM's location does not change originalConfig.
                    vmInfo.powerSchedule = AzureUtils.DeepCopyObject<AzureCommon.DevTestLab.Schedules.Schedule>(originalConfig.Schedule);
                    vmInfo.powerSchedule.Location = vmInfo.strLocation;
                }
            }

            // Create a data disk for each empty data disk.
            UpdateDiskConfigForEmptyDataDisks(originalConfig, bRestoreAsManagedVM, ref vmInfo);
            return true;
        }
        #endregion
    }
    #endregion
}
